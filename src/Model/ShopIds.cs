namespace LorbeRio.Shops.Model;

/// <summary>
/// Ids are "owner:name". The owner is a mod id, or "vanilla" for the game's own items and slots;
/// a vanilla slot's name is its scene, a '/', then its path in that scene.
/// </summary>
internal static class ShopIds
{
    /// <summary>
    /// An id without ':' gets <paramref name="mod"/> as owner. "nothing" stays as it is, since it
    /// stands for an empty pick, not an item; so do null and "".
    /// </summary>
    public static string Qualify(string id, string mod)
    {
        if (string.IsNullOrEmpty(id) || id == "nothing" || id.IndexOf(':') >= 0) return id;
        return mod + ":" + id;
    }

    /// <summary>Splits at the first ':'; false when there is none or either side is empty.</summary>
    public static bool TrySplit(string id, out string owner, out string name)
    {
        owner = null;
        name = null;
        int colon = id?.IndexOf(':') ?? -1;
        if (colon <= 0 || colon == id.Length - 1) return false;
        owner = id.Substring(0, colon);
        name = id.Substring(colon + 1);
        return true;
    }

    public static string OwnerOf(string id) => TrySplit(id, out string owner, out _) ? owner : null;

    public static bool IsVanilla(string id) => OwnerOf(id) == "vanilla";

    public static string VanillaItem(string name) => "vanilla:" + name;

    public static string VanillaSlot(string scene, string path) => "vanilla:" + scene + "/" + path;

    /// <summary>The scene of an id VanillaSlot made; null for any other id, vanilla items included.</summary>
    public static string SceneOfVanilla(string id)
    {
        if (!TrySplit(id, out string owner, out string name) || owner != "vanilla") return null;
        int slash = name.IndexOf('/');
        return slash < 0 ? null : name.Substring(0, slash);
    }

    /// <summary>
    /// One or more ASCII letters, digits, '_', '-' and '.', and not "vanilla", which owns the
    /// game's ids. So a mod id holds no ':' and no '#'.
    /// </summary>
    public static bool IsValidModId(string mod)
        => !string.IsNullOrEmpty(mod) && mod != "vanilla"
           && mod.All(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '_' or '-' or '.');
}
