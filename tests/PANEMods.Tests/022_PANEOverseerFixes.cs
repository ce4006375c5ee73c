/*
 * Runs the overseer-fixes plugin through one scenario per test: entertainment, education, health
 * and religion coverage, prosperity and kingdom ratings, tribute and debt, treasury bookkeeping,
 * gifts, trade needs and the overseer panels' texts. The constructor builds fresh map, time and
 * population components and stores them, with the other managers, in the game's static Instance
 * fields. Each test first writes ModConfigs and starts the plugin, and only then drives that
 * shared state. Tribute and debt counters are read back through Packed, which decodes the several
 * values the plugin keeps in the single LastTributeYear integer. Private members are reached with
 * the reflection helpers Get, Set and Call.
 */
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
        /// <summary>
        /// xUnit builds a new class instance for every test, so these components and the LevelMap
        /// are fresh each time. The static Instance fields outlive the instance, so the constructor
        /// must overwrite them.
        /// </summary>
        private readonly MapGameplay map = new GameObject("Map").AddComponent<MapGameplay>();
        private readonly TimeManager time = new GameObject("Time").AddComponent<TimeManager>();
        private readonly PopulationManager population = new GameObject("Population").AddComponent<PopulationManager>();
        private readonly LevelMap level = new LevelMap();

        /// <summary>
        /// One LevelMap is shared by GlobalAccessor.Level and the map. Each manager is registered
        /// as its static singleton, so code that looks it up through Instance finds these objects.
        /// </summary>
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

        /// <summary>
        /// Configs are written before Start so the plugin reads them on startup. The default is an
        /// empty JSON object.
        /// </summary>
        private void StartPlugin(string configs = "{}")
        {
            WriteModConfigs(configs);
            Start<Plugin>();
        }

        /// <summary>
        /// Every building is added to level.StoredBuildings, so the scenarios that count buildings
        /// see it. workReady feeds IsWorkReady, which the venue tests toggle.
        /// </summary>
        private T Add<T>(BuildingType type, bool workReady = true) where T : InteractiveBuilding
        {
            T building = new GameObject(type.ToString()).AddComponent<T>();
            building.Type = type;
            building.IsWorkReady = workReady;
            level.StoredBuildings.Add(building);
            return building;
        }

        /// <summary>
        /// Whether a booth counts as active comes from its juggler's OnStage flag.
        /// </summary>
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
            // Two active booths give a bonus of 2 on day 5.
            Assert.Equal(2, entertainment.GetCityEntertainmentBonus());
            Booth(true);
            // A third booth added on the same day leaves the bonus at 2. It becomes 3 only once
            // TotalDays moves to 6, so the value is expected to be refreshed per day rather than
            // per call.
            Assert.Equal(2, entertainment.GetCityEntertainmentBonus());
            time.TotalDays = 6;
            Assert.Equal(3, entertainment.GetCityEntertainmentBonus());
            // 1800 is the juggler coverage of the three active booths for 2000 people.
            Assert.Equal(1800f, entertainment.GetJugglerTotalCoverage());

            Dictionary<EntertainmentManager.CoverageKey, int> ratings = Get<Dictionary<EntertainmentManager.CoverageKey, int>>(entertainment, "_ratingByCoverage");
            ratings[new EntertainmentManager.CoverageKey(1000, 0, 0, 0, 0)] = 60;
            ratings[new EntertainmentManager.CoverageKey(500, 0, 0, 0, 0)] = 30;
            ratings[new EntertainmentManager.CoverageKey(5000, 0, 0, 0, 0)] = 90;
            // Of the seeded keys 500, 1000 and 5000, the expected rating is the 1000 entry: 1800
            // covered people reach that key but not 5000.
            Assert.Equal(60, entertainment.GetCultureRating());
        }

        [Fact]
        public void IdleVenuesCountOnlyWhenWorkingBuildingsAreNotEnforced()
        {
            StartPlugin("{\"EnforceWorkingBuildingsForCoverage\": true}");
            population.TotalPopulation = 2000;
            Booth(false);
            time.TotalDays = 1;
            // With EnforceWorkingBuildingsForCoverage on, the idle booth contributes no juggler
            // coverage.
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
            // Scribal coverage is measured against children only (1000 / 1500), and library
            // coverage against the whole population (1200 / 3000).
            Assert.Equal((1000f / 1500, 1200f / 3000), (stats.ScribalCoverage, stats.LibraryCoverage));

            Set(education, "_commentPerfectAccess", (LocalizedString)"Overseers/#Education_Perfect");
            // With both coverages at or above 1, only the perfect-access comment is returned.
            Assert.Equal(new[] { "Overseers/#Education_Perfect" }, education.GetCommentFromStats(new EducationData { ScribalCoverage = 1, LibraryCoverage = 1.2f }));

            House house = Add<House>(BuildingType.CommonHouse);
            // InhabitantsByAge holds one count per age, here a count equal to the age for ages 0
            // to 39. PopulationUpdate is expected to count ages 0 to 14 as children, giving
            // 0+1+...+14 = 105.
            house.InhabitantsByAge = Enumerable.Range(0, 40).ToList();
            population.PopulationUpdate();
            Assert.Equal(Enumerable.Range(0, 15).Sum(), population.ChildrenCount);

            population.TotalPopulation = 0;
            // With no population, school coverage is reported as full (1).
            Assert.Equal(1f, education.GetStats().ScribalCoverage);
        }

        [Fact]
        public void HealthRatingNeedsEveryFacilityAndCommentsNameTheMissingOne()
        {
            StartPlugin();
            PublicHealthManager health = new GameObject("Health").AddComponent<PublicHealthManager>();
            health.CultureRating = 42;
            (health.PhysicianCoverage, health.DentistCoverage, health.MortuaryCoverage) = (1f, 1f, 1f);
            // Full coverage of all three gives 100 and (0.95, 0.85, 0.5) gives 70. Swapping
            // physician and dentist to (0.85, 0.95, 0.5) leaves the stored 42, so the two mixes
            // are expected to be treated differently.
            Assert.Equal(100, health.GetCultureRating());
            (health.PhysicianCoverage, health.DentistCoverage, health.MortuaryCoverage) = (0.95f, 0.85f, 0.5f);
            Assert.Equal(70, health.GetCultureRating());
            (health.PhysicianCoverage, health.DentistCoverage, health.MortuaryCoverage) = (0.85f, 0.95f, 0.5f);
            Assert.Equal(42, health.GetCultureRating());

            Set(health, "_mapGameplay", map);
            foreach (string comment in new[] { "PhysiciansNeeded", "ApothecariesNeeded", "NoFacilitiesNeeded", "NoProblem" })
                Set(health, "_comment" + comment, (LocalizedString)("Overseers/#Health_" + comment));
            // With no cells, no available buildings and no houses, the comment says no facilities
            // are needed.
            Assert.Equal("Overseers/#Health_NoFacilitiesNeeded", health.GetAdditionalCondition());

            level.Cells.Add(new Cell { Terrain = TerrainType.Marsh });
            level.AvailableBuildings.Add(BuildingType.HealthHerbalist);
            Add<House>(BuildingType.CommonHouse).CurrentHouseLevel = HouseLevel.LowerMiddleClass;
            // A marsh cell, an available herbalist and a lower-middle-class house make both
            // physicians and apothecaries needed. Several comments are joined with a newline.
            Assert.Equal("Overseers/#Health_PhysiciansNeeded\nOverseers/#Health_ApothecariesNeeded", health.GetAdditionalCondition());
        }

        [Fact]
        public void TemplesCountOnlyActivePriestsAndGodsMoodsDriveTheChief()
        {
            StartPlugin();
            House house = Add<House>(BuildingType.CommonHouse);
            (house.TempleAccesses, house.ActivePriestVisits) = (3, 2);
            // Three temple accesses with only two active priest visits count as two accesses, so
            // only the first two flags hold.
            Assert.Equal((true, true, false), (house.HasTempleAcesses, house.Has2TempleAccesses, house.Has3TempleAccesses));

            ReligionManager religion = new ReligionManager();
            Dictionary<DeityName, float> moods = Get<Dictionary<DeityName, float>>(religion, "_deityMood");
            Assert.False(religion.IsAnyGodAngry());
            moods[DeityName.Seth] = 0.4f;
            moods[DeityName.Ra] = 0.8f;
            // Seth at 0.4 beside Ra at 0.8 already selects a furious comment. Dropping Seth to 0.2
            // also makes IsAnyGodAngry true and changes the comment's suffix.
            Assert.Equal("Overseers/#Chief_Religion_Furious_1_1", religion.GetChiefComment());
            moods[DeityName.Seth] = 0.2f;
            Assert.True(religion.IsAnyGodAngry());
            Assert.Equal("Overseers/#Chief_Religion_Furious_1_2", religion.GetChiefComment());
            moods[DeityName.Seth] = 0.7f;
            // With Seth raised to 0.7 and Ra at 0.8, the comment turns happy.
            Assert.Equal("Overseers/#Chief_Religion_Happy_2", religion.GetChiefComment());

            Dictionary<DeityName, int> months = Get<Dictionary<DeityName, int>>(religion, "_deityMonthsSinceLastFestival");
            months[DeityName.Ra] = -1;
            // A lone -1 entry comes back as it is. Once Seth (5) and Ptah (3) are added, the
            // expected answer is 3, the smallest non-negative count.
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
            // StartFestival records the festival as LastFestival, and DaysAgo is expected to read
            // 1 after the two daily updates.
            Assert.Equal(1, festival.DaysAgo);
        }

        /// <summary>
        /// Fills both 12-month ledgers with equal monthly shares. Integer division drops any
        /// remainder, e.g. 1000 / 12 = 83 per month.
        /// </summary>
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
            WorkforceManager.Instance.UnemploymentRatio = 0.04f;
            YearOfAccounts(1200, 1000);
            time.CurrentMonth = 2;
            // Month 2 starts a quarter and twelve months of data exist, so the rating is
            // evaluated. With 1200 gained against 1000 lost and 4% unemployment, it rises from 50
            // to 52.
            Call(map, "ComputeMonthlyProsperityRating");
            Assert.Equal(52, map.MonthlyProsperityRating);
            Assert.Equal(6u, Packed.LastProsperityRatingAdvice);

            YearOfAccounts(600, 1200);
            WorkforceManager.Instance.UnemploymentRatio = 0.2f;
            Call(map, "ComputeMonthlyProsperityRating");
            // A losing year (600 against 1200) and 20% unemployment apply two penalties of 2 and 3
            // points: 52 - 2 - 3 = 47.
            Assert.Equal(52 - 2 - 3, map.MonthlyProsperityRating);
            Assert.Equal(1u, Packed.LastProsperityRatingAdvice);

            time.CurrentMonth = 3;
            Call(map, "ComputeMonthlyProsperityRating");
            // Month 3 is refused as not starting a quarter.
            Assert.Contains("Not evaluating prosperity at month which is not start of a quarter.", Log);
            time.CurrentMonth = 5;
            level.GainOnLast12Months.RemoveAt(0);
            Call(map, "ComputeMonthlyProsperityRating");
            // With one gain entry removed, month 5 is refused for lacking a full year, and neither
            // refusal changes the 47.
            Assert.Contains("Not evaluating prosperity until at least 1 year has passed.", Log);
            Assert.Equal(47, map.MonthlyProsperityRating);
        }

        [Fact]
        public void KingdomsPayTributeAtTheYearsEndAndDebtIsCounted()
        {
            StartPlugin();
            level.LastTributeYear = -99999999;
            // Reloading turns the -99999999 stored in LastTributeYear into 0, so the packed
            // counters start cleared.
            Assert.Equal(0, Reload(level).LastTributeYear);
            population.TotalPopulation = 2500;
            map.Treasury = 10000;
            (level.ThisYearTreasuryData.TotalIncome, level.ThisYearTreasuryData.TotalOutcome) = (2000, 1000);
            YearOfAccounts(1200, 1200);
            time.CurrentMonth = 11;
            Call(map, "TreasuryMonthlyUpdate");
            // At month 11, with 2500 people and a year's profit of 1000, the tribute is 300. The
            // treasury drops from 10000 to 9700, and the last monthly loss grows from 100 to 400.
            Assert.Equal((300u, 9700, 400), (Packed.LastYearTribute, map.Treasury, level.LossOnLast12Months.Last()));

            (level.ThisYearTreasuryData.TotalIncome, level.ThisYearTreasuryData.TotalOutcome) = (10000, 1000);
            Call(map, "TreasuryMonthlyUpdate");
            // A profit of 9000 raises the tribute to 2250.
            Assert.Equal(2250u, Packed.LastYearTribute);

            level.PharaohRank = PharaohRank.Pharaoh;
            Call(map, "TreasuryMonthlyUpdate");
            // At rank Pharaoh no tribute is due.
            Assert.Equal(0u, Packed.LastYearTribute);

            level.PharaohRank = PharaohRank.High;
            map.Treasury = -10;
            Call(map, "TreasuryMonthlyUpdate");
            // With the treasury at -10 the tribute goes unpaid: both unpaid counters read 1 and
            // the first month of debt is counted.
            Assert.Equal((true, 1u, 1u), (Packed.TributeNotPaidLastYear, Packed.TributeNotPaidTotalYears, Packed.MonthsInDebt));
            time.CurrentMonth = 4;
            Call(map, "TreasuryMonthlyUpdate");
            // Another monthly update while still in debt counts a second month.
            Assert.Equal(2u, Packed.MonthsInDebt);

            map.KingdomRating = 50;
            Call(map, "TreasuryYearlyUpdate");
            // After the unpaid tribute, the yearly update takes 1 and 3 points off a rating of 50
            // and records the fall cause.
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
            // With EnableTributeSystem off, month 11 takes nothing from the treasury.
            Assert.Equal((0u, 10000), (Packed.LastYearTribute, map.Treasury));
        }

        [Fact]
        public void ADebtAnniversaryCostsKingdomRatingAndAttacksFollowTheRating()
        {
            StartPlugin();
            map.KingdomRating = 50;
            // MonthsInDebt 12 is packed into LastTributeYear with ToInt. The next IncrementMonth
            // therefore sees a full year of debt, costs 15 rating points (50 to 35) and posts one
            // notification.
            level.LastTributeYear = (int)new PANEOverseerFixes.TreasuryAdditionalData(0) { MonthsInDebt = 12 }.ToInt();
            time.IncrementMonth();
            Assert.Equal(35, map.KingdomRating);
            Assert.Equal("Events/#Notif_DebtAnniversary_Title", UIManager.Instance.Notifications.Single().Title);

            ScriptedEvent attack = new ScriptedEvent { Type = ScriptedEventType.Attack, State = ScriptedEventState.Waiting };
            level.InstantiatedEvents.Add(attack);
            level.MapCityStates[4] = new WorldMapCityState { CityId = 4, Status = CityStatus.Neutral };
            map.KingdomRating = -5;
            // Setting KingdomRating to -5 stores 0 and triggers the waiting attack at once. The
            // attack gets MonthsElapsed -1 and the neutral city 4 as its related city.
            Assert.Equal((0, ScriptedEventState.Triggered, -1, 4, EventReason.AttackFromFarNorth), (map.KingdomRating, attack.State, attack.MonthsElapsed, attack.RelatedCityId, attack.Reason));
            // At 10 the attack stays triggered. At 15 it is resolved and a cancellation
            // notification follows.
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
            // The first route leaves 100 of 500, too little for a second route at 400. Only the
            // paid route is booked as construction.
            Assert.False(commerce.OpenTradeRouteForCity(new WorldMapCityState { OpenTradeRoutePrice = 400 }));
            Assert.Equal(400, level.ThisYearTreasuryData.Construction);

            map.Undo.Deben = 100;
            map.ProcessUndoCommand();
            // Undoing a 100-deben action takes it back out of construction spending: 400 - 100 =
            // 300.
            Assert.Equal(300, level.ThisYearTreasuryData.Construction);

            MiscCheats cheats = new GameObject("Cheats").AddComponent<MiscCheats>();
            Set(cheats, "_amountOfMoneyWon", 50);
            cheats.ChangeTreasury();
            // Cheat winnings are booked as gifts.
            Assert.Equal(50, level.ThisYearTreasuryData.Gifts);

            // A negative loss after a defeat is reported as 0.
            Assert.Equal(0, new BattleManager { DebensLost = -5 }.ComputeDebensLostAfterDefeat());

            CoreSceneManager.Instance = new GameObject("Core").AddComponent<CoreSceneManager>();
            level.ThisYearTreasuryData.Exports = 10000;
            Call(map, "TreasuryYearlyUpdate");
            // CoreSceneManager.Instance is set before the yearly update, and the achievement is
            // then read through its AchievementService. 10000 in exports brings that achievement's
            // value to 1.
            Assert.Equal(1, Get<AchievementsService>(CoreSceneManager.Instance, "AchievementService").Values[EAchievement.city_stone_officials_demanding_porters]);
        }

        [Fact]
        public void FinanceTextsShowTheYearsNetAndTheTribute()
        {
            StartPlugin();
            Translate("Overseers/#Chief_Finances_MadeMoney", "Made {0}");
            ChiefOverseer chief = new GameObject("Chief").AddComponent<ChiefOverseer>();
            TextMeshProUGUI finance = Text(chief, "_financeText");
            Set(chief, "_financeTooltip", new GameObject("Tooltip").AddComponent<TooltipUser>());
            level.ThisYearTreasuryData.TotalIncome = 700;
            Call(chief, "UpdateFinanceText");
            // With income 700 and no outcome, the chief's finance line reports 700.
            Assert.Equal("Made " + TextInfosHelper.FormatWhiteNumbers(700), finance.text);

            TreasuryOverseer treasury = new GameObject("Treasury").AddComponent<TreasuryOverseer>();
            foreach (string row in new[] { "_theftRow", "_tributeRow", "_netRow", "_totalOutcomesRow" }) Set(treasury, row, new GameObject(row).AddComponent<TreasuryStatsRow>());
            level.LastTributeYear = 300;
            level.LastYearTreasuryData = new TreasuryData { TotalIncome = 1000, TotalOutcome = 400 };
            // LastTributeYear holds a plain 300 here, which is read back as last year's tribute.
            // The net row pairs it with last year's 1000 - 400 = 700.
            Call(treasury, "Refresh");
            Assert.Equal(2, map.Projections);
            Assert.Equal((300, 0), Get<TreasuryStatsRow>(treasury, "_tributeRow").Data);
            Assert.Equal((300, 700), Get<TreasuryStatsRow>(treasury, "_netRow").Data);
        }

        [Fact]
        public void GiftsToTheKingdomCostSavingsAndCountForTwelveMonths()
        {
            StartPlugin();
            // Modest gifts cost 100, with bonuses of 3 for the first gift in a year and 2 for the
            // second. A Lavish gift costs 5000.
            map.Settings.GiftAmountByRank.Add(new GiftAmountByRank { Rank = GiftRank.Modest, Amount = 100, BonusPerGiftInYear = new[] { 3, 2 } });
            map.Settings.GiftAmountByRank.Add(new GiftAmountByRank { Rank = GiftRank.Lavish, Amount = 5000, BonusPerGiftInYear = new[] { 9 } });
            level.PersonalSavings = 1000;
            map.KingdomRating = 50;
            (time.CurrentYear, time.CurrentMonth) = (-1500, 4);
            map.MakeGiftToEgypt(GiftRank.Modest);
            map.MakeGiftToEgypt(GiftRank.Modest);
            map.MakeGiftToEgypt(GiftRank.Modest);
            // Three modest gifts take 300 from savings and raise the rating by 5, the sum of the 3
            // and 2 bonuses; there is no entry for a third gift. The year and month of the last
            // gift are stored.
            Assert.Equal((700, 55, 3, -1500, 4), (level.PersonalSavings, map.KingdomRating, level.GiftMadeThisYear, level.LastGiftMadeYear, level.LastGiftMadeMonth));

            map.MakeGiftToEgypt(GiftRank.Lavish);
            map.MakeGiftToEgypt(GiftRank.None);
            // A Lavish gift above the 700 in savings and a None gift both leave savings and the
            // count unchanged.
            Assert.Equal((700, 3), (level.PersonalSavings, level.GiftMadeThisYear));

            (time.CurrentYear, time.CurrentMonth) = (-1499, 2);
            Call(map, "TreasuryMonthlyUpdate");
            Assert.Equal(3, level.GiftMadeThisYear);
            time.CurrentMonth = 3;
            Call(map, "TreasuryMonthlyUpdate");
            // The year's gift count survives month 2 of the next year and is cleared at month 3.
            Assert.Equal(0, level.GiftMadeThisYear);
        }

        /// <summary>
        /// Creates a text component and injects it into the named private field. It is returned so
        /// the test can read what the code writes there.
        /// </summary>
        private TextMeshProUGUI Text(object owner, string field)
        {
            TextMeshProUGUI text = new GameObject(field).AddComponent<TextMeshProUGUI>();
            Set(owner, field, text);
            return text;
        }

        [Fact]
        public void ImportNeedsComeFromConsumptionLessStock()
        {
            StartPlugin();
            CommerceManager commerce = new CommerceManager();
            Add<House>(BuildingType.CommonHouse).Size = 2;
            Add<House>(BuildingType.CommonHouse).Size = 1;
            Add<InteractiveBuilding>(BuildingType.EntertainmentRaSennet);
            Add<StorageBuilding>(BuildingType.StorageFood).Stocks.Add(new Merchandise(Good.Beer, 100));
            level.GoodData[Good.Beer] = new GoodData { AppliedRule = TradeRule.UsePriceGradient };
            commerce.UpdateGoodNeeds(Good.Beer);
            // The two houses and the EntertainmentRaSennet building give a beer need of 300 + 200,
            // less the 100 in storage, so 400 is imported. The good's Quantity is expected to
            // become 500.
            Assert.Equal(300 + 200 - 100, Get<Dictionary<Good, int>>(commerce, "_overseerImportQuantity")[Good.Beer]);
            Assert.Equal(500, level.GoodData[Good.Beer].Quantity);

            level.InstantiatedEvents.Add(new ScriptedEvent { Type = ScriptedEventType.Request, State = ScriptedEventState.Triggered, GoodRequested = Good.Beer, Amount = 1000 });
            commerce.UpdateGoodNeeds(Good.Beer);
            // A triggered request for 1000 beer is added to the need: 400 + 1000 = 1400.
            Assert.Equal(1400, Get<Dictionary<Good, int>>(commerce, "_overseerImportQuantity")[Good.Beer]);

            commerce.UpdateGoodNeeds(Good.Fish);
            // A good without GoodData gets no entry.
            Assert.False(Get<Dictionary<Good, int>>(commerce, "_overseerImportQuantity").ContainsKey(Good.Fish));
            level.AvailableGoods.Add(Good.MudBricks);
            level.GoodData[Good.MudBricks] = new GoodData();
            commerce.MonthlyUpdate();
            // MonthlyUpdate fills in needs for the goods in AvailableGoods, so MudBricks gains an
            // entry. GlobalUpdateNeeds leaves GlobalUpdates at 0.
            Assert.True(Get<Dictionary<Good, int>>(commerce, "_overseerImportQuantity").ContainsKey(Good.MudBricks));
            commerce.GlobalUpdateNeeds();
            Assert.Equal(0, commerce.GlobalUpdates);
        }

        [Fact]
        public void CommerceRowsNameTheTradeDirectionAndLockOverseerQuantities()
        {
            StartPlugin();
            CommerceRow row = new GameObject("Row").AddComponent<CommerceRow>();
            TextMeshProUGUI button = Text(row, "_tradeButtonText");
            Set(row, "_openTradeButton", new GameObject("Open").AddComponent<UnityEngine.UI.Button>());
            Set(row, "_dropdownStatus", new GameObject("Status").AddComponent<TMP_Dropdown>());
            Set(row, "_quantityPart", new GameObject("Quantity"));
            WorldMapCityState city = new WorldMapCityState { CanTrade = true };
            city.TradeMerchandises.Add(new TradeMerchandise { Good = Good.Beer, TradeMode = TradeMode.Import });
            level.MapCityStates[1] = city;
            // A tradeable city importing beer makes the open-route button name the import
            // direction.
            row.UpdateData(Good.Beer, GoodAvailability.Import);
            Assert.Equal("Overseers/#Commerce_OpenTradeRouteImport", button.text);
            row.UpdateData(Good.Fish, GoodAvailability.None);
            // With no availability the quantity part is hidden. A CommerceManager with nothing set
            // up reports NotAvailable.
            Assert.False(Get<GameObject>(row, "_quantityPart").activeSelf);
            Assert.Equal(GoodAvailability.NotAvailable, new CommerceManager().HasAvailabilityFor());

            CommerceOverseer overseer = new GameObject("Commerce").AddComponent<CommerceOverseer>();
            Set(overseer, "_mapGameplay", map);
            CommerceRow beer = new GameObject("Beer").AddComponent<CommerceRow>();
            beer.TradeRuleSelector = new GameObject("Rule").AddComponent<TMP_Dropdown>();
            beer.AvailableChoices = new List<TradeRuleChoice> { new TradeRuleChoice { Rule = TradeRule.AlwaysSell }, new TradeRuleChoice { Rule = TradeRule.UsePriceGradient } };
            beer.QuantityInput = new GameObject("Input").AddComponent<TMP_InputField>();
            (beer.QuantityMinus, beer.QuantityPlus) = (new GameObject("-").AddComponent<UnityEngine.UI.Button>(), new GameObject("+").AddComponent<UnityEngine.UI.Button>());
            Set(beer, "_quantityPart", new GameObject("Quantity"));
            Set(beer, "_lastRoadState", GoodAvailability.Import);
            Get<Dictionary<Good, CommerceRow>>(overseer, "_rowByGood")[Good.Beer] = beer;
            Get<Dictionary<Good, CommerceRow>>(overseer, "_rowByGood")[Good.Fish] = row;
            level.AvailableGoods.Add(Good.Beer);
            level.GoodData[Good.Beer] = new GoodData();
            Call(overseer, "Refresh");
            // Refresh hides the fish row because fish is not in AvailableGoods, while the beer row
            // keeps an editable quantity.
            Assert.False(row.gameObject.activeSelf);
            Assert.True(beer.QuantityInput.interactable);
            beer.TradeRuleSelector.value = 1;
            beer.TradeRuleSelector.onValueChanged.Invoke(1);
            Assert.Equal(TradeRule.UsePriceGradient, level.GoodData[Good.Beer].AppliedRule);
            // Choosing UsePriceGradient through the dropdown's event stores the rule and locks the
            // quantity: the input stops being interactable and the plus button is hidden.
            Assert.False(beer.QuantityInput.interactable || beer.QuantityPlus.gameObject.activeSelf);
        }

        [Fact]
        public void FoodOverseerCountsFreePlacesAndMonthsOfFood()
        {
            StartPlugin();
            population.TotalPopulation = 2000;
            population.Conditions = new List<string> { "production", "storage", "supply", "housing" };
            // Each private LocalizedString field of PopulationManager is set to "Overseers/" plus
            // its field name. The Translate calls below, keyed by those names, then supply the
            // texts.
            foreach (System.Reflection.FieldInfo locale in typeof(PopulationManager).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Where(f => f.FieldType == typeof(LocalizedString)))
                locale.SetValue(population, (LocalizedString)("Overseers/" + locale.Name));
            Translate("Overseers/_housingCapacityLocale", "Room for {0} people");
            Translate("Overseers/_foodStorageDurationLocale", "{[number]} months");
            Add<House>(BuildingType.CommonHouse).SpaceLeft = 1;
            Add<StorageBuilding>(BuildingType.StorageGranary).Stocks.Add(new Merchandise(Good.Grain, 1500));

            List<string> conditions = population.GetConditions(true);
            // One free place gives the singular "person", although the translation says "people".
            Assert.Equal("Room for " + TextInfosHelper.FormatWhiteNumbers(1) + " person", conditions[3]);
            // 1500 grain for 2000 people reads as 3 months of food.
            Assert.EndsWith(TextInfosHelper.FormatWhiteNumbers(3) + " months", conditions[1]);
            Assert.True(population.FoodOK);

            population.Conditions = new List<string> { "production", "storage", "supply" };
            // Without the fourth "housing" condition, three entries come back.
            Assert.Equal(3, population.GetConditions(false).Count);
        }

        [Fact]
        public void WorkforceLeavesOutDeactivatedBuildingsAndKeepsPrioritiesReadOnly()
        {
            StartPlugin();
            Add<InteractiveBuilding>(BuildingType.ProductionBrewery).HasWorkforceAccess = true;
            InteractiveBuilding off = Add<InteractiveBuilding>(BuildingType.ProductionBrewery);
            (off.HasWorkforceAccess, off.DesactivationByPlayer) = (true, true);
            // A building deactivated by the player is left out of the working buildings.
            Assert.Single(WorkforceManager.Instance.GetWorkingBuildings(BuildingType.ProductionBrewery));

            Translate("Overseers/#Chief_Unemployment", "{0}% idle");
            WorkforceManager.Instance.UnemploymentRatio = 0.126f;
            // A ratio of 0.126 is shown as a rounded 13 percent.
            Assert.Equal("13% idle", WorkforceManager.Instance.FormatChiefComment("Overseers/#Chief_Unemployment", 0));

            Building quarry = Add<InteractiveBuilding>(BuildingType.ProductionQuarryPlainstone);
            quarry.Initialize();
            // The plainstone quarry is filed under Miscellaneous.
            Assert.Equal(Sector.Miscellaneous, quarry.Category);
            ProductionBuilding idle = Add<ProductionBuilding>(BuildingType.ProductionBrewery);
            idle.DeactivateBuilding(true);
            Assert.True(idle.IsActive);
            idle.ProducedGood = Good.Wood;
            idle.DeactivateBuilding(true);
            // DeactivateBuilding keeps a brewery with no produced good active. Once it produces
            // Wood, the same call deactivates it.
            Assert.False(idle.IsActive);

            WorkforceOverseer overseer = new GameObject("Workforce").AddComponent<WorkforceOverseer>();
            WorkforceStatsEntry entry = new GameObject("Entry").AddComponent<WorkforceStatsEntry>();
            entry.PriorityInput = new GameObject("Priority").AddComponent<TMP_InputField>();
            entry.PriorityInput.text = "0";
            Get<Dictionary<Sector, WorkforceStatsEntry>>(overseer, "_entryPerSector")[Sector.Monument] = entry;
            Call(overseer, "Init");
            // Init makes the priority input read-only. A zero priority hides it, and a non-zero
            // one shows it again with one overseer refresh counted.
            Assert.True(entry.PriorityInput.readOnly);
            Assert.False(entry.PriorityInput.gameObject.activeSelf);
            entry.PriorityInput.text = "2";
            Assert.True(entry.PriorityInput.gameObject.activeSelf);
            Assert.Equal(1, overseer.Refreshes);
        }

        [Fact]
        public void MilitaryOverseerTellsOfAttacksAndTroopsAndListsShips()
        {
            StartPlugin();
            ChiefOverseer chief = new GameObject("Chief").AddComponent<ChiefOverseer>();
            TextMeshProUGUI military = Text(chief, "_militaryText");
            Call(chief, "UpdateMilitaryText");
            // No attack events and no companies give the two no-threat lines.
            Assert.Equal("Overseers/#Chief_Military_NoAttack\nOverseers/#Chief_Military_NoTroops", military.text);
            level.InstantiatedEvents.Add(new ScriptedEvent { Type = ScriptedEventType.Attack, State = ScriptedEventState.Triggered, WaitingMonthThreshold = 2 });
            LevelManager.Instance.CityCompanies.Add(new GameObject("Company").AddComponent<CompanyBehavior>());
            LevelManager.Instance.CityCompanies[0].Capacity = 10;
            Call(chief, "UpdateMilitaryText");
            // A triggered attack plus one company of capacity 10 leaves only the attack-soon line.
            Assert.Equal("Overseers/#Chief_Military_AttackSoon", military.text);

            WharfBuilding wharf = new GameObject("Wharf").AddComponent<WharfBuilding>();
            wharf.ShipAway = true;
            BoatBehavior ship = new GameObject("Ship").AddComponent<BoatBehavior>();
            (ship.Wharf, ship.OutputFromShipwright) = (wharf, true);
            ship.OnDestinationReached();
            // A ship coming from the shipwright that reaches its wharf clears ShipAway.
            Assert.False(wharf.ShipAway);

            ShipOverseer slot = new GameObject("Slot").AddComponent<ShipOverseer>();
            GameObject wrapper = new GameObject("Wrapper");
            wrapper.AddComponent<UnityEngine.UI.Image>();
            Set(slot, "_activationWrapper", wrapper);
            Set(slot, "_battleSettings", new BattleSettings());
            foreach (string field in new[] { "_shipName", "_status", "_location" }) Text(slot, field);
            MilitaryOverseer overseer = new GameObject("Military").AddComponent<MilitaryOverseer>();
            Set(overseer, "_shipsOverseers", new[] { slot });
            LevelManager.Instance.CityWharf.Add(new GameObject("Idle").AddComponent<WharfBuilding>());
            (wharf.RequireWood, wharf.HasShip, wharf.TransportWharf, wharf.TransportSlots) = (true, true, true, 1);
            LevelManager.Instance.CityWharf.Add(wharf);
            // The view is updated twice. The slot must bind to the wharf that has a ship rather
            // than the idle one, and the second call must not add a second Button to the wrapper.
            Call(overseer, "UpdateShipsView");
            Call(overseer, "UpdateShipsView");
            Assert.Same(wharf, Get<WharfBuilding>(slot, "_wharfBuilding"));
            Assert.Equal("1/2 #Company", Get<TextMeshProUGUI>(slot, "_status").text);
            Assert.Single(wrapper.GetComponents<UnityEngine.UI.Button>());
        }

        [Fact]
        public void PoliticalOverseerNamesRequestsAndTheirRemainingMonths()
        {
            StartPlugin();
            Translate("Overseers/#Request_TimeRemaining_Singular", "{0} month left");
            PoliticalRequestEntry entry = new GameObject("Entry").AddComponent<PoliticalRequestEntry>();
            foreach (string field in new[] { "_requestName", "_timingText", "_troopRequestLocationText", "_troopRequestRouteText" }) Text(entry, field);
            entry.UpdateRequestData(new ScriptedEvent(), 1);
            // One remaining month uses the singular translation.
            Assert.Equal(TextInfosHelper.FormatWhiteNumbers(1) + " month left", Get<TextMeshProUGUI>(entry, "_timingText").text);

            ScriptedEvent request = new ScriptedEvent { Type = ScriptedEventType.Request, Reason = EventReason.Festival };
            GameObject politics = ScenePath("Canvas/UI/Overseers/PoliticalOverseer");
            PoliticalOverseer overseer = politics.AddComponent<PoliticalOverseer>();
            Get<Dictionary<ScriptedEvent, PoliticalRequestEntry>>(overseer, "_entryPerEvent")[request] = entry;
            // CreateEntry names a festival request after its reason. Complying with the request
            // then causes one daily update of the overseer.
            Call(overseer, "CreateEntry", request);
            Assert.Equal("Overseers/#Request_Festival", Get<TextMeshProUGUI>(entry, "_requestName").text);
            request.ProcessComply();
            Assert.Equal(1, overseer.DailyUpdates);

            level.MapCityStates[3] = new WorldMapCityState { CityId = 3, CityTermName = "Worldmap/#Abu", TradeFromLand = true };
            // A troop request for an attacked city names the event and shows the city's term name
            // in white bold. For this city, which trades by land, it gives the Small route text.
            entry.SetupTroopRequest(new ScriptedEvent { RelatedCityId = 3, Reason = EventReason.DistantCityAttacked });
            Assert.Equal(("Events/#EgyptianCityAttacked_City_Title", "<color=white><b>Worldmap/#Abu</b></color>", "Overseers/#TroopRequest_Small"),
                (Get<TextMeshProUGUI>(entry, "_requestName").text, Get<TextMeshProUGUI>(entry, "_troopRequestLocationText").text, Get<TextMeshProUGUI>(entry, "_troopRequestRouteText").text));
        }

        [Fact]
        public void ChiefNamesTheCrimeLevelAndTheStolenDebens()
        {
            StartPlugin();
            Translate("Overseers/#Chief_Crime_StolenDebens", "{0} debens stolen");
            ChiefOverseer chief = new GameObject("Chief").AddComponent<ChiefOverseer>();
            Set(chief, "_mapGameplay", map);
            TextMeshProUGUI crime = Text(chief, "_crimeText");
            TooltipUser tooltip = new GameObject("Tooltip").AddComponent<TooltipUser>();
            Set(chief, "_crimeTooltip", tooltip);
            Call(chief, "UpdateCrimeText");
            // With no thefts the crime level is 0.
            Assert.Equal("Overseers/#Chief_Crime_0", crime.text);
            (map.TheftInTheYear, level.TheftThisYear) = (5, 200);
            Call(chief, "UpdateCrimeText");
            // Five thefts and 200 stolen debens this year give crime level 60, a stolen-debens
            // line and the matching hover tooltip.
            Assert.Equal(("Overseers/#Chief_Crime_60\n200 debens stolen", "Overseers/#Chief_Crime_60_hover"), (crime.text, tooltip.TooltipLocale));
        }

        [Fact]
        public void OverseerRowsShowTheBuildingsPicture()
        {
            StartPlugin();
            GameObject prefab = new GameObject("Physician");
            prefab.AddComponent<Building>().Width = 2;
            Sprite picture = new Sprite();
            prefab.AddComponent<SpriteRenderer>().sprite = picture;
            GlobalAccessor.GameplaySettings.BuildingPrefabs[BuildingType.HealthPhysician] = prefab;
            GameObject template = ScenePath("Canvas/UI/Overseers/HealthOverseer/Background/PanelContent/Stats/PhysiciansStats/Banner/Image (1)");
            template.AddComponent<UnityEngine.UI.Image>();
            template.AddComponent<RectTransform>();
            Call(new GameObject("Health").AddComponent<HealthOverseer>(), "Refresh");
            Assert.Same(picture, template.GetComponent<UnityEngine.UI.Image>().sprite);
            // The row image takes the prefab's sprite and, for a building of width 2, a scale of
            // 1.4.
            Assert.Equal(new Vector3(1.4f, 1.4f, 1f), template.transform.localScale);
            // GameplaySettings is reached through the static GlobalAccessor, so the prefab table
            // is cleared to keep this entry out of other tests.
            GlobalAccessor.GameplaySettings.BuildingPrefabs.Clear();
        }

        [Fact]
        public void MonumentPanelShowsOnlyTheCurrentStepsGoods()
        {
            StartPlugin();
            Monument monument = new GameObject("Pyramid").AddComponent<Monument>();
            // Builds a floor with one cell area needing the given granite. A finished area marks
            // work already done.
            MonumentStepFloor Floor(int granite, bool finished)
            {
                MonumentStepFloor floor = new MonumentStepFloor();
                floor.CellAreas.Add(new MonumentCellArea { IsFinished = finished, GoodRequirement = { new MonumentDeliveryData { GoodType = Good.Granite, Quantity = granite } } });
                return floor;
            }
            List<IMonumentStep> steps = Get<List<IMonumentStep>>(monument, "_steps");
            steps.AddRange(new[] { Floor(900, true), Floor(300, false), Floor(200, false) });
            Set(monument, "_currentStepIndex", 1);
            // With step 1 current, the finished 900 is skipped and 300 + 200 = 500 granite remain.
            Assert.Equal(500, monument.GetGoodsRemainingForFullMonument()[Good.Granite]);

            MonumentInfos infos = new GameObject("Infos").AddComponent<MonumentInfos>();
            Set(infos, "_monument", monument);
            List<List<string>> rows = (List<List<string>>)Call(infos, "GetContentText", new Dictionary<Good, int> { [Good.Granite] = 1400 });
            // Given 1400 granite in total, the panel lists only the current step's 300.
            Assert.Equal("300 Names/#Granite", rows.Single().Single());
        }

        [Fact]
        public void InvalidConfigKeepsTheDefaults()
        {
            WriteModConfigs("{ not json");
            Start<Plugin>();
            // Unparsable JSON is logged and the plugin runs on defaults. The default tribute for
            // 2500 people with no profit recorded is 200.
            Assert.Contains("Invalid ModConfigs.json file. Ensure that file format is a valid JSON.", Log);
            population.TotalPopulation = 2500;
            map.Treasury = 10000;
            time.CurrentMonth = 11;
            Call(map, "TreasuryMonthlyUpdate");
            Assert.Equal(200u, Packed.LastYearTribute);
        }
    }
}
