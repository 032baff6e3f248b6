namespace LorbeRio.Shops.Model;

/// <summary>A mod's class of merchants, which may replace an area's own merchants for a run.</summary>
public sealed class MerchantClass
{
	public string ModId { get; set; } = "";
	public string? Title { get; set; }
	/// <summary>Probability the class replaces its area's own merchants for a run, 0..1;
	/// 0.25 when absent - a single class therefore occurs about 25% of the time.</summary>
	public double Chance { get; set; } = 0.25;
	public List<MerchantDef>? Merchants { get; set; } = new();

	/// <summary>
	/// A blank title falls back to the mod id; otherwise the title is trimmed.
	/// </summary>
	internal string Name => !string.IsNullOrWhiteSpace(Title) ? Title!.Trim() : ModId;
	/// <summary>
	/// Each merchant is copied; a null list stays null and null entries stay null.
	/// </summary>
	internal MerchantClass Copy() => new()
	{
		ModId = ModId, Title = Title, Chance = Chance,
		Merchants = Merchants?.Select(m => m?.Copy()).ToList()!,
	};
}
