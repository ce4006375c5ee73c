/*
 * Checks how the worker-ratio plugin changes workforce counts and staffing. The constructor
 * installs fresh population, workforce and map singletons, sets a fixed ratio of 0.45 and then
 * starts the plugin. Each test then adds buildings to the shared level and checks the resulting
 * workforce, staffing or log.
 */
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEFixedWorkerRatioCalcFixTests : PluginTest
    {
        private readonly PopulationManager population = new GameObject("Population").AddComponent<PopulationManager>();

        public PANEFixedWorkerRatioCalcFixTests()
        {
            PopulationManager.Instance = population;
            WorkforceManager.Instance = new GameObject("Workforce").AddComponent<WorkforceManager>();
            WorkforceManager.Instance.Settings.WorkersFixedRatio = 0.45f;
            MapGameplay.Instance = new GameObject("Map").AddComponent<MapGameplay>();
            GlobalAccessor.Level = MapGameplay.Instance.Level = new LevelMap();
            Start<PANEFixedWorkerRatioCalcFix.PANEFixedWorkerRatioCalcFix>();
        }

        /// <summary>
        /// Adds the building to the level's stored buildings and gives it workforce access, which
        /// is how allocation comes to see and count it.
        /// </summary>
        private InteractiveBuilding Workshop(int maxStaff)
        {
            InteractiveBuilding building = new GameObject("Workshop").AddComponent<InteractiveBuilding>();
            building.MaxStaff = maxStaff;
            building.HasWorkforceAccess = true;
            GlobalAccessor.Level.StoredBuildings.Add(building);
            return building;
        }

        [Fact]
        public void FixedRatioLeavesOutManorOccupants()
        {
            population.TotalPopulation = 1000;
            // The private workforce field holds 700, and the property returns it unchanged while
            // the fixed-ratio option is off.
            Set(population, "_workforce", 700);
            House manor = new GameObject("Manor").AddComponent<House>();
            manor.CurrentHouseLevel = HouseLevel.ManorEstateLevel5;
            manor.Occupancy = 120;
            GlobalAccessor.Level.StoredBuildings.Add(manor);

            Assert.Equal(700, population.Workforce);
            GlobalAccessor.PlayerOptions.Gameplay.FixedWorkerRatio = true;
            // With the fixed ratio on, manor occupants are taken out before the ratio applies:
            // (1000 - 120) × 0.45 = 396.
            Assert.Equal(396, population.Workforce);
            // The player option is shared, so it is reset for later tests.
            GlobalAccessor.PlayerOptions.Gameplay.FixedWorkerRatio = false;
        }

        [Fact]
        public void LeftoverWorkersAreHandedOutOnePerBuildingPerPass()
        {
            Set(population, "_workforce", 10);
            WorkforceManager.Instance.NoUnemployment = true;
            InteractiveBuilding first = Workshop(5), second = Workshop(5), paused = Workshop(5);
            paused.IsPaused = true;

            WorkforceManager.Instance.DailyUpdate();

            // Ten workers and two unpaused five-staff workshops: each gets one worker and the
            // paused workshop none.
            Assert.Equal((1, 1, 0), (first.CurrentStaffing, second.CurrentStaffing, paused.CurrentStaffing));
            // The other 8 of the 10 workers are reported in the log as unassigned.
            Assert.Contains("8 workers were left unassigned", Log);
        }

        [Fact]
        public void AllocationIsRefreshedWhenTheMapIsReady()
        {
            Set(population, "_workforce", 10);
            WorkforceManager.Instance.NoUnemployment = true;
            InteractiveBuilding building = Workshop(5);

            // The map-ready callback alone must trigger a fresh allocation, which gives the single
            // workshop 3 of the 10 workers.
            new GameObject("UI").AddComponent<UIManager>().OnMapReadyCallback();

            Assert.Equal(3, building.CurrentStaffing);
        }
    }
}
