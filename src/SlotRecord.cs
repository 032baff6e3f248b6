using System.Collections.Generic;
using Il2CppGame.Spawning;
using LorbeRio.Shops.Model;

namespace LorbeRio.Shops;

/// <summary>One slot's stocking record - resolved once, known by the two commit paths.</summary>
internal sealed class SlotRecord
{
    public string? SlotId { get; internal set; }
    public ShopLocation? Slot { get; internal set; }
    public ResolvedSlot? Resolved { get; internal set; }
    public string? Picked { get; internal set; }
    public List<VanillaEntry> Vanilla { get; internal set; } = new();
    /// <summary>
    /// Notes has no setter, so entries go into the one list made here.
    /// </summary>
    public List<string> Notes { get; } = new();
}
