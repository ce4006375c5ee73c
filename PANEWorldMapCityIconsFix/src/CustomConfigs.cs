/*
 * Holds settings as public fields; booleans without initializers default to false, so name
 * uncapitalizing, region names, player-city zoom and logging start off.
 */
namespace PANEWorldMapCityIconsFix
{
	public class CustomConfigs
	{
		public bool WorldMapReduceCityIconScale = true;

		public bool WorldMapUncapitalizeCityName;

		public bool WorldMapShowRegionNames;

		public bool WorldMapCenterCityTradeFlag = true;

		public bool WorldMapShowMonumentIcons = true;

		public bool WorldMapMonumentsFromResources = true;

		public bool WorldMapAllowEdgeScrolling = true;

		public bool WorldMapZoomAndCenterOnPlayerCity;

		/// <summary>
		/// Each settings object creates its own colour instance.
		/// </summary>
		public ColorConfig WorldMapWaterTradeRouteColor = new ColorConfig();

		public bool EnableLogging;
	}
}
