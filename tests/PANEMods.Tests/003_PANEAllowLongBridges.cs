/*
 * Each test starts the long-bridges plugin and checks its effects. With default configs a range of
 * 10 reads as 50, the bridge check logs that length, and every loaded map marks Bridge2 as
 * WorkAgain. Switching AllowLongBridges off leaves the range at 10 and nothing "applied" in the
 * log, while broken JSON is logged and the patches still go in.
 */
using Xunit;

namespace PANEMods.Tests
{
    public class PANEAllowLongBridgesTests : PluginTest
    {
        /// <summary>
        /// Creates settings with _maximumRange set to the given value, so a test can see whether
        /// the plugin changes what MaximumRange reports.
        /// </summary>
        private static AboveWaterConstraintSettings Bridge(int range)
        {
            AboveWaterConstraintSettings settings = new AboveWaterConstraintSettings();
            Set(settings, "_maximumRange", range);
            return settings;
        }

        [Fact]
        public void BridgesMayBeFiftyTilesLong()
        {
            Start<PANEAllowLongBridges.PANEAllowLongBridges>();
            AboveWaterConstraintSettings settings = Bridge(10);

            Assert.Equal(50, settings.MaximumRange);
            settings.CheckBridgeValidDirection();
            Assert.Contains("Bridge max length: 50", Log);
        }

        [Fact]
        public void EveryLoadedMapHasTheLongBridge()
        {
            Start<PANEAllowLongBridges.PANEAllowLongBridges>();
            Assert.Equal(MapBuildingState.WorkAgain, LevelMap.LoadMap("map", false).BuildingStates[BuildingType.Bridge2]);
        }

        [Fact]
        public void SwitchOffLeavesTheGameUnpatched()
        {
            WriteModConfigs("{\"AllowLongBridges\": false}");
            Start<PANEAllowLongBridges.PANEAllowLongBridges>();

            Assert.Equal(10, Bridge(10).MaximumRange);
            Assert.DoesNotContain("applied", Log);
        }

        [Fact]
        public void InvalidModConfigsLogsAndKeepsThePatches()
        {
            // The JSON stops right after the key, so parsing fails.
            WriteModConfigs("{\"AllowLongBridges\": ");
            Start<PANEAllowLongBridges.PANEAllowLongBridges>();

            Assert.Contains("Invalid ModConfigs.json file. Ensure that file format is a valid JSON.", Log);
            Assert.Equal(50, Bridge(10).MaximumRange);
        }
    }
}
