/*
 * Checks when the flood plugin shows warnings and forecasts. The constructor gives the flood
 * manager a season from month 2 to month 4, a UI manager that records displayed floods, and a
 * next-flood quality of 0.7. Each test starts the plugin, advances months through the time manager
 * and reads what the UI received.
 */
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEFloodNotificationFixesTests : PluginTest
    {
        private readonly UIManager ui = new GameObject("UI").AddComponent<UIManager>();

        public PANEFloodNotificationFixesTests()
        {
            TimeManager.Instance = new GameObject("Time").AddComponent<TimeManager>();
            FloodManager.Instance = new GameObject("Flood").AddComponent<FloodManager>();
            FloodManager.Instance.FloodStartMonth = 2;
            FloodManager.Instance.FloodEndMonth = 4;
            Set(FloodManager.Instance, "_uiManager", ui);
            Set(FloodManager.Instance, "_nextFloodQuality", 0.7f);
            GlobalAccessor.Level = new LevelMap { FloodBaseQuality = 1f };
        }

        [Fact]
        public void WarningRunsOnlyInTheMonthAfterTheFlood()
        {
            Start<PANEFloodNotificationFixes.PANEFloodNotificationFixes>();
            TimeManager.Instance.CurrentMonth = 4;
            // Stepping past end month 4 into month 5 shows exactly one warning, and the month
            // after adds none.
            TimeManager.Instance.IncrementMonth();
            Assert.Single(ui.DisplayedFloods);

            TimeManager.Instance.IncrementMonth();
            Assert.Single(ui.DisplayedFloods);
        }

        [Fact]
        public void MapWithoutFloodsGetsNoWarning()
        {
            Start<PANEFloodNotificationFixes.PANEFloodNotificationFixes>();
            // A base flood quality of zero marks a map without floods, so no warning appears.
            GlobalAccessor.Level.FloodBaseQuality = 0f;
            TimeManager.Instance.CurrentMonth = 4;
            TimeManager.Instance.IncrementMonth();
            Assert.Empty(ui.DisplayedFloods);
        }

        [Fact]
        public void ForecastIsOfferedAtTheTurnOfTheYear()
        {
            Start<PANEFloodNotificationFixes.PANEFloodNotificationFixes>();
            TimeManager.Instance.CurrentMonth = 11;
            // The month change at the end of the year shows nothing by itself.
            TimeManager.Instance.IncrementMonth();
            Assert.Empty(ui.DisplayedFloods);

            FloodManager.Instance.FloodPredictionNotification();
            // An explicit call shows the stored quality 0.7 as the first flood year.
            Assert.Equal((0.7f, FloodYear.FIRST), Assert.Single(ui.DisplayedFloods));
        }
    }
}
