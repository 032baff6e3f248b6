/*
 * SellerInfo is written as a '|'-joined text led by the format tag and is read back only when
 * every field checks out. HistoryRecord pairs a mod with a text and prints as "mod: text".
 */
using System;
using System.Globalization;
using System.Linq;

namespace LorbeRio.Shops.Model
{
    // A seller's network id, full id and name packed into one string and read back.
    internal sealed class SellerInfo
    {
        public const string Format = "1";

        public ulong NetworkId { get; }
        public string FullId { get; }
        public string Name { get; }

        public SellerInfo(ulong networkId, string fullId, string name)
        {
            NetworkId = networkId;
            FullId = fullId ?? "";
            Name = name ?? "";
        }

        /// <summary>
        /// A '|' in FullId becomes '_' so it cannot shift the fields. The name goes last and may
        /// keep a '|', because decoding splits into at most four parts.
        /// </summary>
        public string Encode() => string.Join("|", Format,
            NetworkId.ToString(CultureInfo.InvariantCulture), FullId.Replace('|', '_'), Name);

        public static bool TryDecode(string text, out SellerInfo info)
        {
            info = null;
            var a = (text ?? "").Split(new[] { '|' }, 4);
            // Rejects any other format tag, an empty full id, an empty name or a name longer than
            // MerchantDraw.MaxName.
            if (a.Length != 4 || a[0] != Format || a[2].Length == 0 || a[3].Length == 0 || a[3].Length > MerchantDraw.MaxName) return false;
            // NumberStyles.None accepts digits only, with no sign or spaces, so "1|42|mod:x|Bob"
            // decodes and "1|+42|mod:x|Bob" does not.
            if (!ulong.TryParse(a[1], NumberStyles.None, CultureInfo.InvariantCulture, out ulong id)) return false;
            info = new SellerInfo(id, a[2], a[3]);
            return true;
        }
    }

    // One line of history: the mod and what it did.
    internal sealed class HistoryRecord
    {
        public string Mod { get; }
        public string Text { get; }

        public HistoryRecord(string mod, string text) { Mod = mod; Text = text; }

        public override string ToString() => Mod + ": " + Text;
    }
}
