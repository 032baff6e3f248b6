using System;
using System.Globalization;
using System.Linq;

namespace LorbeRio.Shops.Model
{
    // A slot's network id, id and price tag pose packed into one string and read back.
    internal sealed class SlotInfo
    {
        /// <summary>
        /// TryDecode and TryReadAsk reject any other first field, so a change to the layout must
        /// change this value.
        /// </summary>
        public const string Format = "1";

        public ulong NetworkId { get; }
        public string SlotId { get; }
        /// <summary>Null, or the tag's local x, y, z.</summary>
        public float[] TagPos { get; }
        /// <summary>Null, or the tag's local Euler angles x, y, z.</summary>
        public float[] TagRot { get; }
        public bool TagHidden { get; }

        public SlotInfo(ulong networkId, string slotId, float[] tagPos, float[] tagRot, bool tagHidden)
        {
            NetworkId = networkId;
            SlotId = slotId ?? "";
            TagPos = tagPos;
            TagRot = tagRot;
            TagHidden = tagHidden;
        }

        /// <summary>
        /// SlotId goes last and may keep '|', since a game slot's id is a path of object names. A
        /// null pose is an empty field. For example, 7, "m:s", (1, 2, 3), null, false gives
        /// "1|7|1,2,3||0|m:s".
        /// </summary>
        public string Encode() => string.Join("|", Format,
            NetworkId.ToString(CultureInfo.InvariantCulture), Vector(TagPos), Vector(TagRot), TagHidden ? "1" : "0", SlotId);

        public static bool TryDecode(string text, out SlotInfo info)
        {
            info = null;
            var a = (text ?? "").Split(new[] { '|' }, 6);
            if (a.Length != 6 || a[0] != Format || a[5].Length == 0 || (a[4] != "0" && a[4] != "1")) return false;
            // NumberStyles.None allows no sign, spaces or separators.
            if (!ulong.TryParse(a[1], NumberStyles.None, CultureInfo.InvariantCulture, out ulong id)) return false;
            if (!TryVector(a[2], out float[] pos) || !TryVector(a[3], out float[] rot)) return false;
            info = new SlotInfo(id, a[5], pos, rot, a[4] == "1");
            return true;
        }

        /// <summary>The question a client sends about a network id, eg "1|7".</summary>
        public static string Ask(ulong networkId) => Format + "|" + networkId.ToString(CultureInfo.InvariantCulture);

        public static bool TryReadAsk(string payload, out ulong networkId)
        {
            networkId = 0;
            var a = (payload ?? "").Split('|');
            return a.Length == 2 && a[0] == Format
                && ulong.TryParse(a[1], NumberStyles.None, CultureInfo.InvariantCulture, out networkId);
        }

        // "R" gives the shortest text that reads back to the same float.
        private static string Vector(float[] v) =>
            v == null ? "" : string.Join(",", v.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));

        /// <summary>
        /// An empty field is null; anything else must be three finite numbers. The styles allow
        /// no spaces or group separators, and NaN and infinity are refused as the client would
        /// pose the tag with them.
        /// </summary>
        private static bool TryVector(string field, out float[] v)
        {
            v = null;
            if (field.Length == 0) return true;
            var parts = field.Split(',');
            if (parts.Length != 3) return false;
            var r = new float[3];
            for (int i = 0; i < 3; i++)
                if (!float.TryParse(parts[i], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                        CultureInfo.InvariantCulture, out r[i]) || !float.IsFinite(r[i]))
                    return false;
            v = r;
            return true;
        }
    }
}
