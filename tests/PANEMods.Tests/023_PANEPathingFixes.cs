/*
 * These tests check that starting the pathing-fixes plugin changes the game's own routines. They
 * cover dock points, ferry landing docks, tag masks in predator and military searches, which
 * buildings attackers target, repairs applied when a map loads, ferry water paths and road cell
 * choice. Each test builds its scene in a fresh LevelMap, which the constructor makes the global
 * level before the plugin starts. The Cell helper registers cells in that map, and Building
 * creates bare components that record the coordinates they occupy.
 */
using System.Collections.Generic;
using System.Linq;
using Pathfinding;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEPathingFixesTests : PluginTest
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so no cells or buildings carry over
        /// from one test to the next.
        /// </summary>
        private readonly LevelMap level = new LevelMap();

        public PANEPathingFixesTests()
        {
            // The game code called in the tests reads the global level, so pointing it at this map
            // makes cells added through Cell visible to that code.
            GlobalAccessor.Level = level;
            Start<PANEPathingFixes.PANEPathingFixes>();
        }

        /// <summary>
        /// The cell is added to the level and also returned, so tests can use it directly; a road
        /// is marked only by attaching RoadCellData.
        /// </summary>
        private Cell Cell(int x, int y, TerrainType terrain = TerrainType.Grass, Building building = null, bool road = false)
        {
            Cell cell = new Cell { Coordinates = new StaggeredCellCoord(x, y), Terrain = terrain, Building = building };
            if (road) cell.AdditionalData.Add(new RoadCellData());
            level.Cells.Add(cell);
            return cell;
        }

        /// <summary>
        /// The building is not added to level.StoredBuildings; tests that need it found through the
        /// level add it themselves.
        /// </summary>
        private static T Building<T>(params (int x, int y)[] cells) where T : Building
        {
            T building = new GameObject(typeof(T).Name).AddComponent<T>();
            building.OccupiedCoords.UnionWith(cells.Select(c => new CellCoord(c.x, c.y)));
            return building;
        }

        [Fact]
        public void DockPointComesFromBothRotationTargets()
        {
            Building wharf = Building<Building>((10, 10));
            wharf.Size = 3;
            wharf.SouthCornerCell = new CellCoord(10, 10);
            // Size 3 with the south corner at (10,10) gives (13,13) for rotation 1: the corner
            // shifted by Size on both axes.
            Assert.Equal(new CellCoord(13, 13), wharf.GetDockPointFromRotation(1));
        }

        [Fact]
        public void FerryLandingDocksOnALandCellOfTheLanding()
        {
            FerryLandingBuilding landing = Building<FerryLandingBuilding>((5, 5), (6, 7), (5, 7));
            landing.SouthCornerCell = new CellCoord(5, 5);
            Cell(5, 5, TerrainType.Water);
            Cell(6, 7);
            Cell(5, 7);
            // The south corner cell (5,5) is water and is not a dock point; of the two land cells
            // only (5,7) is expected.
            Assert.Equal(new[] { new CellCoord(5, 7) }, landing.DockPoints);
        }

        // Nodes with tags 11 and 6: a mask of 71 or 6151 leaves them out, the widened 6215 crosses both.
        private static void Tag(int x, int y, uint tag) => AstarPath.TaggedNodes.Add(new GraphNode { position = (Int3)new CellCoord(x, y).ToWorldAStar(), Tag = tag });

        [Fact]
        public void PreyAndMilitarySearchesGetTheWiderTagMask()
        {
            WalkerBehavior prey = new GameObject("Peasant").AddComponent<WalkerBehavior>();
            prey.CurrentCoord = new CellCoord(3, 0);
            Cell(3, 0).Walkers.Add(prey);
            // Tag 11 is crossed only by the widened mask, so the lion finds this peasant only if
            // the predator search uses that mask.
            Tag(3, 0, 11);
            Assert.Same(prey, new GameObject("Lion").AddComponent<PredatorBehavior>().FindNearestWalker());

            Building fort = Building<Building>();
            fort.SpawnPoint = new CellCoord(6, 0);
            level.StoredBuildings.Add(fort);
            Tag(6, 0, 6);
            // The fort is reachable only through its spawn point, which sits on a tag-6 node.
            Assert.Same(fort, level.GetFirstMilitaryBuildingAccessible(new CellCoord(0, 0)));

            Path other = null;
            // A mask of 71 set by the caller's path callback survives the spawn, so ordinary
            // spawns keep the mask they are given.
            WalkerSpawner.SpawnWalker(new WalkerSpawner.Context { WalkerPrefab = prey.gameObject }, path => (other = path).enabledTags = 71);
            Assert.Equal(71, other.enabledTags);
        }

        [Fact]
        public void AttackersNeverTargetFerryLandings()
        {
            Building landing = Building<FerryLandingBuilding>();
            landing.Type = BuildingType.WayPassengerFerryLanding;
            Building house = Building<House>();
            level.StoredBuildings.AddRange(new[] { landing, house });
            Assert.Equal(new[] { house }, level.GetMilitaryDestroyableBuildings());
        }

        [Fact]
        public void LoadedMapGetsItsFerriesAndMulesFixed()
        {
            FerryLandingBuilding landing = Building<FerryLandingBuilding>();
            landing.WaterPath.Add(new CellCoord(1, 1));
            level.StoredBuildings.Add(landing);
            Cell(2, 2, TerrainType.Water);
            WalkerBehavior swimmer = new GameObject("Priest").AddComponent<WalkerBehavior>();
            swimmer.CurrentCoord = new CellCoord(2, 2);
            FollowerBehavior stray = new GameObject("Mule").AddComponent<FollowerBehavior>();
            stray.Type = WalkerType.MuleTrade;
            Cell(3, 3);
            stray.CurrentCoord = new CellCoord(3, 3);
            MerchantBehavior merchant = new GameObject("Merchant").AddComponent<MerchantBehavior>();
            merchant.CurrentCoord = new CellCoord(3, 3);
            FollowerBehavior oldMule = new GameObject("Mule").AddComponent<FollowerBehavior>();
            oldMule.Leader = merchant;
            Set(merchant, "_mule", oldMule);
            level.PostDeserializationWalkers.AddRange(new WalkerBehavior[] { swimmer, stray, merchant });

            // Signalling map ready is what triggers the load-time repairs checked below.
            new GameObject("UI").AddComponent<UIManager>().OnMapReadyCallback();

            Assert.Empty(landing.WaterPath);
            Assert.Equal(2, GlobalAccessor.FerryPathRecomputeDayCooldown);
            Assert.True(Get<bool>(swimmer, "_switchAsFerry"));
            Assert.Equal("Sailing", swimmer.CurrentAnimation);
            // A destroyed UnityEngine.Object converts to false, so these asserts show that the
            // leaderless mule and the merchant's old mule were destroyed.
            Assert.False(stray);
            Assert.False(oldMule);
            // The merchant now holds a new mule that points back to it as leader.
            Assert.Same(merchant, Get<FollowerBehavior>(merchant, "_mule").Leader);
        }

        [Fact]
        public void DiagonalWaterBesideBothLandingsJoinsTheFerryPath()
        {
            FerryLandingBuilding main = Building<FerryLandingBuilding>((0, 0)), other = Building<FerryLandingBuilding>((5, 5));
            main.MainFerry = true;
            main.ConnectedFerry = other;
            Cell(1, 1, TerrainType.Water);
            Cell(0, 1, TerrainType.Water);
            Cell(4, 6, TerrainType.Water);
            Cell(6, 6);

            main.UpdateWaterPathOnly();

            // (1,1) is diagonal to main's cell (0,0) and (4,6) is diagonal to the other landing's
            // cell (5,5). The water cell (0,1) and the land cell (6,6) are left out.
            Assert.Equal(new[] { new CellCoord(1, 1), new CellCoord(4, 6) }, main.WaterPath.OrderBy(c => c.x));
        }

        [Fact]
        public void RoadCellAroundABuildingRejectsRoadblocksFerriesAndFloodplain()
        {
            Cell(0, 1, building: Building<RoadblockBuilding>(), road: true);
            Cell(1, 1, TerrainType.Floodplain, road: true);
            Cell(1, 0, road: true);
            Building house = Building<House>((0, 0));
            // (0,1) holds a roadblock and (1,1) is floodplain, so the house gets the plain road at
            // (1,0).
            Assert.Equal(new CellCoord(1, 0), house.GetFirstValidRoadCellAroundBuilding(true));

            NileFarmBuilding farm = Building<NileFarmBuilding>((0, 0));
            // A Nile farm accepts the floodplain road at (1,1).
            Assert.Equal(new CellCoord(1, 1), farm.GetFirstValidRoadCellAroundBuilding(true));
        }
    }
}
