namespace PANEFarmIndustryFix
{
	/// <summary>
	/// The mod's sprite resources, as base64 PNG data. The irrigated-field art is missing, so
	/// waterFarm holds a blank 1×1 placeholder.
	/// </summary>
	internal static class Sprites
	{
		internal static readonly string waterFarm = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=";
	}
}
