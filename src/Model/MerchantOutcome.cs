/*
 * Result of Draw: the chosen class and merchant, both null unless a modded merchant won, and each
 * kept class's scaled share; GameShare is what is left of 1, never below 0.
 */
using System.Collections.Generic;
using System.Linq;

namespace LorbeRio.Shops.Model
{
    internal sealed class MerchantOutcome
    {
        public MerchantClass Class { get; internal set; }
        public MerchantDef Merchant { get; internal set; }
        public List<(MerchantClass Class, double Share)> Shares { get; } = new List<(MerchantClass, double)>();
        public double GameShare => System.Math.Max(0, 1 - Shares.Sum(s => s.Share));
    }
}
