namespace LorbeRio.Shops.Model
{
    // One row of the game's own sheet: an item and its count.
    internal readonly struct VanillaEntry
    {
        /// <summary>
        /// Item and Count are fixed by the constructor, and the struct is copied by value.
        /// </summary>
        public VanillaEntry(string item, int count)
        {
            Item = item;
            Count = count;
        }

        public string Item { get; }
        public int Count { get; }
    }
}
