using System.Text.Json.Serialization;

namespace LorbeRio.Shops.Model;

    /// <summary>
    /// Knobs the host can turn before a build. Everything defaults to the
    /// vanilla-faithful value, so a host that passes nothing gets exactly what
    /// the draw gave.
    /// </summary>
    internal sealed class ShopCatalogOptions
    {
        /// <summary>The number the merchant draw has always used.</summary>
        public const double StandardVanillaWeight = 10.0;

        /// <summary>What a vanilla offer adds to a mod's weight when the mod did not set one.</summary>
        public double DefaultVanillaWeight { get; set; } = StandardVanillaWeight;

        /// <summary>True for a finite, non-negative weight.</summary>
        public static bool IsValidVanillaWeight(double w)
        {
            // Any comparison with NaN is false, so NaN already fails the first test. The infinity
            // check is what turns away positive infinity.
            return w >= 0 && !double.IsNaN(w) && !double.IsInfinity(w);
        }
    }

    /// <summary>
    /// The built catalog: per-slot ordered op lists.
    /// </summary>
    internal sealed class ShopCatalog
    {
        private enum OpKind
        {
            Add,
            SetWeight,
            Remove,
            Replace
        }

        /// <summary>
        /// Weight is read only for Add and SetWeight, and ReplaceWith only for Replace.
        /// </summary>
        private sealed class Op
        {
            public OpKind Kind;
            public string Mod;
            public string Item;
            public double Weight;
            public string ReplaceWith;
        }

        public ShopCatalogOptions Options { get; }

        /// <summary>
        /// Keyed by qualified slot id. Each list holds every mod's adds in ModOrder, then every
        /// mod's patches in ModOrder, because BuildFrom finishes the add pass before the patch
        /// pass. So a patch can reweight or remove an item that a mod later in the order added.
        /// </summary>
        private readonly Dictionary<string, List<Op>> _ops = new(StringComparer.Ordinal);
        private readonly Dictionary<string, ModSlot> _modSlots = new(StringComparer.Ordinal);
        private readonly List<ModSeller> _sellers = new();
        /// <summary>Each seller's slots, keyed by the runtime id stamped on the NPC.</summary>
        private readonly Dictionary<string, (string Mod, List<PoolEntry> Pool)> _sellerSlots = new(StringComparer.Ordinal);
        /// <summary>
        /// The last writer wins per item id, in ModOrder then file path order. An overwrite is
        /// warned about.
        /// </summary>
        private readonly Dictionary<string, (string Mod, TagDef Standing)> _displays = new(StringComparer.Ordinal);
        private readonly List<Diagnostic> _diagnostics = new();
        private readonly List<ItemReference> _itemRefs = new();

        public IReadOnlyDictionary<string, ModSlot> ModSlots => _modSlots;
        public IReadOnlyList<ModSeller> Sellers => _sellers;
        /// <summary>Standing points: item full id -> mod and pose.</summary>
        public IReadOnlyDictionary<string, (string Mod, TagDef Standing)> ItemDisplays => _displays;
        /// <summary>The mods loaded, in the order they will apply.</summary>
        public IReadOnlyList<string> ModOrder { get; private set; } = Array.Empty<string>();

        /// <summary>The id a placed seller presents at runtime, per slot, 1-based.</summary>
        /// <remarks>
        /// One seller with three <c>slots</c> stocks are three rolls. The runtime
        /// places one NPC per seller, so each stock of the placed seller is
        /// <c>&lt;mod&gt;:&lt;seller&gt;#&lt;n&gt;</c>.
        /// <para>
        /// The build registers that same id as a slot of its own (see
        /// <see cref="BuildFrom"/>), so a patch for slot 2 of a seller with three
        /// is spelled exactly as the runtime looks it up.
        /// </para>
        /// <para>
        /// <c>#</c> is not a character Id validation accepts, so a real seller
        /// slot id can never be mistaken for one of these; only one ending in
        /// <c># followed by digits</c> resolves.
        /// </para>
        /// </remarks>
        public static string SellerSlotId(string fullSellerId, int n)
        {
            // Eg "modA:cart" with n 2 gives "modA:cart#2". Callers pass the 0-based stock index
            // plus one.
            return fullSellerId + "#" + n;
        }
        public IReadOnlyList<Diagnostic> Diagnostics => _diagnostics;

        /// <summary>
        /// Every slot id a rule targets or a mod defines. <see cref="Resolve"/> is
        /// defined for any id, so a build can resolve a mod's own slots and then
        /// walk patches that point at vanilla ones.
        /// </summary>
        public IEnumerable<string> TargetedSlots =>
            _ops.Keys.Concat(_modSlots.Keys).Concat(_sellerSlots.Keys).Distinct();

        private ShopCatalog(ShopCatalogOptions options)
        {
            // A null options argument gets the defaults, so Options is never null.
            Options = options ?? new ShopCatalogOptions();
        }

        public static ShopCatalog Build(IEnumerable<ShopFile> files, ShopCatalogOptions options = null)
        {
            ShopCatalog c = new ShopCatalog(options);
            // Null files are dropped here, so every later pass can dereference a file.
            c.BuildFrom(files.Where(f => f != null).ToList());
            return c;
        }

        private void BuildFrom(List<ShopFile> files)
        {
            var byMod = new Dictionary<string, List<ShopFile>>(StringComparer.Ordinal);
            // Sorting by source path makes the file order within a mod independent of the caller's
            // enumeration order. That order decides which of two duplicate definitions counts as
            // first. A null path sorts as empty, ahead of every other path.
            foreach (ShopFile f in files.OrderBy(f => f.SourcePath ?? "", StringComparer.Ordinal))
            {
                if (!byMod.TryGetValue(f.Mod, out var g))
                {
                    byMod[f.Mod] = g = new List<ShopFile>();
                }
                g.Add(f);
            }

            // The order is fixed before any pass runs, and every pass below walks mods in it.
            ModOrder = OrderMods(byMod);

            // What each mod is ALLOWED to touch via "requires". Every patch must
            // be covered by its own mod's requires list (explicit, no guessing).
            var requires = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (string mod in byMod.Keys)
            {
                // This set is unfiltered: names of mods that shipped no file stay in, so the info
                // pass below can report them. OrderMods filters its own copy.
                requires[mod] = RequiresOf(byMod[mod], null);
            }

            // Mod-introduced slots first, in order, so later mods'
            // adds/patches can point at an earlier mod's slot.
            foreach (string mod in ModOrder)
            {
                foreach (ShopFile f in byMod[mod])
                {
                    foreach (SlotDef def in f.Slots)
                    {
                        string full = mod + ":" + def.Id;
                        // The first definition wins, by ModOrder then path order. Later duplicates
                        // are reported and skipped, unlike standing points below, where the later
                        // one wins.
                        if (_modSlots.ContainsKey(full))
                        {
                            Diag(Severity.Error, f, "slot '" + full + "' is defined twice; the second is ignored");
                            continue;
                        }
                        _modSlots[full] = new ModSlot { FullId = full, Mod = mod, Def = def };
                    }
                    foreach (SellerDef seller in f.Sellers)
                    {
                        string fullId = mod + ":" + seller.Id;
                        _sellers.Add(new ModSeller { FullId = fullId, Mod = mod, Def = seller });
                        // Each draw is a slot of its own, registered under the
                        // id the runtime gives that stock at placement. Empty
                        // stocks are not registered.
                        for (int slot = 0; slot < (seller.Slots?.Count ?? 0); slot++)
                        {
                            if (seller.Slots[slot] == null || seller.Slots[slot].Count == 0)
                            {
                                continue;
                            }
                            _sellerSlots[SellerSlotId(fullId, slot + 1)] = (mod, seller.Slots[slot]);
                        }
                    }
                    foreach (ItemDisplayDef d in f.Items)
                    {
                        string item = ShopIds.Qualify(d.Item, mod);
                        if (_displays.ContainsKey(item))
                        {
                            Diag(Severity.Warning, f, "standing point of " + item + " is set twice; the later one is used");
                        }
                        _displays[item] = (mod, d.Standing);
                    }
                }
            }

            // Then adds, in order.
            foreach (string mod in ModOrder)
            {
                foreach (ShopFile f in byMod[mod])
                {
                    // Adds are not checked against requires; only patches are.
                    foreach (AddOp a in f.Add)
                    {
                        AddOpTo(ShopIds.Qualify(a.Slot, mod), new Op
                        {
                            Kind = OpKind.Add, Mod = mod,
                            Item = ShopIds.Qualify(a.Item, mod), Weight = a.Weight
                        });
                    }
                }
            }

            // Patches come only after every mod's adds are in place. A patch therefore
            // sees adds from mods anywhere in the order.
            foreach (string mod in ModOrder)
            {
                foreach (ShopFile f in byMod[mod])
                {
                    foreach (PatchOp p in f.Patch)
                    {
                        string slot = ShopIds.Qualify(p.Slot, mod);
                        string item = ShopIds.Qualify(p.Item, mod);

                        // A cross-mod patch must name its target mod in "requires".
                        List<string> uncovered = new[] { ShopIds.OwnerOf(slot), ShopIds.OwnerOf(item) }
                            .Where(o => o != null && o != "vanilla" && o != mod && !requires[mod].Contains(o))
                            .Distinct()
                            .ToList();
                        if (uncovered.Count > 0)
                        {
                            Diag(Severity.Error, f, "patch on " + slot + " / " + item + " touches " +
                                                    string.Join(", ", uncovered) + " without listing it in \"requires\"; refused");
                            // A refused patch is dropped whole and leaves no op behind.
                            continue;
                        }

                        Op o = new Op { Mod = mod, Item = item };
                        // Precedence is weight, then remove, then replace. A patch with both a
                        // weight and remove: true only reweights.
                        if (p.Weight.HasValue)
                        {
                            o.Kind = OpKind.SetWeight;
                            o.Weight = p.Weight.Value;
                        }
                        else if (p.Remove)
                        {
                            o.Kind = OpKind.Remove;
                        }
                        else
                        {
                            o.Kind = OpKind.Replace;
                            o.ReplaceWith = ShopIds.Qualify(p.ReplaceWith, mod);
                        }
                        AddOpTo(slot, o);
                    }
                }
            }

            foreach (string mod in ModOrder)
            {
                // A file that names a mod which shipped no shop file is a soft
                // dependency that will never match; say so once, not per patch.
                foreach (string req in requires[mod])
                {
                    // Each name is reported once per requiring mod, however many of its files list
                    // it, since requires is a set.
                    if (!byMod.ContainsKey(req))
                    {
                        _diagnostics.Add(new Diagnostic(Severity.Info, mod,
                            "requires '" + req + "', which has no shop file loaded; its patches on '" + req +
                            "' content will find nothing"));
                    }
                }
            }

            // Both walks need the complete op lists, so they run after every pass.
            CollectItemReferences(byMod);
            CheckModSlotTargets(byMod);
        }

        /// <summary>
        /// A rule that names a slot of a loaded mod which that mod does not
        /// define is a mistake worth telling its author: the patch does nothing,
        /// so it is a warning, not an error, and the message lists the closest
        /// ids, since it is usually a typo. A slot of another mod that is not
        /// loaded is only reported as info.
        /// </summary>
        private void CheckModSlotTargets(Dictionary<string, List<ShopFile>> byMod)
        {
            // The ops are walked in ordinal key order so the diagnostics come out the same on
            // every build.
            foreach (KeyValuePair<string, List<Op>> entry in _ops.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                string id = entry.Key;
                string owner = ShopIds.OwnerOf(id);
                if (owner == null || owner == "vanilla" || _modSlots.ContainsKey(id) || _sellerSlots.ContainsKey(id))
                {
                    continue;
                }
                // A seller's own draw stocks count as defined, even ones it does not fill.
                if (IsSlotOfKnownSeller(id))
                {
                    continue;
                }
                // The source names every mod with rules on the slot, in the order of its first op.
                string mods = string.Join(", ", entry.Value.Select(o => o.Mod).Distinct());
                if (!byMod.ContainsKey(owner))
                {
                    _diagnostics.Add(new Diagnostic(Severity.Info, mods,
                        $"rules target slot '{id}', but '{owner}' has no shop file loaded; they do nothing until it is installed"));
                    continue;
                }
                // Suggestions offer the owner's own slots plus only stock #1 of each of its
                // sellers, not every stock.
                IEnumerable<string> defined = _modSlots.Keys.Where(i => ShopIds.OwnerOf(i) == owner)
                    .Concat(_sellers.Where(s => s.Mod == owner).Select(s => SellerSlotId(s.FullId, 1)));
                List<string> near = NearestIds.Of(id, defined, 3);
                _diagnostics.Add(new Diagnostic(Severity.Warning, mods,
                    $"rules target slot '{id}', which '{owner}' does not define; they do nothing." +
                    (near.Count > 0 ? " Closest ids: " + string.Join(", ", near) : " '" + owner + "' defines no slots.")));
            }
        }

        /// <summary>True when <paramref name="slot"/> is one of a *defined* seller's draw stocks.</summary>
        /// <remarks>
        /// A stock id ends in <c>#&lt;digits&gt;</c>, which is not a character
        /// id validation accepts, so only a string this scheme makes has that shape.
        /// </remarks>
        private bool IsSlotOfKnownSeller(string slot)
        {
            // LastIndexOf splits on the final '#'. Eg "m:s#12" gives seller "m:s" and n 12. A '#'
            // at index 0 leaves no seller, and an n below 1, such as "#0", is refused.
            int hash = slot.LastIndexOf('#');
            if (hash <= 0 || !int.TryParse(slot.Substring(hash + 1), out int n) || n < 1)
            {
                return false;
            }
            string seller = slot.Substring(0, hash);
            return _sellers.Any(s => s.FullId == seller);
        }

        /// <summary>Every item a built catalog may offer, for graph checking.</summary>
        private void CollectItemReferences(Dictionary<string, List<ShopFile>> byMod)
        {
            void Ref(string item, string mod, string slot, string how)
            {
                // Empty ids and the literal "nothing" are not recorded as offered items.
                if (!string.IsNullOrEmpty(item) && item != "nothing")
                {
                    _itemRefs.Add(new ItemReference(item, mod, slot, how));
                }
            }

            foreach (ModSlot s in _modSlots.Values)
            {
                // A null pool counts as empty, and null entries are skipped.
                foreach (PoolEntry e in s.Def.Pool ?? new List<PoolEntry>())
                {
                    if (e != null)
                    {
                        Ref(ShopIds.Qualify(e.Item, s.Mod), s.Mod, s.FullId, "pool");
                    }
                }
            }
            foreach (KeyValuePair<string, (string Mod, List<PoolEntry> Pool)> seller in _sellerSlots)
            {
                // The pool is never null here, because registration skips null and empty stocks.
                foreach (PoolEntry e in seller.Value.Pool)
                {
                    if (e != null)
                    {
                        Ref(ShopIds.Qualify(e.Item, seller.Value.Mod), seller.Value.Mod, seller.Key, "merchant stock");
                    }
                }
            }
            foreach (KeyValuePair<string, List<Op>> entry in _ops)
            {
                foreach (Op op in entry.Value)
                {
                    // Only adds and replacements introduce items. A replace records the new item,
                    // not the one it displaces. SetWeight and Remove add none.
                    if (op.Kind == OpKind.Add)
                    {
                        Ref(op.Item, op.Mod, entry.Key, "add");
                    }
                    else if (op.Kind == OpKind.Replace)
                    {
                        Ref(op.ReplaceWith, op.Mod, entry.Key, "replace");
                    }
                }
            }
        }

        public IReadOnlyList<ItemReference> ItemReferences => _itemRefs;

        /// <summary>Mods whose patches target <paramref name="slotId"/>, in the order they will apply; empty for a slot nobody targets.</summary>
        public IReadOnlyList<string> ModsTargeting(string slotId)
        {
            // Distinct keeps first-appearance order. Since adds precede patches in each list, a
            // mod that only patches is listed after every mod that adds.
            return _ops.TryGetValue(slotId, out List<Op> ops)
                ? ops.Select(o => o.Mod).Distinct().ToList()
                : new List<string>();
        }

        /// <summary>
        /// This unions the requires of all of a mod's files, skipping null lists and empty names. A
        /// null keep filter keeps every name.
        /// </summary>
        private static HashSet<string> RequiresOf(List<ShopFile> files, Func<string, bool> keep)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (ShopFile f in files)
            {
                if (f.Requires == null)
                {
                    continue;
                }
                foreach (string r in f.Requires)
                {
                    if (string.IsNullOrEmpty(r))
                    {
                        continue;
                    }
                    if (keep == null || keep(r))
                    {
                        set.Add(r);
                    }
                }
            }
            return set;
        }

        private void AddOpTo(string slot, Op op)
        {
            if (!_ops.TryGetValue(slot, out var list))
            {
                _ops[slot] = list = new List<Op>();
            }
            list.Add(op);
        }

        private void Diag(Severity s, ShopFile f, string m)
        {
            // A file with no source path is reported under its mod name.
            _diagnostics.Add(new Diagnostic(s, f.SourcePath ?? f.Mod, m));
        }

        /// <summary>
        /// Mods in an order where each comes after the mods it requires,
        /// via Kahn's algorithm popping the smallest name first. Cycles do not
        /// fail the build: the cycle is broken at the smallest name with a warning.
        /// </summary>
        private List<string> OrderMods(Dictionary<string, List<ShopFile>> byMod)
        {
            var deps = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, List<ShopFile>> kv in byMod)
            {
                // Only loaded mods other than the mod itself count, so requiring an absent mod or
                // oneself never blocks ordering.
                deps[kv.Key] = RequiresOf(kv.Value, r => byMod.ContainsKey(r) && r != kv.Key);
            }

            var order = new List<string>();
            // The ordinal SortedSet makes FirstOrDefault yield the smallest ready name. Eg if a
            // requires b and c stands alone, a waits, b goes first, then a, then c.
            var remaining = new SortedSet<string>(byMod.Keys, StringComparer.Ordinal);
            while (remaining.Count > 0)
            {
                // Smallest name first among mods whose loaded dependencies are
                // all already in the order.
                string next = remaining.FirstOrDefault(m => deps[m].All(d => !remaining.Contains(d)));
                // No mod is ready, so some remaining mods form a cycle. The message lists every
                // mod still waiting, including ones that only depend on the cycle.
                if (next == null)
                {
                    // Cycle: break it at the smallest name and carry on.
                    next = remaining.Min;
                    _diagnostics.Add(new Diagnostic(Severity.Warning, next,
                        "\"requires\" forms a cycle among " + string.Join(", ", remaining) +
                        "; applying '" + next + "' first"));
                }
                order.Add(next);
                remaining.Remove(next);
            }
            return order;
        }

        /// <summary>Resolve one slot: vanilla base (if any) then each op in order.</summary>
        public ResolvedSlot Resolve(string slotId, IEnumerable<VanillaEntry> vanilla)
        {
            var entries = new List<SlotEntry>();
            var history = new List<HistoryRecord>();
            // This stays false only for a slot with no mod pool, no seller pool and no ops.
            // ResolvedSlot receives its negation.
            bool anyAuthor = false;

            // The base comes from a mod slot, else a seller stock, else the vanilla list. A slot
            // with a mod or seller pool ignores the vanilla entries entirely.
            if (_modSlots.TryGetValue(slotId, out ModSlot ms))
            {
                anyAuthor = true;
                foreach (PoolEntry e in ms.Def.Pool ?? new List<PoolEntry>())
                {
                    if (e == null)
                    {
                        continue;
                    }
                    entries.Add(new SlotEntry(ShopIds.Qualify(e.Item, ms.Mod), e.Weight, ms.Mod, e.Endless));
                    history.Add(new HistoryRecord(ms.Mod, $"pool: {ShopIds.Qualify(e.Item, ms.Mod)} weight {e.Weight:0.##}"));
                }
            }
            else if (_sellerSlots.TryGetValue(slotId, out var ss))
            {
                anyAuthor = true;
                foreach (PoolEntry e in ss.Pool)
                {
                    if (e == null)
                    {
                        continue;
                    }
                    entries.Add(new SlotEntry(ShopIds.Qualify(e.Item, ss.Mod), e.Weight, ss.Mod, e.Endless));
                    history.Add(new HistoryRecord(ss.Mod, $"merchant stock: {ShopIds.Qualify(e.Item, ss.Mod)} weight {e.Weight:0.##}"));
                }
            }
            else if (vanilla != null)
            {
                foreach (VanillaEntry v in vanilla)
                {
                    // Each vanilla entry becomes its own entry, with duplicates left unmerged,
                    // weighing DefaultVanillaWeight times Count: 10 × 3 gives 30. An entry with no
                    // count or no item is skipped. The vanilla base writes no history.
                    if (v.Count <= 0 || string.IsNullOrEmpty(v.Item))
                    {
                        continue;
                    }
                    entries.Add(new SlotEntry(v.Item, Options.DefaultVanillaWeight * v.Count, "vanilla", false));
                }
            }

            if (_ops.TryGetValue(slotId, out var ops))
            {
                anyAuthor = true;
                foreach (Op op in ops)
                {
                    // Ops run in list order, so each sees what the earlier ones left. A SetWeight
                    // on the new name after a Replace takes effect.
                    Apply(op, entries, history);
                }
            }

            return new ResolvedSlot(slotId, entries, history, !anyAuthor);
        }

        private static void Apply(Op op, List<SlotEntry> entries, List<HistoryRecord> history)
        {
            switch (op.Kind)
            {
                case OpKind.Add:
                    // Added entries are never Endless; only pool entries carry that flag.
                    entries.Add(new SlotEntry(op.Item, op.Weight, op.Mod, false));
                    history.Add(new HistoryRecord(op.Mod, $"add {op.Item} weight {op.Weight:0.##}"));
                    return;
                case OpKind.SetWeight:
                    {
                        // A patch hits every entry with that item. Eg two mods' adds of x both
                        // take the new weight.
                        var hits = entries.Where(e => e.Item == op.Item).ToList();
                        if (hits.Count == 0)
                        {
                            // A patch that matches nothing is recorded in history only, not as a
                            // diagnostic.
                            history.Add(new HistoryRecord(op.Mod, "patch on " + op.Item + " found no such entry (nothing changed)"));
                            return;
                        }
                        foreach (SlotEntry e in hits)
                        {
                            history.Add(new HistoryRecord(op.Mod, $"weight of {e.Item} (from {e.AddedBy}) {e.Weight:0.##} -> {op.Weight:0.##}"));
                            e.Weight = op.Weight;
                        }
                        return;
                    }
                case OpKind.Remove:
                    {
                        // The copy lets entries change while the hits are walked. Enumerating the
                        // live query during Remove would throw.
                        var hits = entries.Where(e => e.Item == op.Item).ToList();
                        if (hits.Count == 0)
                        {
                            history.Add(new HistoryRecord(op.Mod, "patch on " + op.Item + " found no such entry (nothing changed)"));
                            return;
                        }
                        foreach (SlotEntry e in hits)
                        {
                            history.Add(new HistoryRecord(op.Mod, $"removed {e.Item} (from {e.AddedBy}, weight {e.Weight:0.##})"));
                            entries.Remove(e);
                        }
                        return;
                    }
                case OpKind.Replace:
                    {
                        var hits = entries.Where(e => e.Item == op.Item).ToList();
                        if (hits.Count == 0)
                        {
                            history.Add(new HistoryRecord(op.Mod, "patch on " + op.Item + " found no such entry (nothing changed)"));
                            return;
                        }
                        foreach (SlotEntry e in hits)
                        {
                            history.Add(new HistoryRecord(op.Mod, "replaced " + e.Item + " (from " + e.AddedBy + ") with " +
                                                                  op.ReplaceWith));
                            // Only the item changes: weight, AddedBy and Endless stay, so a later
                            // patch must name the new item.
                            e.Item = op.ReplaceWith;
                        }
                        return;
                    }
            }
        }

        public sealed class ModSlot
        {
            public string FullId { get; internal set; }
            public string Mod { get; internal set; }
            public SlotDef Def { get; internal set; }
        }
        public sealed class ModSeller
        {
            public string FullId { get; internal set; }
            public string Mod { get; internal set; }
            public SellerDef Def { get; internal set; }
        }
    }

    /// <summary>
    /// One item a built catalog offers, and where it came from.
    /// </summary>
    internal sealed class ItemReference
    {
        public string Item { get; }
        public string Mod { get; }
        public string Slot { get; }
        /// <summary>"pool", "merchant stock", "add" or "replace": how the reference was written.</summary>
        public string How { get; }

        public ItemReference(string item, string mod, string slot, string how)
        {
            Item = item;
            Mod = mod;
            Slot = slot;
            How = how;
        }

        public override string ToString()
        {
            return How + " by " + Mod + " in " + Slot;
        }
    }
