/*
 * Tests for a plugin that picks the dialog lines walkers show and changes which walkers schools
 * and rich houses send. Walker<T> builds a walker whose locale prefix is "Walkers/#" plus its type
 * and gives it the test's workforce and map managers, so expected keys read like
 * "Walkers/#Priest_g10". House(level) builds a common house at a given level. The tests change
 * singletons such as the workforce ratios, angry gods and kingdom rating, then compare the
 * returned locale keys. The generic-line test applies one problem at a time and removes it before
 * the next one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEWalkerDialogFixTests : PluginTest
    {
        private readonly WorkforceManager workforce = new GameObject("Workforce").AddComponent<WorkforceManager>();
        private readonly MapGameplay map = new GameObject("Map").AddComponent<MapGameplay>();

        public PANEWalkerDialogFixTests()
        {
            WorkforceManager.Instance = workforce;
            MapGameplay.Instance = map;
            // GlobalAccessor.Level and map.Level share one LevelMap, so the houses and road cells
            // added through map.Level are the ones the plugin sees.
            GlobalAccessor.Level = map.Level = new LevelMap();
            TimeManager.Instance = new GameObject("Time").AddComponent<TimeManager>();
            // These singleton instances are shared across tests, so their angry gods and culture
            // rating are reset here to keep earlier state out.
            ReligionManager.Instance.AngryGods.Clear();
            EntertainmentManager.Instance.CultureRating = 0;
            Start<PANEWalkerDialogFix.PANEWalkerDialogFix>();
        }

        private T Walker<T>(WalkerType type) where T : WalkerBehavior
        {
            T walker = new GameObject(type.ToString()).AddComponent<T>();
            walker.Type = type;
            // The expected keys are built from this prefix, so a priest's lines begin with
            // "Walkers/#Priest".
            walker.Settings.ConditionLocalesPrefix = "Walkers/#" + type;
            Set(walker, "_workforceManager", workforce);
            Set(walker, "_mapGameplay", map);
            return walker;
        }

        private static House House(HouseLevel level)
        {
            House house = new GameObject("House").AddComponent<House>();
            house.Type = BuildingType.CommonHouse;
            house.CurrentHouseLevel = level;
            return house;
        }

        [Fact]
        public void GenericLineReflectsTheCity()
        {
            // With a kingdom rating of 50 and no problems active, the line depends on sentiment:
            // 95 gives g10 and 70 gives g09.
            WalkerBehavior priest = Walker<WalkerBehavior>(WalkerType.Priest);
            map.KingdomRating = 50;
            map.CitySentiment = 95;
            Assert.Equal("Walkers/#Priest_g10", priest.GetGenericCondition());
            map.CitySentiment = 70;
            Assert.Equal("Walkers/#Priest_g09", priest.GetGenericCondition());

            // At sentiment 50, neither sentiment line applies, so each problem below must produce
            // its own line.
            map.CitySentiment = 50;
            // Each entry holds a cause, its cure and the line suffix expected while the cause is
            // active. The causes are: life 20, a tent, a shack and a villa stored on the map, a
            // stronger enemy army approaching, workforce -21, Seth angry, kingdom rating 9,
            // unemployment 0.2 and culture rating 20.
            List<(Action cause, Action cure, string line)> problems = new List<(Action, Action, string)>
            {
                (() => Set(priest, "_life", 20f), () => Set(priest, "_life", 100f), "01"),
                (() => map.Level.StoredBuildings.AddRange(new[] { House(HouseLevel.HOUSE_TENT), House(HouseLevel.HOUSE_SHACK), House(HouseLevel.Villa) }), () => map.Level.StoredBuildings.Clear(), "02"),
                (() => Set(priest, "_battleManager", new BattleManager { BattleIncoming = true, IsEnemyArmyStronger = true }), () => Set(priest, "_battleManager", null), "03"),
                (() => workforce.UnenmploymentOrNeededWorkforce = -21, () => workforce.UnenmploymentOrNeededWorkforce = 0, "04"),
                (() => ReligionManager.Instance.AngryGods.Add(DeityName.Seth), () => ReligionManager.Instance.AngryGods.Clear(), "05"),
                (() => map.KingdomRating = 9, () => map.KingdomRating = 50, "06"),
                (() => workforce.UnemploymentRatio = 0.2f, () => workforce.UnemploymentRatio = 0f, "07"),
                (() => EntertainmentManager.Instance.CultureRating = 20, () => EntertainmentManager.Instance.CultureRating = 0, "08"),
            };
            // The cure runs after each check, so only one cause is active when the next entry is
            // tested.
            foreach ((Action cause, Action cure, string line) in problems)
            {
                cause();
                Assert.Equal("Walkers/#Priest_g" + line, priest.GetGenericCondition());
                cure();
            }
            // A barge gets "BARGE_e09" from the generic call instead of a g line, so some walker
            // types have their own generic line.
            Assert.Equal("Walkers/#BARGE_e09", Walker<WalkerBehavior>(WalkerType.BARGE).GetGenericCondition());
        }

        [Fact]
        public void JobSeekersTaxCollectorsAndInspectorsHaveTheirOwnLines()
        {
            WalkerBehavior job = Walker<WalkerBehavior>(WalkerType.JOB);
            // With no unemployment, a job seeker has no specific line and returns an empty string.
            // At a ratio of 0.2 it returns a "Labor" key, not one built from its prefix.
            Assert.Equal("", job.GetSpecificCondition());
            workforce.UnemploymentRatio = 0.2f;
            Assert.Equal("Walkers/#Labor_e01", job.GetSpecificCondition());

            WalkerBehavior taxman = Walker<WalkerBehavior>(WalkerType.TAXMAN);
            // At 80 percent taxed and no houses seen yet, the tax collector has no line. After
            // seeing a Stone house it says e03, and after seeing a Villa it says e02.
            map.Level.ThisYearTreasuryData.TaxedPopulationPercentage = 80f;
            Assert.Equal("", taxman.GetSpecificCondition());
            taxman.NotifyNeighborhood(new HashSet<Building> { House(HouseLevel.Stone) });
            Assert.Equal("Walkers/#taxman_e03", taxman.GetSpecificCondition());
            taxman.NotifyNeighborhood(new HashSet<Building> { House(HouseLevel.Villa) });
            Assert.Equal("Walkers/#taxman_e02", taxman.GetSpecificCondition());
            // Dropping the taxed share to 40 percent switches the line to e01, even though a Villa
            // was the last house seen.
            map.Level.ThisYearTreasuryData.TaxedPopulationPercentage = 40f;
            Assert.Equal("Walkers/#taxman_e01", taxman.GetSpecificCondition());

            WalkerBehavior inspector = Walker<WalkerBehavior>(WalkerType.INSPECTOR);
            // The inspector sees two buildings with no damage risk, then one at 70, then an empty
            // set. The highest risk seen stays at 70, so an empty notification does not reset it.
            inspector.NotifyNeighborhood(new HashSet<Building> { new GameObject("A").AddComponent<Building>(), new GameObject("B").AddComponent<Building>() });
            Building risky = new GameObject("C").AddComponent<Building>();
            risky.CurrentDamageRisk = 70f;
            inspector.NotifyNeighborhood(new HashSet<Building> { risky });
            inspector.NotifyNeighborhood(new HashSet<Building>());
            Assert.Equal(70f, Get<float>(inspector, "_maxCollapsingRiskSeen"));
        }

        [Fact]
        public void BargeMerchantAndTombRobberLines()
        {
            TradeBoatBehavior barge = Walker<TradeBoatBehavior>(WalkerType.BARGE);
            barge.TradeOrder.Merchandises.Add(new TradeMerchandise { TradedQuantity = 5 });
            // A barge that carries goods and has no destination gives e05, and one with a dock as
            // its destination gives e04.
            Assert.Equal("Walkers/#barge_e05", barge.GetSpecificCondition());

            DockBuilding dock = new GameObject("Dock").AddComponent<DockBuilding>();
            barge.DestinationBuilding = dock;
            Assert.Equal("Walkers/#barge_e04", barge.GetSpecificCondition());
            // After docking, the barge reads the dock's spawned carriers. A returning carrier with
            // no delivery gives e01, and adding a returning carrier loaded with 100 wood gives
            // e02.
            dock.SetDockedBoat(barge);
            HashSet<WalkerBehavior> carriers = Get<HashSet<WalkerBehavior>>(dock, "_spawnedWalkers");
            CarrierBehavior loaded = new GameObject("Carrier").AddComponent<CarrierBehavior>(), empty = new GameObject("Carrier").AddComponent<CarrierBehavior>();
            Set(loaded, "_returning", true);
            loaded.Delivery = new Merchandise(Good.Wood, 100f);
            Set(empty, "_returning", true);
            carriers.Add(empty);
            Assert.Equal("Walkers/#barge_e01", barge.GetSpecificCondition());
            carriers.Add(loaded);
            Assert.Equal("Walkers/#barge_e02", barge.GetSpecificCondition());

            // This walker has the Carrier type but gets "caravan" keys, so the line follows the
            // behaviour class and not the prefix. Export gives e04 and import gives e05.
            MerchantBehavior merchant = Walker<MerchantBehavior>(WalkerType.Carrier);
            merchant.TradeOrder.Merchandises.Add(new TradeMerchandise { TradedQuantity = 3, TradeMode = TradeMode.Export });
            Assert.Equal("Walkers/#caravan_e04", merchant.GetSpecificCondition());
            merchant.TradeOrder.Merchandises[0].TradeMode = TradeMode.Import;
            Assert.Equal("Walkers/#caravan_e05", merchant.GetSpecificCondition());

            CriminalBehavior robber = Walker<CriminalBehavior>(WalkerType.Carrier);
            // A criminal with no destination gives criminal_e01. Once its destination is a
            // Monument, it switches to some "robber_e0" line, and the test does not fix which one.
            Assert.Equal("Walkers/#criminal_e01", robber.GetSpecificCondition());
            robber.DestinationBuilding = new GameObject("Tomb").AddComponent<Monument>();
            Assert.StartsWith("Walkers/#robber_e0", robber.GetSpecificCondition());
        }

        [Fact]
        public void SchoolsSendTeachersInPlaceOfTaxBriefWalkers()
        {
            GameObject teacher = new GameObject("Teacher");
            GlobalAccessor.GameplaySettings.WalkerPrefabs[WalkerType.TEACHER] = teacher;
            InteractiveBuilding school = new GameObject("School").AddComponent<InteractiveBuilding>();
            school.Type = BuildingType.School;
            // After Initialize, a school uses the TEACHER walker prefab.
            school.Initialize();
            Assert.Same(teacher, school.WalkerPrefab);

            House house = House(HouseLevel.Villa);
            house.DaySinceWalkerVisited[(int)WalkerType.BRIEF_TAX] = 9;
            // A passing BRIEF_TAX walker leaves the counter at 9, while a TEACHER resets the
            // BRIEF_TAX counter to 0.
            house.OnWalkerPassedBy(WalkerType.BRIEF_TAX);
            Assert.Equal(9, house.DaySinceWalkerVisited[(int)WalkerType.BRIEF_TAX]);
            house.OnWalkerPassedBy(WalkerType.TEACHER);
            Assert.Equal(0, house.DaySinceWalkerVisited[(int)WalkerType.BRIEF_TAX]);

            WalkerShiftCondition shift = new WalkerShiftCondition();
            // Shift conditions and tutorial events that name BRIEF_TAX are read back as TEACHER.
            Set(shift, "_walkerType", WalkerType.BRIEF_TAX);
            Assert.Equal(WalkerType.TEACHER, shift.WalkerType);
            TutorialManager tutorial = new GameObject("Tutorial").AddComponent<TutorialManager>();
            tutorial.ProcessTutorialEvent(new TutorialEventContext { WalkerTypeConcerned = WalkerType.BRIEF_TAX });
            Assert.Equal(WalkerType.TEACHER, tutorial.ProcessedEvents[0].WalkerTypeConcerned);
        }

        [Fact]
        public void RichHousesSendAScribeOnTheirDayAndIdleScribesGoHome()
        {
            GameObject scribe = new GameObject("Scribe");
            scribe.AddComponent<WalkerBehavior>().Type = WalkerType.BRIEF_TAX;
            GlobalAccessor.GameplaySettings.WalkerPrefabs[WalkerType.BRIEF_TAX] = scribe;
            House house = House(HouseLevel.Noble);
            house.NorthCornerCell = new CellCoord(3, 3);
            Cell road = new Cell { Coordinates = new StaggeredCellCoord(4, 4) };
            road.AdditionalData.Add(new RoadCellData());
            map.Level.Cells.Add(road);
            // Each house gets a day of the month from the hash of its Guid. For example, if the
            // remainder is 5, day 6 sends no scribe and day 5 does. The modulo on day + 1 keeps
            // the other day inside the month.
            int day = Math.Abs(house.SerializationGuid.GetHashCode()) % TimeManager.s_MonthDuration;

            TimeManager.Instance.CurrentDay = (day + 1) % TimeManager.s_MonthDuration;
            house.DailyUpdate();
            // On a day that is not the house's own day, the house has no AmbulomancyGenerator.
            Assert.Null(house.GetComponent<AmbulomancyGenerator>());

            TimeManager.Instance.CurrentDay = day;
            house.DailyUpdate();
            Assert.Same(house, house.GetComponent<AmbulomancyGenerator>().SpawnBuilding);
            Assert.Contains($"Scribe walker spawned: {house.SerializationGuid}", Log);
            // The spawned scribe appears at (4, 4), the road cell added next to the house's north
            // corner at (3, 3).
            Assert.Equal(new CellCoord(4, 4), GameObject.Find("Scribe(Clone)").GetComponent<WalkerBehavior>().CurrentCoord);

            WalkerBehavior idle = new GameObject("Idle").AddComponent<WalkerBehavior>();
            idle.Type = WalkerType.BRIEF_TAX;
            idle.OriginBuilding = house;
            // An idle BRIEF_TAX walker from this house is listed among all walkers, so the next
            // daily update sends it back to the house.
            workforce.AllWalkers.Add(idle);
            house.DailyUpdate();
            Assert.Same(house, idle.DestinationBuilding);
        }
    }
}
