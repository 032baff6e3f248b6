using System.Diagnostics;
using Xunit;

// The host program keeps the mod's static state per process; tests that run it in-process must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace POGShops.Tests;

/// <summary>A game folder of a test's own, and the host program run on it as a process.</summary>
internal sealed class HostGame : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("pogshops-").FullName;

    private static readonly string BuildDir = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Parent!.Name;
    private static readonly string RepoRoot = FindRoot();
    private static string HostDll => Path.Combine(RepoRoot, "stubs", "Host", "bin", BuildDir, "net10.0", "Host.dll");

    private static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d!.FullName, "POGShops.sln"))) d = d.Parent;
        return d.FullName;
    }

    /// <summary>Writes a file under the game root.</summary>
    public HostGame With(string relativePath, string text)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return this;
    }

    /// <summary>Installs the tests' caller mod in Mods/.</summary>
    public HostGame WithCallerMod()
    {
        Directory.CreateDirectory(Path.Combine(Root, "Mods"));
        File.Copy(Path.Combine(RepoRoot, "tests", "CallerMod", "bin", BuildDir, "net6.0", "CallerMod.dll"), Path.Combine(Root, "Mods", "CallerMod.dll"), true);
        return this;
    }

    public string Read(string relativePath) => File.ReadAllText(Path.Combine(Root, relativePath));

    /// <summary>Starts the host program on a script (its lines joined by newlines).</summary>
    public Process Start(params string[] script)
    {
        var scriptPath = Path.Combine(Root, "script-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllLines(scriptPath, script);
        var p = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { HostDll, Root, scriptPath }) p.ArgumentList.Add(a);
        return Process.Start(p)!;
    }

    /// <summary>Runs the host program on a script to its end and gives what it printed.</summary>
    public static string Output(Process p)
    {
        var stderr = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000), "the host program did not end");
        Assert.True(p.ExitCode == 0, output + stderr.Result);
        return output;
    }

    public string Run(params string[] script) => Output(Start(script));

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
