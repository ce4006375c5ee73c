/*
 * Tests the plugin that rewrites the top bar's population, money and date labels. The constructor
 * builds a top bar flagged as initialised, with its three labels, a workforce with a ratio of
 * 0.034 and UnenmploymentOrNeededWorkforce of 12, and a level holding two houses with 3 and 4 free
 * places. Each test starts the plugin, calls a display method and reads the label back.
 */
using TMPro;
using UnityEngine;
using Xunit;
using Plugin = PANEAlwaysShowPopulationUnemployment.PANEAlwaysShowPopulationUnemployment;

namespace PANEMods.Tests
{
    public class PANEAlwaysShowPopulationUnemploymentTests : PluginTest
    {
        private readonly TopBar topBar = new GameObject("TopBar").AddComponent<TopBar>();
        /// <summary>
        /// The object at this scene path is the block the plugin moves; the population test reads
        /// its x position.
        /// </summary>
        private readonly GameObject populationBlock = ScenePath("Canvas/UI/Bars/TopBar/CenterPanel/PopulationBlock");

        public PANEAlwaysShowPopulationUnemploymentTests()
        {
            Set(topBar, "_inited", true);
            foreach (string label in new[] { "_populationLabel", "_moneyLabel", "_dateLabel" })
                Set(topBar, label, new GameObject(label).AddComponent<TextMeshProUGUI>());
            WorkforceManager workforce = new GameObject("Workforce").AddComponent<WorkforceManager>();
            workforce.UnemploymentRatio = 0.034f;
            workforce.UnenmploymentOrNeededWorkforce = 12;
            Set(topBar, "_workforceManager", workforce);
            MapGameplay.Instance = new GameObject("Map").AddComponent<MapGameplay>();
            MapGameplay.Instance.Level = new LevelMap();
            // Free places 3 and 4 add up to the 7 shown in brackets after the population.
            foreach (int space in new[] { 3, 4 })
            {
                House house = new GameObject("House").AddComponent<House>();
                house.SpaceLeft = space;
                MapGameplay.Instance.Level.StoredBuildings.Add(house);
            }
        }

        private string Label(string name) => Get<TextMeshProUGUI>(topBar, name).text;

        [Fact]
        public void PopulationShowsFreeHousingSpace()
        {
            Start<Plugin>();
            topBar.DisplayPopulation(1234);

            Assert.Equal("<color=white>1234 (7)</color>", Label("_populationLabel"));
            Assert.Equal(20f, Get<TextMeshProUGUI>(topBar, "_populationLabel").fontSizeMax);
            Assert.Equal(-240f, populationBlock.transform.localPosition.x);
        }

        [Fact]
        public void MoneyTurnsYellowThenRedBelowZero()
        {
            Start<Plugin>();
            topBar.DisplayMoney(0f);
            Assert.Equal("<color=white>0</color>", Label("_moneyLabel"));
            // 0 stays white and -5000 is still yellow; only -5001 turns red, so red starts below
            // -5000.
            topBar.DisplayMoney(-5000f);
            Assert.Equal("<color=yellow>-5000</color>", Label("_moneyLabel"));
            topBar.DisplayMoney(-5001f);
            Assert.Equal("<color=red>-5001</color>", Label("_moneyLabel"));
        }

        [Fact]
        public void DateIsPrefixedWithUnemployment()
        {
            Start<Plugin>();
            topBar.DisplayDate("March");
            // The 0.034 ratio shows as 3%, followed by the 12 in brackets.
            Assert.Equal("<color=white>3%(12)</color> March", Label("_dateLabel"));
        }

        [Fact]
        public void TopBarNotInitedKeepsTheGamesText()
        {
            Start<Plugin>();
            // Cleared after the plugin starts, so the display call meets an uninitialised top bar
            // and the "old" text set below must survive.
            Set(topBar, "_inited", false);
            Get<TextMeshProUGUI>(topBar, "_dateLabel").text = "old";
            topBar.DisplayDate("March");
            Assert.Equal("old", Label("_dateLabel"));
        }

        [Fact]
        public void SwitchOffLeavesTheTopBarAsTheGameDrawsIt()
        {
            // With the switch off the label gets the bare number, with no colour tag and no
            // free-place count.
            WriteModConfigs("{\"AlwaysShowPopulationUnemployment\": false}");
            Start<Plugin>();
            topBar.DisplayPopulation(1234);
            Assert.Equal("1234", Label("_populationLabel"));
        }
    }
}
