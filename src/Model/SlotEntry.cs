using System.Collections.Generic;
using System.Linq;

namespace LorbeRio.Shops.Model
{
    // One sellable item gathered into a slot, keeping where it came from.
    internal sealed class SlotEntry
    {
        public SlotEntry(string item, double weight, string addedBy, bool endless = false)
        {
            Item = item; Weight = weight; AddedBy = addedBy; Endless = endless;
        }

        public string Item { get; internal set; }
        public double Weight { get; internal set; }
        public string AddedBy { get; }
        public bool Endless { get; }

        public override string ToString() => $"{Item} x{Weight} ({AddedBy})";
    }

    // A slot after the draw, with the full trail of what was done to it.
    internal sealed class ResolvedSlot
    {
        internal ResolvedSlot(string slotId, List<SlotEntry> entries,
                              List<HistoryRecord> history, bool untouched)
        {
            SlotId = slotId;
            Entries = entries;
            History = history;
            // The total is taken once. Later changes to the list or to an entry's Weight are not
            // reflected in TotalWeight.
            TotalWeight = entries.Sum(e => e.Weight);
            Untouched = untouched;
        }

        public string SlotId { get; }
        public IReadOnlyList<SlotEntry> Entries { get; }
        public IReadOnlyList<HistoryRecord> History { get; }
        public double TotalWeight { get; }
        // no mod interfered with this slot at all
        public bool Untouched { get; }

        // The chance of an entry out of the total weight of the slot
        public double ChanceOf(SlotEntry e) => TotalWeight > 0 ? e.Weight / TotalWeight : 0;

        // The chance of an item, summing every entry for it
        public double ChanceOfItem(string item)
        {
            if (!(TotalWeight > 0)) return 0;
            // Entries for the same item from different mods are summed together.
            return Entries.Where(e => e.Item == item).Sum(e => e.Weight) / TotalWeight;
        }

        // A weighted pick over the entries the rule allows
        public SlotEntry Pick(double r, System.Func<SlotEntry, bool> usable = null)
        {
            // Entries the rule refuses weigh 0, and a null rule allows all. If nothing can be
            // drawn, the result is null.
            int i = WeightedPick.Index(Entries, e => usable == null || usable(e) ? e.Weight : 0, r);
            return i < 0 ? null : Entries[i];
        }

        // What entry e comes to out of the allowed ones alone: the chance among
        // those, not the slot's share of it
        public double ChanceAmong(SlotEntry e, System.Func<SlotEntry, bool> usable)
        {
            // For example, with weights 2, 3 and 5 where 5 is refused, the entry of 2 gets 0.4
            // here against 0.2 from ChanceOf.
            double total = Entries.Where(x => usable(x) && WeightedPick.Usable(x.Weight)).Sum(x => x.Weight);
            return total > 0 && usable(e) && WeightedPick.Usable(e.Weight) ? e.Weight / total : 0;
        }
    }
}
