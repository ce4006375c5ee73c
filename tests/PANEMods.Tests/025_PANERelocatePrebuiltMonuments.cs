/*
 * Tests for the PANERelocatePrebuiltMonuments plugin. Each test sets a level with a fixed
 * CityName, installs a UIManager whose private building bar is the test's own BuildingBar, and
 * starts the plugin. Monuments are created through a helper that adds them to the level's stored
 * buildings. The tests then drive Initialize, DailyUpdate or the goods cost post-processing. They
 * check level building states, the bar's per-type locks, how far construction steps have
 * progressed, and the resulting goods quantities.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANERelocatePrebuiltMonumentsTests : PluginTest
    {
        /// <summary>
        /// Injected into UIManager's private _buildingBar below; its Locks dictionary is where the
        /// tests read each type's bar lock, and a missing key means the type was never touched.
        /// </summary>
        private readonly BuildingBar bar = new GameObject("Bar").AddComponent<BuildingBar>();

        public PANERelocatePrebuiltMonumentsTests()
        {
            // The level, UI manager and bar are all in place before Start. With this city name,
            // the tests expect Monument15 and Monument16 to be handled as listed monuments, and
            // Monument17 and Monument18 not to be.
            GlobalAccessor.Level = new LevelMap { CityName = "Missions/#C40_name" };
            UIManager.Instance = new GameObject("UI").AddComponent<UIManager>();
            Set(UIManager.Instance, "_buildingBar", bar);
            Start<PANERelocatePrebuiltMonuments.PANERelocatePrebuiltMonuments>();
        }

        /// <summary>
        /// Adds the monument to StoredBuildings as a placed one would be, so tests can create it
        /// right before calling Initialize or the cost check on it.
        /// </summary>
        private static Monument Monument(BuildingType type)
        {
            Monument monument = new GameObject(type.ToString()).AddComponent<Monument>();
            monument.Type = type;
            GlobalAccessor.Level.StoredBuildings.Add(monument);
            return monument;
        }

        [Fact]
        public void PlacedListedMonumentIsPrebuiltAndLocksItsType()
        {
            // Before any monument is placed, map-ready leaves Monument15 unlocked.
            UIManager.Instance.OnMapReadyCallback();
            Assert.Equal(MapBuildingState.Unlocked, GlobalAccessor.Level.BuildingStates[BuildingType.Monument15]);

            Monument monument = Monument(BuildingType.Monument15);
            // Initializing the placed Monument15 marks it prebuilt and locks only its own type, in
            // both the level state and the bar. Monument16 stays unlocked, and its bar entry reads
            // false.
            monument.Initialize();

            Assert.True(monument.WasPreBuilt);
            Assert.Equal(MapBuildingState.Locked, GlobalAccessor.Level.BuildingStates[BuildingType.Monument15]);
            Assert.Equal(MapBuildingState.Unlocked, GlobalAccessor.Level.BuildingStates[BuildingType.Monument16]);
            Assert.Equal((true, false), (bar.Locks[BuildingType.Monument15], bar.Locks[BuildingType.Monument16]));

            // An unlisted type gets no bar entry at all, not even a false one.
            Monument(BuildingType.Monument18).Initialize();
            Assert.False(bar.Locks.ContainsKey(BuildingType.Monument18));

            // With the bar set to null, initializing Monument16 still locks its level state, so
            // that update does not depend on a bar being present.
            Set(UIManager.Instance, "_buildingBar", null);
            Monument(BuildingType.Monument16).Initialize();
            Assert.Equal(MapBuildingState.Locked, GlobalAccessor.Level.BuildingStates[BuildingType.Monument16]);
        }

        [Fact]
        public void PrebuiltMonumentFinishesAtOnce()
        {
            Monument monument = Monument(BuildingType.Monument16);
            List<IMonumentStep> steps = Get<List<IMonumentStep>>(monument, "_steps");
            MonumentStepFloor first = new MonumentStepFloor(), second = new MonumentStepFloor();
            steps.AddRange(new[] { first, second });
            monument.Initialize();

            // A single daily tick on the prebuilt monument finishes both injected floor steps and
            // the whole monument, and also sets the private entry-destroyed flag.
            monument.DailyUpdate();
            Assert.True(monument.IsFinished);
            Assert.True(first.Finished && second.Finished);
            Assert.True(Get<bool>(monument, "_entryDestroyed"));

            // Running the normal construction-finished handler afterwards leaves
            // _constructionFinished false.
            monument.OnMonumentConstructionFinished();
            Assert.False(Get<bool>(monument, "_constructionFinished"));
        }

        [Fact]
        public void ListedMonumentsCostNoGoods()
        {
            GoodCostConstraintSettings cost = new GoodCostConstraintSettings();
            cost.NecessaryMerch.Add(new Merchandise(Good.Limestone, 8000f));
            cost.PostProcessValidateBuildArea(Monument(BuildingType.Monument16));
            Assert.Equal(0f, cost.NecessaryMerch[0].Quantity);

            // The previous call left the entry at 0, yet the unlisted Monument17 gets 24000, three
            // times the 8000 first added, so this result is not computed from the current
            // quantity.
            cost.PostProcessValidateBuildArea(Monument(BuildingType.Monument17));
            Assert.Equal(24000f, cost.NecessaryMerch[0].Quantity);
        }
    }
}
