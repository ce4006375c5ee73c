/*
 * Tests for a plugin that sets where roads may be built. Cell adds a cell to the level at
 * staggered coordinates, with an optional building of a given type, and IsRoadConstructible is
 * checked against the cells around it. StartPlugin can write one named switch in the "Settings"
 * section as false before starting, so each rule can be tested on and off.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class RoadConstructionTests : PluginTest
    {
        private readonly LevelMap level = new LevelMap();

        public RoadConstructionTests() => GlobalAccessor.Level = level;

        private void StartPlugin(string switchedOff = null)
        {
            // A null switchedOff leaves every setting at its default.
            if (switchedOff != null) WriteConfig("ExampleAuthor.RoadConstruction", "Settings", switchedOff, false);
            Start<RoadConstruction.RoadConstruction>();
        }

        private Cell Cell(int x, int y, BuildingType? type = null)
        {
            Building building = null;
            if (type != null)
            {
                building = new GameObject(type.ToString()).AddComponent<Building>();
                building.Type = type.Value;
            }
            Cell cell = new Cell { Coordinates = new StaggeredCellCoord(x, y), Building = building };
            level.Cells.Add(cell);
            return cell;
        }

        [Fact]
        public void RoadsCrossDitchesOnlyAtStraightTwoDitchSpots()
        {
            StartPlugin();
            // The ditches at (4, 4), (5, 5) and (6, 6) run in a straight line, so (5, 5) has
            // exactly two ditches across from each other and takes a road.
            Cell straight = Cell(5, 5, BuildingType.Drainage);
            Cell next = Cell(6, 6, BuildingType.Drainage);
            Cell(4, 4, BuildingType.Drainage);
            Assert.True(straight.IsRoadConstructible());

            // Where three ditches form a corner, or a ditch has only one neighbour, as at the end
            // of a line, no road is allowed.
            Cell corner = Cell(20, 20, BuildingType.Drainage);
            Cell(20, 21, BuildingType.Drainage);
            Cell(21, 20, BuildingType.Drainage);
            Assert.False(corner.IsRoadConstructible());

            Cell end = Cell(40, 40, BuildingType.Drainage);
            Cell(41, 41, BuildingType.Drainage);
            Assert.False(end.IsRoadConstructible());

            // After other checks, a diagonal of the first straight spot takes the plain rule again.
            Cell(7, 7, BuildingType.Drainage);
            Assert.True(next.IsRoadConstructible());
        }

        [Fact]
        public void DitchesStayClosedWithTheSwitchOff()
        {
            StartPlugin("Build road over Irrigation ditch");
            Cell straight = Cell(5, 5, BuildingType.Drainage);
            Cell(6, 6, BuildingType.Drainage);
            Cell(4, 4, BuildingType.Drainage);
            Assert.False(straight.IsRoadConstructible());
        }

        [Fact]
        public void RoadsAreDraggedOverPlazasAndRoadblocks()
        {
            StartPlugin();
            // Plazas and roadblocks take a road, while a house does not.
            Assert.True(Cell(1, 1, BuildingType.Plaza).IsRoadConstructible());
            Assert.True(Cell(3, 3, BuildingType.RoadBlockade).IsRoadConstructible());
            Assert.False(Cell(7, 7, BuildingType.CommonHouse).IsRoadConstructible());
        }

        [Fact]
        public void PlazaStaysClosedWithTheSwitchOff()
        {
            // Turning off the plaza switch blocks only plazas; roadblocks still take a road.
            StartPlugin("Allow build road over Plaza");
            Assert.False(Cell(1, 1, BuildingType.Plaza).IsRoadConstructible());
            Assert.True(Cell(3, 3, BuildingType.RoadBlockade).IsRoadConstructible());
        }

        [Fact]
        public void NoRoadOnSpawnPoints()
        {
            StartPlugin();
            // A wild animal spawn point at (2, 2) blocks an empty cell there, while the empty cell
            // at (2, 3) stays open.
            level.Flags[MapFlagType.SpawnPoint_WildAnimals] = new List<CellCoord> { new CellCoord(2, 2) };
            Assert.False(Cell(2, 2).IsRoadConstructible());
            Assert.True(Cell(2, 3).IsRoadConstructible());
        }

        [Theory]
        [InlineData(true, 5)]
        [InlineData(false, 3)]
        public void LineDragDoublesTheYStep(bool betterRoads, int cells)
        {
            StartPlugin(betterRoads ? null : "Better road behavior");
            ABaseLevelManager manager = new GameObject("Level").AddComponent<ABaseLevelManager>();
            // A line dragged from (0, 0) to (1, 2) should cover 5 cells with better road behaviour
            // and 3 cells without it.
            List<CellCoord> line = (List<CellCoord>)Call(manager, "ComputeBuildingMode_LineCoordsBetween", new CellCoord(0, 0), new CellCoord(1, 2));
            Assert.Equal(cells, line.Count);
        }
    }
}
