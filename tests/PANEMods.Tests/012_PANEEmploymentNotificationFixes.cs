/*
 * Tests the employment notification plugin with fresh workforce, time, population and UI
 * singletons. The constructor installs them with a population of 100 before the plugin starts. The
 * tests call the managers' monthly and daily updates. They read the notifications queued on
 * UIManager, the walkers a building spawned, and the problem icons kept in the building's private
 * _problemRiskMap.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEEmploymentNotificationFixesTests : PluginTest
    {
        private readonly WorkforceManager workforce = new GameObject("Workforce").AddComponent<WorkforceManager>();
        private readonly InteractiveBuilding building = new GameObject("Workshop").AddComponent<InteractiveBuilding>();

        public PANEEmploymentNotificationFixesTests()
        {
            WorkforceManager.Instance = workforce;
            TimeManager.Instance = new GameObject("Time").AddComponent<TimeManager>();
            PopulationManager.Instance = new GameObject("Population").AddComponent<PopulationManager>();
            PopulationManager.Instance.TotalPopulation = 100;
            UIManager.Instance = new GameObject("UI").AddComponent<UIManager>();
            Start<PANEEmploymentNotificationFixes.PANEEmploymentNotificationFixes>();
        }

        /// <summary>
        /// Problem icon flags read from the building's private map.
        /// </summary>
        private Dictionary<OverlayProblems, bool> Overlays => Get<Dictionary<OverlayProblems, bool>>(building, "_problemRiskMap");

        [Fact]
        public void WorkforceReviewIsAQuarterlyPopup()
        {
            // An unemployment ratio of 0.3 should raise a popup, but month 4 gives none while
            // month 3 does.
            workforce.UnemploymentRatio = 0.3f;
            TimeManager.Instance.CurrentMonth = 4;
            workforce.MonthlyUpdate();
            Assert.Empty(UIManager.Instance.Notifications);

            TimeManager.Instance.CurrentMonth = 3;
            workforce.MonthlyUpdate();
            NotificationContext high = Assert.Single(UIManager.Instance.Notifications);
            Assert.Equal(SourceType.PopulationHighUnemployment, high.SourceType);
            // The high-unemployment popup links to the work overseer.
            Assert.Equal(Overseer.Overseer_Work, high.OverseerLink);

            workforce.UnemploymentRatio = 0.2f;
            // Still in month 3, a needed-workforce value of -21 gives a low-workforce popup. At
            // -20 no third notification follows, so -21 is past the limit and -20 is not.
            workforce.UnenmploymentOrNeededWorkforce = -21;
            workforce.MonthlyUpdate();
            Assert.Equal(SourceType.PopulationLowWorkforce, UIManager.Instance.Notifications.Last().SourceType);

            workforce.UnenmploymentOrNeededWorkforce = -20;
            workforce.MonthlyUpdate();
            Assert.Equal(2, UIManager.Instance.Notifications.Count);
        }

        [Fact]
        public void NoPopupAndNoCitizensAtPopulationZero()
        {
            // With no population there is neither a popup nor a spawned citizen; a single
            // inhabitant is enough to spawn one.
            PopulationManager.Instance.TotalPopulation = 0;
            workforce.UnemploymentRatio = 0.3f;
            workforce.MonthlyUpdate();
            building.SpawnCitizen();

            Assert.Empty(UIManager.Instance.Notifications);
            Assert.Empty(Get<HashSet<WalkerBehavior>>(building, "_spawnedWalkers"));
            PopulationManager.Instance.TotalPopulation = 1;
            building.SpawnCitizen();
            Assert.Single(Get<HashSet<WalkerBehavior>>(building, "_spawnedWalkers"));
        }

        [Fact]
        public void LabourShortagePopupsAtMostOnceAMonth()
        {
            NotificationsUI notifications = new GameObject("Notifications").AddComponent<NotificationsUI>();
            NotificationContext shortage = new NotificationContext { SourceType = SourceType.PopulationLowWorkforce };

            // The second shortage in the same month is dropped, while a different source type
            // still shows, which makes 2.
            notifications.ShowAndRegisterNotification(shortage);
            notifications.ShowAndRegisterNotification(shortage);
            notifications.ShowAndRegisterNotification(new NotificationContext { SourceType = SourceType.PopulationHighUnemployment });
            Assert.Equal(2, notifications.Shown.Count);

            // After a full month of daily updates the shortage may show again.
            for (int day = 0; day < TimeManager.s_MonthDuration; day++) notifications.DailyUpdate();
            notifications.ShowAndRegisterNotification(shortage);
            Assert.Equal(3, notifications.Shown.Count);
        }

        [Fact]
        public void ResourceMissingIconUnlessACarrierBringsTheGood()
        {
            building.Type = BuildingType.Bridge2;
            // This set is static and shared by all buildings, so it is cleared at the end of the
            // test.
            Building.s_resourcesForSpawnIndicatorBuildings.Add(building.Type);
            Set(building, "_haveGoodsToSpawnWalker", false);
            // With no goods to spawn and Wood as the missing good, the resource icon shows and the
            // building should not be active.
            Set(building, "_lastMissingGoodForSpawn", Good.Wood);

            building.CheckWalkerSpawning();
            Assert.True(Overlays[OverlayProblems.ResourceMissing]);
            Assert.False(Get<bool>(building, "_shouldBeActive"));

            // A carrier registered in AllWalkers and bringing Wood to this building is enough to
            // clear the icon.
            CarrierBehavior carrier = new GameObject("Carrier").AddComponent<CarrierBehavior>();
            carrier.DestinationBuilding = building;
            carrier.Delivery = new Merchandise(Good.Wood, 100f);
            workforce.AllWalkers.Add(carrier);
            building.CheckWalkerSpawning();
            Assert.False(Overlays[OverlayProblems.ResourceMissing]);
            Building.s_resourcesForSpawnIndicatorBuildings.Clear();
        }

        [Fact]
        public void NeedsWorkerIconAndNoWorkWithoutStaff()
        {
            building.MaxStaff = 5;
            GlobalAccessor.Level = new LevelMap();
            // A house on a nearby cell gives the building workforce access in
            // CheckSurroundingWorkforceAccess.
            GlobalAccessor.Level.Cells.Add(new Cell { Coordinates = new StaggeredCellCoord(1, 1), Building = new GameObject("House").AddComponent<House>() });
            building.DailyUpdate();
            building.CheckSurroundingWorkforceAccess();

            Assert.True(Overlays[OverlayProblems.NeedWorker]);
            // With staff capacity 5 the icon shows, one worker is the minimum to function, and
            // access is found.
            Assert.Equal((1, true), (Get<int>(building, "_minFunctionalStaff"), building.HasWorkforceAccess));

            // With no staff capacity the daily update clears the need-worker icon.
            building.MaxStaff = 0;
            building.DailyUpdate();
            Assert.False(Overlays[OverlayProblems.NeedWorker]);
        }
    }
}
