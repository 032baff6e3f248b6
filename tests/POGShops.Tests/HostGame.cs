using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// The host program keeps the mod's static state per process; tests that run it in-process must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace POGShops.Tests;

/// <summary>A game folder of a test's own, and the host program run on it as a process.</summary>
internal sealed class HostGame : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("pogshops-").FullName;

    private static readonly string BuildDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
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

    /// <summary>How often a text stands in an output.</summary>
    public static int Count(string output, string part) => output.Split(part).Length - 1;

    /// <summary>The host program's folder; a test may run a copy of it.</summary>
    public static readonly string BuiltHostDir = Path.GetDirectoryName(HostDll)!;
    public string HostDir = BuiltHostDir;

    /// <summary>Starts the host program on a script, or on standard input when there is none.</summary>
    public Process Start(params string[] script)
    {
        var p = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = script.Length == 0, UseShellExecute = false };
        p.ArgumentList.Add(Path.Combine(HostDir, "Host.dll"));
        p.ArgumentList.Add(Root);
        if (script.Length > 0)
        {
            var scriptPath = Path.Combine(Root, "script-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllLines(scriptPath, script);
            p.ArgumentList.Add(scriptPath);
        }
        return Process.Start(p)!;
    }

    /// <summary>The host program taking commands one at a time.</summary>
    public Session Play() => new(Start());

    /// <summary>A port on the loopback that nothing listens on now.</summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Runs the host program on a script to its end and gives what it printed.</summary>
    public static string Output(Process p)
    {
        string stderr = "";
        p.ErrorDataReceived += (_, e) => stderr += e.Data + "\n";
        p.BeginErrorReadLine();
        var output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000), "the host program did not end");
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, output + stderr);
        return output;
    }

    public string Run(params string[] script) => Output(Start(script));

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    internal sealed class Session
    {
        private readonly Process _p;
        private readonly BlockingCollection<string> _lines = new();

        public Session(Process p)
        {
            _p = p;
            new Thread(() =>
            {
                string l;
                while ((l = p.StandardOutput.ReadLine()) != null) _lines.Add(l);
                _lines.CompleteAdding();
            }) { IsBackground = true }.Start();
        }

        /// <summary>Runs commands and gives what the program printed up to their end.</summary>
        public string Do(params string[] commands)
        {
            foreach (var c in commands.Append("wait 0")) _p.StandardInput.WriteLine(c);
            var sb = new StringBuilder();
            foreach (var l in _lines.GetConsumingEnumerable(new CancellationTokenSource(60_000).Token))
            {
                if (l == "> wait 0") break;
                sb.AppendLine(l);
            }
            return sb.ToString();
        }

        /// <summary>Quits the program and gives what it printed last.</summary>
        public string Quit()
        {
            _p.StandardInput.WriteLine("quit");
            _p.StandardInput.Close();
            Assert.True(_p.WaitForExit(60_000), "the host program did not end");
            return string.Join("\n", _lines.GetConsumingEnumerable());
        }
    }
}
