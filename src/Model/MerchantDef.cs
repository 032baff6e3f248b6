/*
 * Holds one merchant's settings: draw weight, allowed stalls, name, hand items, goods pool and an
 * optional Look delegate. Copy gives new stall and goods lists and new goods entries with their
 * own With lists, so rewriting ids in a copy, as Validate does, leaves the original alone. The
 * Look delegate is shared.
 */
using System.Collections.Generic;
using System.Linq;

namespace LorbeRio.Shops.Model
{
    public sealed class MerchantDef
    {
        public string Id { get; set; }
        public double Weight { get; set; } = 1;
        public List<string> Stalls { get; set; } = new List<string>();
        public string Name { get; set; }
        public string LeftHand { get; set; }
        public string RightHand { get; set; }
        public List<PoolEntry> Goods { get; set; } = new List<PoolEntry>();
        public System.Func<string> Look { get; set; }

        /// <summary>
        /// Set to true by MerchantDraw.FromFiles for merchants built from catalog sellers.
        /// </summary>
        internal bool FromFile { get; set; }

        internal MerchantDef Copy()
        {
            return new MerchantDef
            {
                Id = Id, Weight = Weight, Look = Look, FromFile = FromFile,
                Stalls = Stalls?.ToList(), Name = Name, LeftHand = LeftHand, RightHand = RightHand,
                Goods = Goods?.Select(g => g == null ? null : new PoolEntry
                {
                    Item = g.Item, Weight = g.Weight, Endless = g.Endless,
                    With = g.With?.ToList() ?? new List<string>()
                }).ToList(),
            };
        }
    }
}
