using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace LorbeRio.Shops.Model;

    /// <summary>
    /// The JSON format:
    ///
    /// {
    ///   "format": 1,
    ///   "mod": "golf_quest_v3",
    ///   "requires": ["pog"],
    ///   "slots": [ { "id": "cart_stock", "scene": "LILCITY", "pool": [...], ... } ],
    ///   "add":   [ { "slot": "golf_quest_v3:cart_stock", "item": "golf_quest_v3:chip_iron", "weight": 5 } ],
    ///   "patch": [ { "slot": "pog:letter_draw", "item": "pog:cool_mail", "weight": 2 },
    ///              { "slot": "pog:letter_draw", "item": "pog:golfer_interview", "remove": true },
    ///              { "slot": "pog:letter_draw", "item": "pog:x", "replaceWith": "pog:y" } ],
    ///   "sellers": [ ... ],
    ///   "items":   [ ... ]
    /// }
    /// </summary>
    public sealed class ShopFile
    {
        public const int CurrentFormat = 1;

        /// <summary>Format version.</summary>
        public int Format { get; set; }

        /// <summary>The owning mod's install id. Qualifies every unqualified id in the file.</summary>
        public string Mod { get; set; }

        /// <summary>Other mods this file patches into; drives install ORDER and lets PatchOps target their slots.</summary>
        public List<string> Requires { get; set; } = new List<string>();

        /// <summary>
        /// Ids are qualified as "&lt;mod&gt;:&lt;id&gt;". When two files of a mod define the same
        /// id, the first by source path is kept.
        /// </summary>
        public List<SlotDef> Slots { get; set; } = new List<SlotDef>();

        /// <summary>Additions to existing slots, in file order.</summary>
        public List<AddOp> Add { get; set; } = new List<AddOp>();

        /// <summary>
        /// Each patch must have its target mods in Requires, except vanilla and the mod's own. A
        /// refused patch does nothing.
        /// </summary>
        public List<PatchOp> Patch { get; set; } = new List<PatchOp>();

        public List<SellerDef> Sellers { get; set; } = new List<SellerDef>();

        /// <summary>
        /// When an item id repeats across files or mods, the last one applied is used.
        /// </summary>
        public List<ItemDisplayDef> Items { get; set; } = new List<ItemDisplayDef>();

        /// <summary>Where the file was read from. Not serialised: it is for diagnostics only.</summary>
        [JsonIgnore]
        internal string SourcePath { get; set; }
    }

    /// <summary>A mod-owned wall slot. <c>id</c> is file-local; the apply step qualifies it.</summary>
    public sealed class SlotDef
    {
        public string Id { get; set; }
        /// <summary>Scene name, eg "PitOfGoblin_InBetween".</summary>
        public string Scene { get; set; }
        /// <summary>Optional NpcSpawner id (eg "vanilla:InBetween_Trader") at whose empty point the slot claims its first free spot and whose prop it imitates.</summary>
        public string Seller { get; set; }
        /// <summary>Which of the seller's equipped props this shop imitates; blank is the seller's first stand. Props repeat within a preset, so match on position, not name.</summary>
        public string Anchor { get; set; }
        /// <summary>Explicit wall position, overriding the grid. Ignored when <see cref="Seller"/> or <see cref="After"/> is given.</summary>
        public float[] Pos { get; set; }
        /// <summary>Claim the NEXT free point after this mod's most recent slot of the stated family. "left" and "right" mean across the screen from the prop being imitated.</summary>
        public string After { get; set; }

        /// <summary>True = right of the origin, false = left, null = not an across-the-screen claim.</summary>
        internal static bool? SideOf(string after)
        {
            // The match is case-insensitive. Any other value, null included, is not an
            // across-the-screen claim.
            if (string.Equals(after, "right", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(after, "left", StringComparison.OrdinalIgnoreCase)) return false;
            return null;
        }
        /// <summary>Yaw (and optional pitch, roll) override; falls back to the anchor's or wall's rotation.</summary>
        public float[] Rot { get; set; }
        /// <summary>Price tag floor position.</summary>
        public TagDef PriceTag { get; set; }

        /// <summary>The shop's own prop, under Assets/ModAssets. Replaces imitation.</summary>
        public string Template { get; set; }
        /// <summary>The faction id of the shop.</summary>
        public string Faction { get; set; }

        /// <summary>The default stock. Slots are nothing but a stock, so <c>pool</c> is the only way a slot says what it sells.</summary>
        public List<PoolEntry> Pool { get; set; } = new List<PoolEntry>();
    }

    /// <summary>Where an item's stand-in goes, relative to the equipped model's own frame. Forward is its +Z.</summary>
    public sealed class TagDef
    {
        public float[] Pos { get; set; }
        public float[] Rot { get; set; }
    }

    /// <summary>One possible offer in a pool. Weights are relative within the slot.</summary>
    public sealed class PoolEntry
    {
        public string Item { get; set; }
        /// <summary>
        /// System.Text.Json leaves the initialiser in place when the JSON omits weight, so an entry
        /// without one weighs 1.
        /// </summary>
        public double Weight { get; set; } = 1.0;

        /// <summary>A re-rollable stock; never set by hand.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool Endless { get; set; }

        /// <summary>
        /// This is never read from or written to JSON, so a file cannot set it.
        /// </summary>
        [JsonIgnore]
        public List<string> With { get; set; } = new List<string>();
    }

    /// <summary>One addition to an existing slot's draw, appended to the base pool.</summary>
    public sealed class AddOp
    {
        /// <summary>A slot id; unqualified ids are taken from the defining file's mod.</summary>
        public string Slot { get; set; }
        public string Item { get; set; }
        /// <summary>
        /// It defaults to 1, like a pool entry.
        /// </summary>
        public double Weight { get; set; } = 1.0;
    }

    /// <summary>One patch onto an existing slot: reweight, remove or replace an item's entry.</summary>
    public sealed class PatchOp
    {
        public string Slot { get; set; }
        public string Item { get; set; }

        /// <summary>Weight override; null (and Remove false) means replace with ReplaceWith.</summary>
        public double? Weight { get; set; }
        /// <summary>
        /// This is ignored when Weight is set. ReplaceWith is read only when both Weight and Remove
        /// are unset.
        /// </summary>
        public bool Remove { get; set; }
        public string ReplaceWith { get; set; }
    }

    /// <summary>A shop proprietor a mod adds.</summary>
    public sealed class SellerDef
    {
        /// <summary>
        /// The id is qualified as "&lt;mod&gt;:&lt;id&gt;", and its stocks become slots
        /// "&lt;mod&gt;:&lt;id&gt;#1", "#2" and so on.
        /// </summary>
        public string Id { get; set; }

        /// <summary>The dungeon merchant stall the seller trades at, by the stall's name (EntranceCave_Shopkeeper_Smith, ...).</summary>
        public string Preset { get; set; }

        /// <summary>Group weight of having this seller present at all.</summary>
        public double Weight { get; set; } = 1.0;

        /// <summary>One stock per roll; each non-empty stock becomes a slot of its own, numbered from 1.</summary>
        public List<List<PoolEntry>> Slots { get; set; } = new List<List<PoolEntry>>();
    }

    /// <summary>Where a mod's prop for a shared item stands in EVERY seller's shop that sells it.</summary>
    public sealed class ItemDisplayDef
    {
        public string Item { get; set; }
        public TagDef Standing { get; set; }
    }
