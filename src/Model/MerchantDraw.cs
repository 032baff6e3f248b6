/*
 * Picks which modded merchant, if any, takes a stall. Each class's ask is scaled so the asks
 * together stay under a ceiling, and what is left of 1 goes to the game. It also orders a
 * merchant's goods into a fixed number of places, pulling in the items that come With each one,
 * and checks a class against the rules. Validate also rewrites item ids into qualified form in
 * place. FromFiles turns catalog sellers into classes grouped by mod.
 */
using System.Collections.Generic;
using System.Linq;

namespace LorbeRio.Shops.Model
{
    // The merchant rules as pure functions. A merchant class asks from 0 to MaxAsk
    // (the host may give more); the asks together are kept under the ceiling.
    internal static class MerchantDraw
    {
        /// <summary>
        /// Passed as the ceiling, it leaves at least 0.25 of every draw to the game's own share.
        /// </summary>
        public const double StandardCeiling = 0.75;
        public const double MaxAsk = 0.25;
        /// <summary>
        /// Also caps the name length that SellerInfo.TryDecode accepts.
        /// </summary>
        public const int MaxName = 40;

        /// <summary>
        /// Matched case-sensitively by Validate, so "smith" is rejected.
        /// </summary>
        public static readonly string[] Stalls = { "Antique", "Curiosa", "Foodlover", "MysticTent", "Smith", "Tinkerer" };

        /// <summary>
        /// NaN fails both comparisons, so it is not a share.
        /// </summary>
        public static bool IsShare(double x) => x >= 0 && x <= 1;

        // The asks are scaled down together when they pass the ceiling.
        public static double[] Shares(IReadOnlyList<double> chances, double ceiling)
        {
            var shares = new double[chances.Count];
            double total = 0;
            for (int i = 0; i < shares.Length; i++)
            {
                // A negative, NaN or over-1 chance counts as 0, so it neither gets a share nor
                // takes room from the others.
                shares[i] = IsShare(chances[i]) ? chances[i] : 0;
                total += shares[i];
            }
            // An invalid ceiling becomes 0, which scales every share down to 0.
            if (!IsShare(ceiling)) ceiling = 0;
            // Division by total only happens here, where total > ceiling >= 0, so total is never
            // 0. For example, asks 0.3 and 0.6 under 0.75 make a total of 0.9, so each is
            // multiplied by 0.75/0.9, giving 0.25 and 0.5.
            if (total > ceiling)
                for (int i = 0; i < shares.Length; i++) shares[i] = shares[i] * ceiling / total;
            return shares;
        }

        // Two draws taken up front: one gives the class (or the game's own share), one gives
        // its merchant among the ones ready here.
        public static MerchantOutcome Draw(IReadOnlyList<MerchantClass> classes, string stall,
            double ceiling, System.Func<MerchantClass, double> chance,
            System.Func<MerchantClass, MerchantDef, bool> ready, System.Func<double> next)
        {
            var outcome = new MerchantOutcome();
            // Both numbers are read before any early return, so each call uses exactly two values
            // from next whatever the outcome.
            double rClass = next(), rMerchant = next();
            // Also catches a NaN or negative ceiling. The outcome then has no class, no merchant
            // and no shares.
            if (!(ceiling > 0)) return outcome;

            var kept = new List<(MerchantClass Class, List<MerchantDef> Ready)>();
            var asks = new List<double>();
            foreach (var c in classes)
            {
                double a = chance(c);
                if (!(a > 0)) continue;
                var readyHere = c.Merchants
                    .Where(m => WeightedPick.Usable(m.Weight) && m.Stalls.Contains(stall) && ready(c, m)).ToList();
                // A class with no merchant ready at this stall is dropped before scaling, so its
                // ask does not shrink the others' shares.
                if (readyHere.Count == 0) continue;
                kept.Add((c, readyHere));
                asks.Add(a);
            }
            // kept and asks are filled together, so shares[i] belongs to kept[i].
            var shares = Shares(asks, ceiling);
            for (int i = 0; i < shares.Length; i++) outcome.Shares.Add((kept[i].Class, shares[i]));

            // GameShare is computed from the shares just added and appended as the last weight. An
            // index equal to shares.Length means the game won. With shares 0.25 and 0.5, the
            // game's weight is 0.25.
            int who = WeightedPick.Index(shares.Concat(new[] { outcome.GameShare }).ToArray(), rClass);
            // Both the game's win and a failed pick return with Class and Merchant null, but
            // Shares is still filled.
            if (who < 0 || who >= shares.Length) return outcome;
            // The second draw picks among the merchants ready here by their own Weight.
            int which = WeightedPick.Index(kept[who].Ready, m => m.Weight, rMerchant);
            if (which < 0) return outcome;
            outcome.Class = kept[who].Class;
            outcome.Merchant = kept[who].Ready[which];
            return outcome;
        }

        // The order a merchant's goods go on his stall: a weighted pass picks each entry,
        // which goes in together with every item that comes With it, as long as the group
        // still fits the places. Weight 0 goods only turn up along with another entry.
        public static List<PoolEntry> GoodsOrder(IReadOnlyList<PoolEntry> goods, int places, System.Func<double> next)
        {
            // Only entries with a usable weight can be picked directly. The rest can only arrive
            // inside a group.
            var left = goods.Where(g => g != null && WeightedPick.Usable(g.Weight)).ToList();
            var order = new List<PoolEntry>();
            while (left.Count > 0)
            {
                int i = WeightedPick.Index(left, g => g.Weight, next());
                if (i < 0) break;
                // The group is built from the full goods list, so zero-weight With items join it.
                // Passing order as outAlready leaves out items already placed.
                var group = Together(left[i], goods, order);
                // The picked entry is removed even when its group does not fit, so each pass
                // shrinks left by at least one and the loop ends.
                left.RemoveAt(i);
                // An oversized group is skipped as a whole, and a smaller group drawn later can
                // still fill the remaining places.
                if (order.Count + group.Count > places) continue;
                // a group goes in before an item it comes With
                int at = order.FindIndex(g => group[0].With.Contains(g.Item));
                order.InsertRange(at < 0 ? order.Count : at, group);
                // Members of the placed group that could still be drawn are taken out of left so
                // they are not placed twice.
                left.RemoveAll(group.Contains);
            }
            return order;
        }

        // An entry with every item that comes With it, followed along the chain, leaving out
        // what is already in outAlready.
        public static List<PoolEntry> Together(PoolEntry entry, IReadOnlyList<PoolEntry> goods, ICollection<PoolEntry> outAlready)
        {
            var group = new List<PoolEntry>();
            void Gather(PoolEntry g)
            {
                // The group.Contains check stops With cycles such as A With B and B With A. An id
                // with no matching entry gives null and is ignored.
                if (g == null || group.Contains(g) || outAlready.Contains(g)) return;
                group.Add(g);
                foreach (var id in g.With)
                    Gather(goods.FirstOrDefault(x => x != null && x.Item == id));
            }
            Gather(entry);
            return group;
        }

        // Every rule a merchant class breaks; item ids are qualified with the mod id on the way.
        public static List<string> Validate(MerchantClass c)
        {
            // Problems are collected rather than thrown, so one call reports every rule broken. It
            // stops early only for a null class or an empty merchant list.
            var e = new List<string>();
            if (c == null) { e.Add("the class is null"); return e; }
            if (!ShopIds.IsValidModId(c.ModId))
                e.Add("ModId '" + c.ModId + "' is not a mod id (letters, digits, '_', '-', '.')");
            if (!(c.Chance >= 0 && c.Chance <= MaxAsk))
                e.Add($"Chance {c.Chance} must be from 0 to {MaxAsk} (the host may give more)");
            if (c.Merchants == null || c.Merchants.Count == 0) { e.Add("there are no Merchants"); return e; }

            var ids = new HashSet<string>(System.StringComparer.Ordinal);
            for (int i = 0; i < c.Merchants.Count; i++)
            {
                var m = c.Merchants[i];
                // A merchant with a bad id is skipped entirely, so its other fields go unchecked.
                if (m == null || string.IsNullOrEmpty(m.Id) || m.Id.IndexOf(':') >= 0 || m.Id.IndexOf('#') >= 0)
                { e.Add($"merchant {i + 1}: Id must be a local id without ':' and '#'"); continue; }
                string at = "merchant '" + m.Id + "'";
                if (!ids.Add(m.Id)) e.Add(at + " is there twice");
                // The negated comparison also rejects NaN.
                if (!(m.Weight >= 0) || double.IsInfinity(m.Weight))
                    e.Add(at + ": Weight must be a number >= 0");
                if (m.Stalls == null || m.Stalls.Count == 0)
                    e.Add(at + ": Stalls is empty; name the stalls: " + string.Join(", ", Stalls));
                else foreach (var s in m.Stalls)
                        if (!Stalls.Contains(s)) e.Add($"{at}: no stall '{s}'; there are {string.Join(", ", Stalls)}");
                // A null Name is allowed. Length is measured before trimming, and a control
                // character such as a line break rejects it.
                if (m.Name != null && (m.Name.Trim().Length == 0 || m.Name.Length > MaxName
                        || m.Name.Any(char.IsControl)))
                    e.Add($"{at}: Name must be 1 to {MaxName} characters in one line");

                string Hand(string item, string hand)
                {
                    // An empty hand item comes back as null, so "" is stored as null.
                    if (string.IsNullOrEmpty(item)) return null;
                    item = ShopIds.Qualify(item, c.ModId);
                    if (item == "nothing" || !ShopIds.TrySplit(item, out _, out _))
                        e.Add($"{at}: {hand} '{item}' is not an item id");
                    if (m.Look == null) e.Add(at + ": " + hand + " is only for a merchant with a Look (the seller's own hand items come off with it)");
                    return item;
                }
                // Hand returns the qualified id, which is written back into the merchant being
                // checked.
                m.LeftHand = Hand(m.LeftHand, "LeftHand");
                m.RightHand = Hand(m.RightHand, "RightHand");

                // A null Goods list is replaced on the merchant itself, so the loops below always
                // have a list.
                m.Goods ??= new List<PoolEntry>();
                var ware = new HashSet<string>(System.StringComparer.Ordinal);
                foreach (var g in m.Goods)
                {
                    if (g == null || string.IsNullOrEmpty(g.Item)) { e.Add(at + ": an entry of Goods has no Item"); continue; }
                    g.Item = ShopIds.Qualify(g.Item, c.ModId);
                    // Empty With ids stay "" so the check below reports them as not in Goods.
                    g.With = (g.With ?? new List<string>()).Select(w => string.IsNullOrEmpty(w) ? "" : ShopIds.Qualify(w, c.ModId)).ToList();
                    if (g.Item == "nothing" || !ShopIds.TrySplit(g.Item, out _, out _))
                        e.Add($"{at}: '{g.Item}' is not an item id");
                    // Duplicates are detected after qualifying, on the qualified ids.
                    if (!ware.Add(g.Item)) e.Add($"{at}: {g.Item} is in Goods twice (no item is sold twice on a stall)");
                }
                // Gathers every With target, including those of entries already reported as bad,
                // so a zero-weight item counts as wanted if anything names it.
                var comesWith = new HashSet<string>(System.StringComparer.Ordinal);
                foreach (var g in m.Goods.Where(x => x?.With != null))
                    foreach (var w in g.With)
                    {
                        comesWith.Add(w);
                        if (w == g.Item) e.Add($"{at}: {g.Item} comes With itself");
                        else if (!ware.Contains(w)) e.Add(
                            $"{at}: {g.Item} comes With '{w}', which is not in Goods (put it there; Weight 0 if it only comes with another)");
                    }
                foreach (var g in m.Goods.Where(x => x != null && !string.IsNullOrEmpty(x.Item) && !WeightedPick.Usable(x.Weight)))
                    if (g.Weight != 0 || !comesWith.Contains(g.Item))
                        e.Add(at + ": the Weight of " + g.Item + " must be a number > 0 (0 only for an item another one comes With)");
                // Reported separately, because every zero-weight item may pass the check above and
                // still leave nothing to draw first.
                if (m.Goods.Count > 0 && m.Goods.All(g => g != null && g.Weight == 0))
                    e.Add(at + ": every Weight in Goods is 0, so nothing can come up");
            }
            return e;
        }

        // The catalog's sellers as classes, one per mod, with the preset prefix taken off the stall.
        public static List<MerchantClass> FromFiles(ShopCatalog catalog, string presetPrefix)
        {
            var classes = new List<MerchantClass>();
            if (catalog == null) return classes;
            foreach (var s in catalog.Sellers)
            {
                // One class per mod, in the order each mod first appears among the sellers.
                var c = classes.FirstOrDefault(x => x.ModId == s.Mod);
                if (c == null) classes.Add(c = new MerchantClass { ModId = s.Mod });
                // A seller without a preset gets stall "". With prefix "P_", a preset "P_Smith"
                // becomes "Smith", and a preset without the prefix is kept whole.
                string stall = s.Def.Preset ?? "";
                c.Merchants.Add(new MerchantDef
                {
                    Id = s.Def.Id, Weight = s.Def.Weight, FromFile = true,
                    Stalls = new List<string> { stall.StartsWith(presetPrefix, System.StringComparison.Ordinal) ? stall.Substring(presetPrefix.Length) : stall },
                });
            }
            return classes;
        }
    }
}
