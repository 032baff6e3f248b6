using System.Text.Json;
using Il2CppGame.Spawning;
using Il2CppInventory;
using MelonLoader;
using MelonLoader.Utils;
using LorbeRio.Core;
using LorbeRio.Shops.Model;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace LorbeRio.Shops;

/// <summary>
/// Plugin entry point: builds the shop catalog from disk and code files, registers the scene
/// systems and exposes the catalog to the rest of the shop code.
/// </summary>
internal sealed class ShopsPlugin : IPOGPlugin
{
	public string Name => "Shops";
	public string Version => "0.1.0";

	/// <summary>Preferences category holding the player's shop settings.</summary>
	public const string PreferencesCategory = "LorbeRio_Shops";

	public static ShopsPlugin? Instance { get; private set; }
	public ShopCatalog Catalog { get; private set; } = null!;

	/// <summary>Mod sources: code-supplied files plus what was found on disk (the winners,
	/// after any UserData working copies have replaced their originals).</summary>
	public IReadOnlyList<ShopFile> Files => _files;

	/// <summary>Problems found during the last load (bad JSON, bad ids, unreadable files).</summary>
	public IReadOnlyList<Diagnostic> LoadDiagnostics => _loadDiagnostics;
	private readonly List<ShopFile> _codeFiles = new();
	private List<ShopFile> _files = new();
	private readonly List<Diagnostic> _loadDiagnostics = new();

	/// <summary>Folder for players' working copies of shop files; the files there replace the
	/// packaged files of the same mod.</summary>
	public static string UserShopsDirectory =>
		Path.Combine(MelonEnvironment.UserDataDirectory, "LorbeRio", "Shops");

	private MelonPreferences_Entry<double>? _vanillaWeight;

	public void Build(PluginGraph graph)
	{
		Instance = this;
		SlotSync.Register();
		var category = MelonPreferences.CreateCategory(PreferencesCategory, "LorbeRio shops");
		_vanillaWeight = category.CreateEntry(
			"VanillaWeight", ShopCatalogOptions.StandardVanillaWeight,
			"Vanilla item weight",
			"When a mod adds items to a game shop slot, each of the game's own items there gets this weight. " +
				$"Mods weigh their items against {ShopCatalogOptions.StandardVanillaWeight:0}: a mod item of weight " +
				$"{ShopCatalogOptions.StandardVanillaWeight:0} " +
				$"is as likely as a vanilla one. 0 = only the mods' items in such slots. Applies on the host, from the next scene.");
		MerchantSettings.Init(category);

		graph.AddSystem(PluginStage.World, Name, () =>
		{
			// The catalog remembers the weight it was built with, so a changed preference triggers
			// one rebuild at the next scene, not on every scene.
			if (Catalog == null || Catalog.Options.DefaultVanillaWeight != Options().DefaultVanillaWeight)
				Reload();     // not built yet, or the vanilla-weight preference changed
			ItemDisplays.Apply(Catalog);
			SlotTemplates.BuildPending(Catalog);
			MerchantStalls.OnSceneLoaded();
			ShopsPage.OnSceneLoaded();
			ShopRuntime.OnSceneLoaded();
		});
		// Retry the display overrides and build templates for slot defs that could not be built earlier.
		graph.AddSystem(PluginStage.PostLoad, Name, () =>
		{
			if (Catalog == null) Reload();
			ItemDisplays.Apply(Catalog);
			SlotTemplates.BuildPending(Catalog);
		});
		graph.AddSystem(PluginStage.Check, Name, () => ShopChecks.CheckModItems(Catalog));
		// Reset runtime state.
		graph.AddSystem(PluginStage.Ended, Name, () =>
		{
			ShopRuntime.Reset();
			ShopEmptySlots.Reset();
			SlotSync.Reset();
		});
	}

	/// <summary>Catalog options from the player's preference; an invalid value is reported once
	/// and the defaults are used.</summary>
	public ShopCatalogOptions Options()
	{
		// Before Build creates the entry, the standard weight is used.
		var weight = _vanillaWeight?.Value ?? ShopCatalogOptions.StandardVanillaWeight;
		if (ShopCatalogOptions.IsValidVanillaWeight(weight))
			return new ShopCatalogOptions { DefaultVanillaWeight = weight };
		// The flag is never cleared, so an invalid weight is warned about once per game session
		// even if it is fixed and broken again.
		if (!_badWeightReported)
		{
			_badWeightReported = true;
			MelonLogger.Warning($"[LorbeRio] [Shops] {PreferencesCategory}.VanillaWeight = {weight} is not a number >= 0; " +
				$"using {ShopCatalogOptions.StandardVanillaWeight:0}.");
		}
		return new ShopCatalogOptions();
	}
	private bool _badWeightReported;

	/// <summary>Code-supplied shop file.</summary>
	public bool AddFile(ShopFile file)
	{
		var d = new List<Diagnostic>();
		// Code files get a "code:" source so their diagnostics still name the mod.
		file.SourcePath ??= $"code:{file.Mod}";
		// Short-circuits: the mod-scope check only runs on a file that validated.
		var ok = ShopFileIO.Validate(file, d) && ShopFileIO.CheckModScope(file, d);
		Log(d);
		if (!ok) return false;
		_codeFiles.Add(file);
		// Before the first build, files just wait in the list; afterwards the whole catalog, disk
		// files included, is rebuilt.
		if (Catalog != null) Reload();   // already built: make it live now
		return true;
	}

	/// <summary>Re-read the files on disk and rebuild the catalog.</summary>
	public void Reload()
	{
		// Only the latest load's problems are kept.
		_loadDiagnostics.Clear();
		var loaded = new List<ShopFile>();
		foreach (var path in FindFiles())
		{
			try
			{
				var f = ShopFileIO.Parse(File.ReadAllText(path), Relative(path), _loadDiagnostics);
				if (f != null) loaded.Add(f);
			}
			catch (Exception e) { _loadDiagnostics.Add(new Diagnostic(Severity.Error, Relative(path), "cannot read: " + e.Message)); }
		}

		// UserData working copies (UserData/LorbeRio/Shops) replace the other files of the same mod.
		var userDir = Path.GetFullPath(UserShopsDirectory);
		// Taken from the unfiltered list, so a mod whose packaged files are replaced below still
		// counts as packaged and its working copies still face the scope check.
		var packaged = new HashSet<string>(loaded.Where(f => !IsUserFile(f, userDir)).Select(f => f.Mod), StringComparer.Ordinal);
		var overridden = new HashSet<string>(loaded.Where(f => IsUserFile(f, userDir)).Select(f => f.Mod), StringComparer.Ordinal);
		foreach (var mod in overridden)
			foreach (var f in loaded.Where(f => f.Mod == mod && !IsUserFile(f, userDir)))
				_loadDiagnostics.Add(new Diagnostic(Severity.Info, f.SourcePath!,
					"replaced by your working copy in UserData/LorbeRio/Shops (" + mod + ")"));
		// For a mod with any working copy, only the working copies stay; mods without one keep all
		// their files.
		loaded = loaded.Where(f => !overridden.Contains(f.Mod) || IsUserFile(f, userDir)).ToList();

		// Files of a mod that also has packaged files must pass the mod-scope check.
		loaded = loaded.Where(f => !packaged.Contains(f.Mod) || ShopFileIO.CheckModScope(f, _loadDiagnostics)).ToList();

		// Code files are added after the working-copy filter, so a working copy never replaces
		// them; they already passed the scope check in AddFile.
		loaded.AddRange(_codeFiles);
		_files = loaded;
		Catalog = ShopCatalog.Build(loaded, Options());

		MerchantStalls.Rebuild(Catalog);

		Log(_loadDiagnostics);
		Log(Catalog.Diagnostics);
		MelonLogger.Msg($"[LorbeRio] [Shops] {loaded.Count} shop file(s) from {loaded.Select(f => f.Mod).Distinct().Count()} mod(s): " +
			$"{Catalog.ModSlots.Count} new slot(s), {Catalog.TargetedSlots.Count()} slot(s) with rules, " +
			$"{MerchantStalls.Classes.Sum(c => c.Merchants.Count)} dungeon merchant(s) in {MerchantStalls.Classes.Count} class(es); " +
			$"order {string.Join(" > ", Catalog.ModOrder)}" +
			(Catalog.Options.DefaultVanillaWeight != ShopCatalogOptions.StandardVanillaWeight ? $"; vanilla weight {Catalog.Options.DefaultVanillaWeight:0.##} (player setting)" : ""));
	}

	/// <summary>True when <paramref name="file"/> was found under the UserData working-copy folder.</summary>
	private static bool IsUserFile(ShopFile file, string userDir)
	{
		// SourcePath is relative to the game root when the file lies under it, else absolute; both
		// forms are checked. A path that cannot be resolved counts as not a working copy.
		var path = Path.Combine(MelonEnvironment.GameRootDirectory, file.SourcePath ?? "");
		try
		{
			var full = Path.GetFullPath(path);
			return full.StartsWith(userDir, StringComparison.OrdinalIgnoreCase)
				|| Path.GetFullPath(file.SourcePath ?? "").StartsWith(userDir, StringComparison.OrdinalIgnoreCase);
		}
		catch { return false; }
	}

	private static IEnumerable<string> FindFiles()
	{
		var paths = new List<string>();
		try
		{
			// Under Mods only files named "pogshop.json" or ending in ".pogshop.json" are taken,
			// at any depth; in the UserData folder every top-level .json is.
			if (Directory.Exists(MelonEnvironment.ModsDirectory))
				paths.AddRange(Directory.EnumerateFiles(MelonEnvironment.ModsDirectory, "*.json", SearchOption.AllDirectories)
					.Where(p => { var n = Path.GetFileName(p).ToLowerInvariant(); return n == "pogshop.json" || n.EndsWith(".pogshop.json"); }));
			// UserData working copies: flat folder of the same shape, opened by players to iterate.
			if (Directory.Exists(UserShopsDirectory))
				paths.AddRange(Directory.EnumerateFiles(UserShopsDirectory, "*.json", SearchOption.TopDirectoryOnly));
		}
		catch (Exception e) { MelonLogger.Warning("[LorbeRio] [Shops] searching for shop files: " + e.Message); }
		// Ordinal sort gives one load order whatever the file system's listing order. If the
		// search fails partway, the paths found so far are still used.
		return paths.OrderBy(p => p, StringComparer.Ordinal);
	}

	private static string Relative(string path)
	{
		var root = MelonEnvironment.GameRootDirectory;
		// For example, root "C:\Game" and "C:\Game\Mods\a.pogshop.json" give
		// "Mods\a.pogshop.json"; paths outside the root stay absolute.
		return path.StartsWith(root) ? path[root.Length..].TrimStart('/', '\\') : path;
	}

	private static void Log(IEnumerable<Diagnostic> diagnostics)
	{
		foreach (var d in diagnostics)
		{
			var line = "[LorbeRio] [Shops] " + d.Source + ": " + d.Message;
			// Info, and any other severity, is logged as a plain message.
			switch (d.Severity)
			{
				case Severity.Warning: MelonLogger.Warning(line); break;
				case Severity.Error: MelonLogger.Error(line); break;
				default: MelonLogger.Msg(line); break;
			}
		}
	}

}
