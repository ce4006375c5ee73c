/*
 * Tests the difficulty plugin on a Brutal map in InGame mode. The constructor builds that map and
 * installs it as MapGameplay.Instance and GlobalAccessor.Level. Each test writes its JSON options
 * through StartPlugin, which then starts the plugin. The test then drives game methods and checks
 * prices, rescue gift, starting money, risk caps, house tables, temple upgrade cost, one mission's
 * entertainment threshold, desirability logging and campaign progression. Private fields are
 * reached through the Get and Set helpers, and private methods are run with Invoke.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using I2.Loc.Pharaoh.Scripts.Managers.BattleSystem;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEDifficultyLevelFixesTests : PluginTest
    {
        /// <summary>
        /// xUnit builds a new test class instance per test, so each test gets its own map.
        /// </summary>
        private readonly MapGameplay map = new GameObject("Map").AddComponent<MapGameplay>();

        public PANEDifficultyLevelFixesTests()
        {
            MapGameplay.Instance = map;
            GlobalAccessor.Level = map.Level = new LevelMap { CurrentDifficulty = DifficultyLevel.Brutal };
            GlobalAccessor.CurrentMode = GlobalAccessor.GameMode.InGame;
        }

        /// <summary>
        /// Writes the options first and only then starts the plugin, so the plugin starts with
        /// them.
        /// </summary>
        private void StartPlugin(string configs)
        {
            WriteModConfigs(configs);
            Start<PANEDifficultyLevelFixes.PANEDifficultyLevelFixes>();
        }

        /// <summary>
        /// Puts value on the VeryHard entry and ten times value on Brutal, so the two entries
        /// differ by a factor of ten and a result tells which one fed it. VeryHard(100f) gives 100
        /// and 1000.
        /// </summary>
        private static DifficultyValue VeryHard(float value) => new DifficultyValue { Values = { [DifficultyLevel.VeryHard] = value, [DifficultyLevel.Brutal] = value * 10 } };

        /// <summary>
        /// Runs a public or non-public parameterless instance method by name, for methods the tests
        /// can't call directly.
        /// </summary>
        private static void Invoke(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, null);

        [Fact]
        public void BrutalEmulatesVeryHardPrices()
        {
            StartPlugin("{\"EmulateVeryHardDifficulty\": true}");
            Building house = new GameObject("House").AddComponent<Building>();
            house.PriceByDifficulty = VeryHard(100f);
            Assert.Equal(150f, house.CurrentCost(0f));

            InteractiveBuilding quarry = new GameObject("Quarry").AddComponent<InteractiveBuilding>();
            quarry.Stocks.Add(new Merchandise(Good.Limestone, 0f));
            quarry.CostPerSpawnPerDifficulty = VeryHard(10f);
            Set(quarry, "_mapGameplay", map);
            // The quarry's expected 45 comes with a Ptah temple complex that has an oracle and a
            // Ptah oracle bonus of 1.5.
            map.TempleComplex = Temple(deity: DeityName.Ptah, oracle: true);
            ReligionManager.Instance.Settings.PtahOracleBonus = 1.5f;
            Assert.Equal(45f, quarry.GetMerchandiseCost());

            GuildBuilding guild = new GameObject("Guild").AddComponent<GuildBuilding>();
            guild.CostPerSpawnPerDifficulty = VeryHard(10f);
            Set(guild, "_mapGameplay", map);
            Assert.Equal(100f, guild.GetMerchandiseCost());

            EnemyArmySetting army = new EnemyArmySetting { CombatValueArchersByDifficulty = VeryHard(50f) };
            // Compared to three decimal places because the result is a float.
            Assert.Equal(60f, army.GetCombatValue(CompanyType.Archer), 3);
        }

        [Fact]
        public void RescueGiftShrinksInMissionsOnly()
        {
            StartPlugin("{\"EmulateVeryHardDifficulty\": true}");
            Set(map.Level, "_rescueGift", 100);
            // In InGame mode the _rescueGift of 100 comes back unchanged; only after the switch to
            // Missions mode does it read 75.
            Assert.Equal(100, map.Level.RescueGift);
            GlobalAccessor.CurrentMode = GlobalAccessor.GameMode.Missions;
            Assert.Equal(75, map.Level.RescueGift);
        }

        [Fact]
        public void FreshBrutalMapStartsPoorerButNotALoadedSave()
        {
            StartPlugin("{\"EmulateVeryHardDifficulty\": true, \"ResetPersonalSavings\": true}");
            UIManager ui = new GameObject("UI").AddComponent<UIManager>();
            map.Treasury = 10003;
            map.Level.PersonalSavings = 800;

            // A file with the save extension counts as a loaded save, so treasury, rating and
            // savings stay as set.
            LevelMap.LoadMap("city." + SerializationSettings.SaveExtension, false);
            ui.OnMapReadyCallback();
            Assert.Equal((10003, 0, 800), (map.Treasury, map.Level.KingdomRating, map.Level.PersonalSavings));

            // A .map file is a fresh map: the expected treasury drops from 10003 to 7503, the
            // kingdom rating becomes 40 and savings are reset to 0.
            LevelMap.LoadMap("city.map", false);
            ui.OnMapReadyCallback();
            Assert.Equal((7503, 40, 0), (map.Treasury, map.Level.KingdomRating, map.Level.PersonalSavings));
        }

        [Theory]
        [InlineData(false, DifficultyLevel.Normal, 300f, 100f)]
        [InlineData(false, DifficultyLevel.Brutal, 100f, 100f)]
        [InlineData(true, DifficultyLevel.Brutal, 75f, 75f)]
        public void RiskCapsFollowTheDifficulty(bool emulate, DifficultyLevel difficulty, float fireMax, float diseaseMax)
        {
            // bool.ToString gives True or False, so it is lowered to make a valid JSON literal.
            StartPlugin($"{{\"EmulateVeryHardDifficulty\": {emulate.ToString().ToLower()}}}");
            map.Level.CurrentDifficulty = difficulty;
            // The risk caps land in map.Settings when the options manager's private
            // SaveConfiguration runs.
            Invoke(new GameObject("Options").AddComponent<OptionManager>(), "SaveConfiguration");

            // Fire and collapse share fireMax; disease, malaria and crime share diseaseMax. Normal
            // gives 300 and 100, Brutal gives 100 and 100, and emulated Brutal gives 75 for all
            // five.
            Assert.Equal(new[] { fireMax, fireMax, diseaseMax, diseaseMax, diseaseMax },
                new[] { "_fireRiskMax", "_collapsingRiskMax", "_diseaseRiskMax", "_malariaRiskMax", "_crimeRiskMax" }.Select(f => Get<float>(map.Settings, f)));
        }

        [Fact]
        public void HouseConfigsOnBrutalComeFromTheModsTables()
        {
            StartPlugin("{\"EmulateVeryHardDifficulty\": false}");
            HouseSettings settings = new HouseSettings();
            // Seeds the game table with Elegant and PalatialEstate rows that hold threshold 99 and
            // fire risk 7.
            Get<List<HouseLevelConfig>>(settings, "_levelConfigs").AddRange(new[] { HouseLevel.Elegant, HouseLevel.PalatialEstate }
                .Select(level => new HouseLevelConfig { Level = level, EntertainmentThreshold = 99, FireRisk = 7f }));

            HouseLevelConfig elegant = settings.GetConfig(HouseLevel.Elegant);
            // On Brutal the Elegant row takes prosperity cap 35, threshold 15 and tax multiplier 2
            // from the mod, while the seeded fire risk of 7 is kept.
            Assert.Equal((35, 15, 2, 7f), (elegant.ProsperityCap, elegant.EntertainmentThreshold, elegant.TaxRateMultiplier, elegant.FireRisk));
            // ManorEstateLevel4 was not seeded, yet a Brutal config with cap 1900 is still
            // expected.
            Assert.Equal(1900, settings.GetConfig(HouseLevel.ManorEstateLevel4).ProsperityCap);

            map.Level.CurrentDifficulty = DifficultyLevel.Hard;
            // Below Brutal the seeded game value of 99 comes back.
            Assert.Equal(99, settings.GetConfig(HouseLevel.Elegant).EntertainmentThreshold);
        }

        [Theory]
        [InlineData(false, DifficultyLevel.Normal, 720)]
        [InlineData(false, DifficultyLevel.VeryHard, 900)]
        [InlineData(false, DifficultyLevel.Brutal, 1200)]
        [InlineData(true, DifficultyLevel.Brutal, 1350)]
        public void TempleComplexUpgradeCostPerDifficulty(bool emulate, DifficultyLevel difficulty, int cost)
        {
            // Expected costs are 720 for Normal, 900 for VeryHard, 1200 for Brutal and 1350 for
            // emulated Brutal.
            StartPlugin($"{{\"EmulateVeryHardDifficulty\": {emulate.ToString().ToLower()}}}");
            map.Level.CurrentDifficulty = difficulty;
            Assert.Equal(cost, Temple().UpgradeCost);
        }

        [Fact]
        public void Mission202NeedsEntertainmentOf13ForElegantHouses()
        {
            StartPlugin("{}");
            // Mission 202 is recognised by its city name key, and 13 is the lowest entertainment
            // that still passes for Elegant.
            map.Level.CityName = "Missions/#202_name";
            House house = new GameObject("House").AddComponent<House>();
            Set(house, "_entertainmentAvailable", 13);
            Assert.True(house.HasEnoughEntertainmentForLevel(HouseLevel.Elegant));
            Set(house, "_entertainmentAvailable", 12);
            Assert.False(house.HasEnoughEntertainmentForLevel(HouseLevel.Elegant));
        }

        [Fact]
        public void HouseDesirabilityIsRefreshedOnInitialization()
        {
            StartPlugin("{}");
            House house = new GameObject("House").AddComponent<House>();
            // After Initialize the base desirability is 5, the first entry, and the log lists the
            // whole array.
            Set(house, "_levelDesirability", new[] { 5, 1, 2, 3 });
            house.Initialize();
            Assert.Equal(5, house.BaseDesirability);
            Assert.Contains("After: 5, 1, 2, 3", Log);
        }

        [Fact]
        public void OriginalCampaignProgressionRebuildsTheAccomplishedMissions()
        {
            StartPlugin("{\"OriginalCampaignProgression\": true}");
            // Points family saves at the test's game folder so the progression can save there.
            SerializationSettings.CurrentFamilySavePath = GameFolder;
            map.Level.IsCampaignMap = true;
            map.Level.MapName = "OldKingdom03a-Meidum";
            map.Level.CampaignPeriod = Period.OldKingdom;
            map.Level.PersonalSavings = 500;
            // Starts with two accomplished missions out of order. After ComputeNextMap the list
            // must have 12 entries, starting with Predynastic01-Nubt and ending with
            // OldKingdom03b-SerabitKhadim.
            map.CurrentFamily.CampaignAccomplishedMissionList.AddRange(new[] { "OldKingdom03b-SerabitKhadim", "Predynastic01-Nubt" });

            map.ComputeNextMap();

            Assert.Equal(12, map.CurrentFamily.CampaignAccomplishedMissionList.Count);
            Assert.Equal("Predynastic01-Nubt", map.CurrentFamily.CampaignAccomplishedMissionList[0]);
            Assert.Equal("OldKingdom03b-SerabitKhadim", map.CurrentFamily.CampaignAccomplishedMissionList.Last());
            Assert.Contains("Predynastic01-Nubt", map.CurrentFamily.CustomAccomplishedMissionList);
            // The highest period and the savings of 500 are kept, and the family object saved is
            // the same instance as the current family.
            Assert.Equal(Period.OldKingdom, map.CurrentFamily.HighestReachedPeriod);
            Assert.Equal(500, map.Level.PersonalSavings);
            Assert.Same(map.CurrentFamily, FileManager.SavedFamily);
        }

        [Fact]
        public void PeriodStartingMissionsBeginWithoutSavings()
        {
            StartPlugin("{\"OriginalCampaignProgression\": true}");
            // Both the path to load and the map name point to a mission that opens a period; Start
            // is run through reflection and the savings of 500 must become 0.
            GlobalAccessor.LevelPathToLoad = "Archaic01-Nekhen.map";
            map.Level.MapName = "Archaic01-Nekhen";
            map.Level.PersonalSavings = 500;
            Invoke(map, "Start");
            Assert.Equal(0, map.Level.PersonalSavings);
        }
    }
}
