/*
 * Tests for a plugin that changes how the temple complex deity and its oracle upgrade affect
 * floods, house walker counters, downgrade timing and downgrade messages. Each test puts a temple
 * with a chosen deity into map.TempleComplex and then checks the game objects it affects. The
 * constructor registers the map and time singletons and gives the house its settings before the
 * plugin starts, so every test begins from the same wiring. The test class also keeps one House,
 * shared by the counter and downgrade tests.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANETempleComplexFixesTests : PluginTest
    {
        private readonly MapGameplay map = new GameObject("Map").AddComponent<MapGameplay>();
        private readonly House house = new GameObject("House").AddComponent<House>();

        public PANETempleComplexFixesTests()
        {
            MapGameplay.Instance = map;
            TimeManager.Instance = new GameObject("Time").AddComponent<TimeManager>();
            // The house needs a settings object before its daily and downgrade code runs; the last
            // test reads its evolution locales from here.
            Set(house, "_settings", new HouseSettings());
            Start<PANETempleComplexFixes.PANETempleComplexFixes>();
        }

        [Fact]
        public void OsirisAddsItsBonusToTheNextFlood()
        {
            map.TempleComplex = Temple(deity: DeityName.Osiris);
            ReligionManager.Instance.Settings.OsirisTempleBonus = 0.25f;
            FloodManager flood = new GameObject("Flood").AddComponent<FloodManager>();
            UIManager ui = new GameObject("UI").AddComponent<UIManager>();
            Set(flood, "_uiManager", ui);

            // A base quality of 0.5 plus the 0.25 Osiris bonus should show as 0.75 in the
            // prediction the UI receives.
            flood.ComputeNextFloodQuality(0.5f);
            flood.FloodPredictionNotification();
            Assert.Equal(0.75f, ui.DisplayedFloods.Single().quality);
            // 0.9 plus 0.25 gives 1.15, which the test expects to be capped at 1.
            flood.ComputeNextFloodQuality(0.9f);
            Assert.Equal(1f, flood.NextFloodQuality);
        }

        [Fact]
        public void PtahSlowsTheEntertainmentAndBazaarCounters()
        {
            map.TempleComplex = Temple(deity: DeityName.Ptah, oracle: true);
            // On day 4, the test expects the booth counter to stay at -1, the listed walkers to
            // stay at 0, and only the priest counter to advance to 1.
            TimeManager.Instance.CurrentDay = 4;
            house.DailyUpdate();

            Assert.Equal(-1, house.DaySinceWalkerVisited[(int)WalkerType.Booth]);
            Assert.All(new[] { WalkerType.Bazaarman, WalkerType.BeerMerchant, WalkerType.Entertainer, WalkerType.Actor, WalkerType.Charioteer, WalkerType.Clerk },
                w => Assert.Equal(0, house.DaySinceWalkerVisited[(int)w]));
            Assert.Equal(1, house.DaySinceWalkerVisited[(int)WalkerType.Priest]);

            // On day 3, the booth counter moves from -1 to 0, so whether it advances depends on
            // the day.
            TimeManager.Instance.CurrentDay = 3;
            house.DailyUpdate();
            Assert.Equal(0, house.DaySinceWalkerVisited[(int)WalkerType.Booth]);
        }

        [Fact]
        public void PtahWithTheOracleHalvesTheDowngradeDays()
        {
            // The house has three days of downgrade conditions against a threshold of seven; three
            // days are enough only once the oracle upgrade is added.
            Set(house, "_daysWithDowngradeConditions", 3);
            map.TempleComplex = Temple(deity: DeityName.Ptah);
            Assert.False(house.HasValidDowngradeConditions(7));
            map.TempleComplex.OracleUpgrade = true;
            Assert.True(house.HasValidDowngradeConditions(7));
        }

        [Fact]
        public void DowngradeMessagesAreReworded()
        {
            HouseEvolutionLocales locales = Get<HouseSettings>(house, "_settings").HouseEvolutionLocales;
            house.CurrentConditions = locales.Evolve_NoMortuary;
            // Each call rewrites CurrentConditions, so the second call starts from the
            // Devolve_NoMortuary text set by the first and moves on to Devolve_NoPhysician.
            house.HasValidDowngradeConditions(0);
            Assert.Equal(locales.Devolve_NoMortuary, house.CurrentConditions);
            house.HasValidDowngradeConditions(0);
            Assert.Equal(locales.Devolve_NoPhysician, house.CurrentConditions);
        }
    }
}
