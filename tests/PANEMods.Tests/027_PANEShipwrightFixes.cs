/*
 * Tests for the PANEShipwrightFixes plugin. Each test builds a shipwright whose warship wood price
 * (300) equals its single wood stock, so the tests sit exactly on the affordability threshold.
 * Select fills the private candidate list and calls WharfCandidateSelection with one fixed path
 * that reports target 0 as found. Afterwards the tests read TargetWharf, the production flag and
 * the wood stock. Further tests cover candidate rules, locking the naval wharf type at ten
 * wood-requiring wharves, and the copy picker's fort and wharf limits.
 */
using System.Collections.Generic;
using System.Linq;
using Pathfinding;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEShipwrightFixesTests : PluginTest
    {
        /// <summary>
        /// Stocks[0] is the only stock, and it is read through the Wood property.
        /// </summary>
        private readonly ShipwrightBuilding shipwright = new GameObject("Shipwright").AddComponent<ShipwrightBuilding>();

        public PANEShipwrightFixesTests()
        {
            GlobalAccessor.Level = new LevelMap();
            UIManager.Instance = new GameObject("UI").AddComponent<UIManager>();
            LevelManager.Instance = new GameObject("Levels").AddComponent<LevelManager>();
            shipwright.WharshipWoodPrice = 300f;
            shipwright.Stocks.Add(new Merchandise(Good.Wood, 300f));
            Start<PANEShipwrightFixes.PANEShipwrightFixes>();
        }

        /// <summary>
        /// Registered in StoredBuildings, so each wood-requiring wharf created here counts toward
        /// the ten-wharf limits tested below.
        /// </summary>
        private static WharfBuilding Wharf(bool requireWood, bool needShip = true)
        {
            WharfBuilding wharf = new GameObject("Wharf").AddComponent<WharfBuilding>();
            wharf.RequireWood = requireWood;
            wharf.NeedShip = needShip;
            GlobalAccessor.Level.StoredBuildings.Add(wharf);
            return wharf;
        }

        private void Select(params WharfBuilding[] candidates)
        {
            List<WharfBuilding> list = Get<List<WharfBuilding>>(shipwright, "_wharfCandidates");
            list.Clear();
            list.AddRange(candidates);
            // The same path is reused for every call: target 0 found, with a single waypoint.
            MultiTargetPath path = new MultiTargetPath { chosenTarget = 0, targetsFound = new[] { true }, vectorPaths = new[] { new List<Vector3> { new Vector3(1f, 1f, 0f) } } };
            Call(shipwright, "WharfCandidateSelection", path);
        }

        private float Wood => shipwright.Stocks[0].Quantity;

        [Fact]
        public void ShipwrightPrefersWharvesThatNeedNoWood()
        {
            WharfBuilding wood = Wharf(true), plain = Wharf(false);
            // Index 0 of the path is the wood wharf, yet the plain wharf is chosen. Production
            // engages, and the 300 wood stays untouched.
            Select(wood, plain);
            Assert.Same(plain, shipwright.TargetWharf);
            Assert.True(Get<bool>(shipwright, "_productionEngaged"));
            Assert.Equal(300f, Wood);
        }

        [Fact]
        public void WoodWharvesOnlyWhileTheNavyIsNotFullAndWithEnoughWood()
        {
            WharfBuilding wood = Wharf(true);
            // With the navy full, a wood-requiring wharf is not picked at all.
            Set(shipwright, "_navyFull", true);
            Select(wood);
            Assert.Null(shipwright.TargetWharf);

            Set(shipwright, "_navyFull", false);
            // 299 wood is one below the 300 price. The wharf is still targeted, but production
            // does not engage.
            shipwright.Stocks[0].Quantity = 299f;
            Select(wood);
            Assert.Same(wood, shipwright.TargetWharf);
            Assert.False(Get<bool>(shipwright, "_productionEngaged"));

            // At exactly 300, selection raises the stock to 600, and OutputProduction brings it
            // back to 300.
            shipwright.Stocks[0].Quantity = 300f;
            Select(wood);
            Assert.Equal(600f, Wood);
            Call(shipwright, "OutputProduction");
            Assert.Equal(300f, Wood);
        }

        [Fact]
        public void AnyWharfNeedingAShipIsACandidateUntilItHasOne()
        {
            WharfBuilding wharf = Wharf(true);
            // An inactive wharf still counts as a candidate while it needs a ship.
            wharf.IsActive = false;
            Assert.True((bool)Call(shipwright, "IsWharfCandidate", wharf));

            shipwright.TargetWharf = wharf;
            // Once the target has a ship, the next daily update drops it.
            wharf.HasShip = true;
            shipwright.DailyUpdate();
            Assert.Null(shipwright.TargetWharf);
        }

        [Fact]
        public void TenWoodWharvesLockTheWharfTypes()
        {
            // NavalWharf must start unlocked, so the bar lock can be seen switching on and then
            // off.
            GlobalAccessor.Level.BuildingStates[BuildingType.NavalWharf] = MapBuildingState.Unlocked;
            List<WharfBuilding> wharves = Enumerable.Range(0, 10).Select(_ => Wharf(true)).ToList();
            // Initializing the tenth wood-requiring wharf sets the NavalWharf bar lock and leaves
            // WoodenWharf without an entry. Demolishing it, which brings the count back to nine,
            // clears the lock again.
            wharves[9].Initialize();
            Assert.True(UIManager.Instance.BuildingBarLocks[BuildingType.NavalWharf]);
            Assert.False(UIManager.Instance.BuildingBarLocks.ContainsKey(BuildingType.WoodenWharf));

            wharves[9].Demolish();
            Assert.False(UIManager.Instance.BuildingBarLocks[BuildingType.NavalWharf]);
        }

        [Fact]
        public void CopyPickerStopsAtSixFortsAndTenNavalWharves()
        {
            MapGameplay map = new GameObject("Map").AddComponent<MapGameplay>();
            Fort fort = new GameObject("Fort").AddComponent<Fort>();
            fort.Type = BuildingType.Castle;
            // CityForts is a list, so five references to one fort count as five. The sixth
            // addition reaches the limit of six and makes the picker refuse a fort.
            LevelManager.Instance.CityForts.AddRange(Enumerable.Repeat(fort, 5));
            Assert.True(map.IsNotFortAndMaxFortNotReached(fort));
            LevelManager.Instance.CityForts.Add(fort);
            Assert.False(map.IsNotFortAndMaxFortNotReached(fort));

            Building naval = new GameObject("Naval").AddComponent<Building>();
            naval.Type = BuildingType.WoodenWharf;
            // Ten wood-requiring wharves make the picker refuse a WoodenWharf, while a house is
            // still allowed.
            Enumerable.Range(0, 10).ToList().ForEach(_ => Wharf(true));
            Assert.False(map.IsNotFortAndMaxFortNotReached(naval));
            Assert.True(map.IsNotFortAndMaxFortNotReached(new GameObject("House").AddComponent<House>()));
        }
    }
}
