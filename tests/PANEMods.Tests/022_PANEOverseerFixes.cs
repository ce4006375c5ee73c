using System.Collections.Generic;
using System.Linq;
using Achievements;
using I2.Loc;
using TMPro;
using UnityEngine;
using Xunit;
using Plugin = PANEOverseerFixes.PANEOverseerFixes;

namespace PANEMods.Tests
{
    public class PANEOverseerFixesTests : PluginTest
    {
        private readonly MapGameplay map = new GameObject("Map").AddComponent<MapGameplay>();
        private readonly TimeManager time = new GameObject("Time").AddComponent<TimeManager>();
        private readonly PopulationManager population = new GameObject("Population").AddComponent<PopulationManager>();
        private readonly LevelMap level = new LevelMap();

        public PANEOverseerFixesTests()
        {
            GlobalAccessor.Level = map.Level = level;
            MapGameplay.Instance = map;
            Set(map, "_timeManager", time);
            TimeManager.Instance = time;
            PopulationManager.Instance = population;
            EventManager.Instance = new GameObject("Events").AddComponent<EventManager>();
            LevelManager.Instance = new GameObject("Level").AddComponent<LevelManager>();
            UIManager.Instance = new GameObject("UI").AddComponent<UIManager>();
            WorkforceManager.Instance = new GameObject("Workforce").AddComponent<WorkforceManager>();
            EntertainmentManager.Instance = new EntertainmentManager();
        }

        private void StartPlugin(string configs = "{}")
        {
            WriteModConfigs(configs);
            Start<Plugin>();
        }

        private T Add<T>(BuildingType type, bool workReady = true) where T : InteractiveBuilding
        {
            T building = new GameObject(type.ToString()).AddComponent<T>();
            building.Type = type;
            building.IsWorkReady = workReady;
            level.StoredBuildings.Add(building);
            return building;
        }

        private StageBuilding Booth(bool jugglerOnStage)
        {
            StageBuilding booth = Add<StageBuilding>(BuildingType.EntertainmentEstrade);
            booth.Performers[WalkerType.Juggler] = new Performer { OnStage = jugglerOnStage };
            return booth;
        }

        // The mod's own unpacking of LastTributeYear.
        private PANEOverseerFixes.TreasuryAdditionalData Packed => new PANEOverseerFixes.TreasuryAdditionalData((uint)level.LastTributeYear);

        [Fact]
        public void EntertainmentCoverageAndCultureComeFromActiveVenues()
        {
            StartPlugin();
            EntertainmentManager entertainment = EntertainmentManager.Instance;
            population.TotalPopulation = 2000;
            Booth(true);
            Booth(true);
            time.TotalDays = 5;
            Assert.Equal(2, entertainment.GetCityEntertainmentBonus());
            Booth(true);
            Assert.Equal(2, entertainment.GetCityEntertainmentBonus());
            time.TotalDays = 6;
            Assert.Equal(3, entertainment.GetCityEntertainmentBonus());
            Assert.Equal(1800f, entertainment.GetJugglerTotalCoverage());

            Dictionary<EntertainmentManager.CoverageKey, int> ratings = Get<Dictionary<EntertainmentManager.CoverageKey, int>>(entertainment, "_ratingByCoverage");
            ratings[new EntertainmentManager.CoverageKey(1000, 0, 0, 0, 0)] = 60;
            ratings[new EntertainmentManager.CoverageKey(500, 0, 0, 0, 0)] = 30;
            ratings[new EntertainmentManager.CoverageKey(5000, 0, 0, 0, 0)] = 90;
            Assert.Equal(60, entertainment.GetCultureRating());
        }

        [Fact]
        public void IdleVenuesCountOnlyWhenWorkingBuildingsAreNotEnforced()
        {
            StartPlugin("{\"EnforceWorkingBuildingsForCoverage\": true}");
            population.TotalPopulation = 2000;
            Booth(false);
            time.TotalDays = 1;
            Assert.Equal(5, EntertainmentManager.Instance.GetCultureRating());
            Assert.Equal(0f, EntertainmentManager.Instance.GetJugglerTotalCoverage());

            population.TotalPopulation = 0;
            Booth(true);
            Assert.Equal(4, EntertainmentManager.Instance.GetCityEntertainmentBonus());
        }

        [Fact]
        public void SchoolsServeChildrenAndLibrariesEveryone()
        {
            StartPlugin();
            population.TotalPopulation = 3000;
            population.ChildrenCount = 1500;
            Add<InteractiveBuilding>(BuildingType.EducationScribalSchool);
            Add<InteractiveBuilding>(BuildingType.EducationScribalSchool);
            Add<InteractiveBuilding>(BuildingType.EducationLibrary);
            EducationManager education = new GameObject("Education").AddComponent<EducationManager>();
            EducationData stats = education.GetStats();
            Assert.Equal((1000, 1200), (stats.ScribalCanEducate, stats.LibraryCanEducate));
            Assert.Equal((1000f / 1500, 1200f / 3000), (stats.ScribalCoverage, stats.LibraryCoverage));

            Set(education, "_commentPerfectAccess", (LocalizedString)"Overseers/#Education_Perfect");
            Assert.Equal(new[] { "Overseers/#Education_Perfect" }, education.GetCommentFromStats(new EducationData { ScribalCoverage = 1, LibraryCoverage = 1.2f }));

            House house = Add<House>(BuildingType.CommonHouse);
            house.InhabitantsByAge = Enumerable.Range(0, 40).ToList();
            population.PopulationUpdate();
            Assert.Equal(Enumerable.Range(0, 15).Sum(), population.ChildrenCount);

            population.TotalPopulation = 0;
            Assert.Equal(1f, education.GetStats().ScribalCoverage);
        }

        [Fact]
        public void HealthRatingNeedsEveryFacilityAndCommentsNameTheMissingOne()
        {
            StartPlugin();
            PublicHealthManager health = new GameObject("Health").AddComponent<PublicHealthManager>();
            health.CultureRating = 42;
            (health.PhysicianCoverage, health.DentistCoverage, health.MortuaryCoverage) = (1f, 1f, 1f);
            Assert.Equal(100, health.GetCultureRating());
            (health.PhysicianCoverage, health.DentistCoverage, health.MortuaryCoverage) = (0.95f, 0.85f, 0.5f);
            Assert.Equal(70, health.GetCultureRating());
            (health.PhysicianCoverage, health.DentistCoverage, health.MortuaryCoverage) = (0.85f, 0.95f, 0.5f);
            Assert.Equal(42, health.GetCultureRating());

            Set(health, "_mapGameplay", map);
            foreach (string comment in new[] { "PhysiciansNeeded", "ApothecariesNeeded", "NoFacilitiesNeeded", "NoProblem" })
                Set(health, "_comment" + comment, (LocalizedString)("Overseers/#Health_" + comment));
            Assert.Equal("Overseers/#Health_NoFacilitiesNeeded", health.GetAdditionalCondition());

            level.Cells.Add(new Cell { Terrain = TerrainType.Marsh });
            level.AvailableBuildings.Add(BuildingType.HealthHerbalist);
            Add<House>(BuildingType.CommonHouse).CurrentHouseLevel = HouseLevel.LowerMiddleClass;
            Assert.Equal("Overseers/#Health_PhysiciansNeeded\nOverseers/#Health_ApothecariesNeeded", health.GetAdditionalCondition());
        }

        [Fact]
        public void TemplesCountOnlyActivePriestsAndGodsMoodsDriveTheChief()
        {
            StartPlugin();
            House house = Add<House>(BuildingType.CommonHouse);
            (house.TempleAccesses, house.ActivePriestVisits) = (3, 2);
            Assert.Equal((true, true, false), (house.HasTempleAcesses, house.Has2TempleAccesses, house.Has3TempleAccesses));

            ReligionManager religion = new ReligionManager();
            Dictionary<DeityName, float> moods = Get<Dictionary<DeityName, float>>(religion, "_deityMood");
            Assert.False(religion.IsAnyGodAngry());
            moods[DeityName.Seth] = 0.4f;
            moods[DeityName.Ra] = 0.8f;
            Assert.Equal("Overseers/#Chief_Religion_Furious_1_1", religion.GetChiefComment());
            moods[DeityName.Seth] = 0.2f;
            Assert.True(religion.IsAnyGodAngry());
            Assert.Equal("Overseers/#Chief_Religion_Furious_1_2", religion.GetChiefComment());
            moods[DeityName.Seth] = 0.7f;
            Assert.Equal("Overseers/#Chief_Religion_Happy_2", religion.GetChiefComment());

            Dictionary<DeityName, int> months = Get<Dictionary<DeityName, int>>(religion, "_deityMonthsSinceLastFestival");
            months[DeityName.Ra] = -1;
            Assert.Equal(-1, religion.GetMonthSinceLastFestival());
            months[DeityName.Seth] = 5;
            months[DeityName.Ptah] = 3;
            Assert.Equal(3, religion.GetMonthSinceLastFestival());

            Festival festival = new Festival { MonthsAgo = 0 };
            religion.StartFestival(festival);
            Assert.Same(festival, religion.LastFestival);
            religion.DailyUpdate();
            festival.MonthsAgo = 1;
            religion.DailyUpdate();
            Assert.Equal(1, festival.DaysAgo);
        }

        private void YearOfAccounts(int gains, int losses)
        {
            level.GainOnLast12Months = Enumerable.Repeat(gains / 12, 12).ToList();
            level.LossOnLast12Months = Enumerable.Repeat(losses / 12, 12).ToList();
        }

        [Fact]
        public void ProsperityIsRatedEachQuarterAfterAYearWithItsAdvice()
        {
            StartPlugin();
            level.ProsperityCap = 100;
            map.MonthlyProsperityRating = 50;
            WorkforceManager.Instance.UnemploymentRatio = 0.05f;
            YearOfAccounts(1200, 1000);
            time.CurrentMonth = 2;
            Call(map, "ComputeMonthlyProsperityRating");
            Assert.Equal(52, map.MonthlyProsperityRating);
            Assert.Equal(6u, Packed.LastProsperityRatingAdvice);

            YearOfAccounts(600, 1200);
            WorkforceManager.Instance.UnemploymentRatio = 0.2f;
            Call(map, "ComputeMonthlyProsperityRating");
            Assert.Equal(52 - 2 - 3, map.MonthlyProsperityRating);
            Assert.Equal(1u, Packed.LastProsperityRatingAdvice);

            time.CurrentMonth = 3;
            Call(map, "ComputeMonthlyProsperityRating");
            Assert.Contains("Not evaluating prosperity at month which is not start of a quarter.", Log);
            time.CurrentMonth = 5;
            level.GainOnLast12Months.RemoveAt(0);
            Call(map, "ComputeMonthlyProsperityRating");
            Assert.Contains("Not evaluating prosperity until at least 1 year has passed.", Log);
            Assert.Equal(47, map.MonthlyProsperityRating);
        }

        [Fact]
        public void KingdomsPayTributeAtTheYearsEndAndDebtIsCounted()
        {
            StartPlugin();
            population.TotalPopulation = 2500;
            map.Treasury = 10000;
            (level.ThisYearTreasuryData.TotalIncome, level.ThisYearTreasuryData.TotalOutcome) = (2000, 1000);
            YearOfAccounts(1200, 1200);
            time.CurrentMonth = 11;
            Call(map, "TreasuryMonthlyUpdate");
            Assert.Equal((300u, 9700, 400), (Packed.LastYearTribute, map.Treasury, level.LossOnLast12Months.Last()));

            (level.ThisYearTreasuryData.TotalIncome, level.ThisYearTreasuryData.TotalOutcome) = (10000, 1000);
            Call(map, "TreasuryMonthlyUpdate");
            Assert.Equal(2250u, Packed.LastYearTribute);

            level.PharaohRank = PharaohRank.Pharaoh;
            Call(map, "TreasuryMonthlyUpdate");
            Assert.Equal(0u, Packed.LastYearTribute);

            level.PharaohRank = PharaohRank.High;
            map.Treasury = -10;
            Call(map, "TreasuryMonthlyUpdate");
            Assert.Equal((true, 1u, 1u), (Packed.TributeNotPaidLastYear, Packed.TributeNotPaidTotalYears, Packed.MonthsInDebt));
            time.CurrentMonth = 4;
            Call(map, "TreasuryMonthlyUpdate");
            Assert.Equal(2u, Packed.MonthsInDebt);

            map.KingdomRating = 50;
            Call(map, "TreasuryYearlyUpdate");
            Assert.Equal(50 - 1 - 3, map.KingdomRating);
            Assert.Equal(1u, Packed.LastKingdomRatingFallCause);
            Assert.Equal(2, map.Projections);
        }

        [Fact]
        public void TributeSystemOffChargesNothing()
        {
            StartPlugin("{\"EnableTributeSystem\": false}");
            population.TotalPopulation = 2500;
            map.Treasury = 10000;
            time.CurrentMonth = 11;
            Call(map, "TreasuryMonthlyUpdate");
            Assert.Equal((0u, 10000), (Packed.LastYearTribute, map.Treasury));
        }

        [Fact]
        public void ADebtAnniversaryCostsKingdomRatingAndAttacksFollowTheRating()
        {
            StartPlugin();
            map.KingdomRating = 50;
            level.LastTributeYear = (int)new PANEOverseerFixes.TreasuryAdditionalData(0) { MonthsInDebt = 12 }.ToInt();
            time.IncrementMonth();
            Assert.Equal(35, map.KingdomRating);
            Assert.Equal("Events/#Notif_DebtAnniversary_Title", UIManager.Instance.Notifications.Single().Title);

            ScriptedEvent attack = new ScriptedEvent { Type = ScriptedEventType.Attack, State = ScriptedEventState.Waiting };
            level.InstantiatedEvents.Add(attack);
            level.MapCityStates[4] = new WorldMapCityState { CityId = 4, Status = CityStatus.Neutral };
            map.KingdomRating = -5;
            Assert.Equal((0, ScriptedEventState.Triggered, -1, 4, EventReason.AttackFromFarNorth), (map.KingdomRating, attack.State, attack.MonthsElapsed, attack.RelatedCityId, attack.Reason));
            map.KingdomRating = 10;
            Assert.Equal(ScriptedEventState.Triggered, attack.State);
            map.KingdomRating = 15;
            Assert.Equal(ScriptedEventState.Resolved, attack.State);
            Assert.Equal("Events/#Notif_AttackCancelled_Title", UIManager.Instance.Notifications.Last().Title);
        }

        [Fact]
        public void TreasuryBooksRoutesUndoCheatsAndDefeats()
        {
            StartPlugin();
            CommerceManager commerce = new CommerceManager();
            map.Treasury = 500;
            Assert.True(commerce.OpenTradeRouteForCity(new WorldMapCityState { OpenTradeRoutePrice = 400 }));
            Assert.False(commerce.OpenTradeRouteForCity(new WorldMapCityState { OpenTradeRoutePrice = 400 }));
            Assert.Equal(400, level.ThisYearTreasuryData.Construction);

            map.Undo.Deben = 100;
            map.ProcessUndoCommand();
            Assert.Equal(300, level.ThisYearTreasuryData.Construction);

            MiscCheats cheats = new GameObject("Cheats").AddComponent<MiscCheats>();
            Set(cheats, "_amountOfMoneyWon", 50);
            cheats.ChangeTreasury();
            Assert.Equal(50, level.ThisYearTreasuryData.Gifts);

            Assert.Equal(0, new BattleManager { DebensLost = -5 }.ComputeDebensLostAfterDefeat());

            CoreSceneManager.Instance = new GameObject("Core").AddComponent<CoreSceneManager>();
            level.ThisYearTreasuryData.Exports = 10000;
            Call(map, "TreasuryYearlyUpdate");
            Assert.Equal(1, Get<AchievementsService>(CoreSceneManager.Instance, "AchievementService").Values[EAchievement.city_stone_officials_demanding_porters]);
        }

        [Fact]
        public void FinanceTextsShowTheYearsNetAndTheTribute()
        {
            StartPlugin();
            Translate("Overseers/#Chief_Finances_MadeMoney", "Made {0}");
            ChiefOverseer chief = new GameObject("Chief").AddComponent<ChiefOverseer>();
            Set(chief, "_financeText", new GameObject("Finance").AddComponent<TextMeshProUGUI>());
            Set(chief, "_financeTooltip", new GameObject("Tooltip").AddComponent<TooltipUser>());
            level.ThisYearTreasuryData.TotalIncome = 700;
            Call(chief, "UpdateFinanceText");
            Assert.Equal("Made " + TextInfosHelper.FormatWhiteNumbers(700), Get<TextMeshProUGUI>(chief, "_financeText").text);

            TreasuryOverseer treasury = new GameObject("Treasury").AddComponent<TreasuryOverseer>();
            foreach (string row in new[] { "_theftRow", "_tributeRow", "_netRow", "_totalOutcomesRow" }) Set(treasury, row, new GameObject(row).AddComponent<TreasuryStatsRow>());
            level.LastTributeYear = 300;
            level.LastYearTreasuryData = new TreasuryData { TotalIncome = 1000, TotalOutcome = 400 };
            Call(treasury, "Refresh");
            Assert.Equal(2, map.Projections);
            Assert.Equal((300, 0), Get<TreasuryStatsRow>(treasury, "_tributeRow").Data);
            Assert.Equal((300, 700), Get<TreasuryStatsRow>(treasury, "_netRow").Data);
        }

        [Fact]
        public void GiftsToTheKingdomCostSavingsAndCountForTwelveMonths()
        {
            StartPlugin();
            map.Settings.GiftAmountByRank.Add(new GiftAmountByRank { Rank = GiftRank.Modest, Amount = 100, BonusPerGiftInYear = new[] { 3, 2 } });
            map.Settings.GiftAmountByRank.Add(new GiftAmountByRank { Rank = GiftRank.Lavish, Amount = 5000, BonusPerGiftInYear = new[] { 9 } });
            level.PersonalSavings = 1000;
            map.KingdomRating = 50;
            (time.CurrentYear, time.CurrentMonth) = (-1500, 4);
            map.MakeGiftToEgypt(GiftRank.Modest);
            map.MakeGiftToEgypt(GiftRank.Modest);
            map.MakeGiftToEgypt(GiftRank.Modest);
            Assert.Equal((700, 55, 3, -1500, 4), (level.PersonalSavings, map.KingdomRating, level.GiftMadeThisYear, level.LastGiftMadeYear, level.LastGiftMadeMonth));

            map.MakeGiftToEgypt(GiftRank.Lavish);
            map.MakeGiftToEgypt(GiftRank.None);
            Assert.Equal((700, 3), (level.PersonalSavings, level.GiftMadeThisYear));

            (time.CurrentYear, time.CurrentMonth) = (-1499, 2);
            Call(map, "TreasuryMonthlyUpdate");
            Assert.Equal(3, level.GiftMadeThisYear);
            time.CurrentMonth = 3;
            Call(map, "TreasuryMonthlyUpdate");
            Assert.Equal(0, level.GiftMadeThisYear);
        }

        [Fact]
        public void InvalidConfigKeepsTheDefaults()
        {
            WriteModConfigs("{ not json");
            Start<Plugin>();
            Assert.Contains("Invalid ModConfigs.json file. Ensure that file format is a valid JSON.", Log);
            population.TotalPopulation = 2500;
            map.Treasury = 10000;
            time.CurrentMonth = 11;
            Call(map, "TreasuryMonthlyUpdate");
            Assert.Equal(200u, Packed.LastYearTribute);
        }
    }
}
