/*
 * Tests for the building production plugin. Each test writes a JSON mod config, starts the plugin
 * and then builds bare game objects by hand to call the game methods the plugin changes. Together
 * they cover the input check of workshops with a configurable chariot copper cost, the copper
 * refund when a chariot is produced, supply requests for a catapult factory and the graph mask
 * given to fort walkers. Get and Set from PluginTest read and write private fields by reflection.
 */
using System.Collections.Generic;
using System.Linq;
using Pathfinding;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEBuildingProductionFixesTests : PluginTest
    {
        /// <summary>
        /// The default config sets the chariot copper cost to 40: the first test passes at 40
        /// copper and fails at 39, and the refund test expects 60 copper back with this cost.
        /// </summary>
        private void StartPlugin(string configs = "{\"ChariotCopperCost\": 40}")
        {
            WriteModConfigs(configs);
            Start<PANEBuildingProductionFixes.PANEBuildingProductionFixes>();
        }

        /// <summary>
        /// Stocks keep the order they are given in, so tests index them by position; in the first
        /// test Stocks[1] is the copper.
        /// </summary>
        private static ProductionBuilding Workshop(BuildingType type, params Merchandise[] stocks)
        {
            ProductionBuilding building = new GameObject(type.ToString()).AddComponent<ProductionBuilding>();
            building.Type = type;
            building.Stocks.AddRange(stocks);
            return building;
        }

        [Fact]
        public void WorkshopsNeedTheirTableOfGoods()
        {
            StartPlugin();
            ProductionBuilding chariots = Workshop(BuildingType.ChariotMaker, new Merchandise(Good.Spear, 100f), new Merchandise(Good.Copper, 40f));
            // 100 spears and 40 copper meet the chariot maker's needs, and the check also leaves
            // _shouldBeActive true.
            Assert.True(chariots.HasEnoughGoods());
            Assert.True(Get<bool>(chariots, "_shouldBeActive"));

            // One copper below the cost fails the check and records copper as the missing good.
            chariots.Stocks[1].Quantity = 39f;
            Assert.False(chariots.HasEnoughGoods());
            Assert.Equal(Good.Copper, Get<Good>(chariots, "_lastMissingGoodForProd"));

            // With 50 beer and 10 planks the check fails, and beer is the good reported as
            // missing.
            ProductionBuilding catapults = Workshop(BuildingType.CatapultFactory, new Merchandise(Good.Beer, 50f), new Merchandise(Good.Planks, 10f));
            Assert.False(catapults.HasEnoughGoods());
            Assert.Equal(Good.Beer, Get<Good>(catapults, "_lastMissingGoodForProd"));

            // A common house is not held to a table of goods, so a single beer is enough.
            ProductionBuilding other = Workshop(BuildingType.CommonHouse, new Merchandise(Good.Beer, 1f));
            Assert.True(other.HasEnoughGoods());
        }

        [Fact]
        public void ConfigWithoutTheCostKeepsTheDefaultCost()
        {
            // The cost a new game starts with, before any config is read.
            Set(typeof(PANEBuildingProductionFixes.PANEBuildingProductionFixes), "ChariotCopperCost", 100);
            // This config has no ChariotCopperCost key, so the static value of 100 set above stays
            // in force and 99 copper is one short.
            StartPlugin("{\"AllowLongBridges\": true}");
            Assert.False(Workshop(BuildingType.ChariotMaker, new Merchandise(Good.Spear, 100f), new Merchandise(Good.Copper, 99f)).HasEnoughGoods());
        }

        [Fact]
        public void ProducedChariotRefundsCopper()
        {
            StartPlugin();
            ProductionBuilding chariots = Workshop(BuildingType.ChariotMaker, new Merchandise(Good.Copper, 0f));
            // Setting the private flag and then reading ProductionAchieved through its getter
            // takes the copper from 0 to 60.
            Set(chariots, "_productionAchieved", true);

            Assert.True(chariots.ProductionAchieved);
            Assert.Equal(60f, chariots.Stocks[0].Quantity);

            // With the spawn point set to CellCoord.Invalid, a second read adds nothing and the
            // stock stays at 60.
            chariots.SpawnPoint = CellCoord.Invalid;
            _ = chariots.ProductionAchieved;
            Assert.Equal(60f, chariots.Stocks[0].Quantity);
        }

        [Fact]
        public void SuppliesAreRequestedInWholeUnits()
        {
            StartPlugin();
            ProductionBuilding catapults = Workshop(BuildingType.CatapultFactory, new Merchandise(Good.Planks, 150f), new Merchandise(Good.Beer, 190f));
            // With a capacity of 200, 190 beer leads to a request for 10, while 150 planks lead to
            // no request at all; after planks drop to 50 the request is 150.
            catapults.StorageCapacity = 200;
            DeliveryRequestManager requests = new DeliveryRequestManager();
            DeliveryRequestManager.Instance = requests;
            // Reads the private pending list and returns the quantity of the one request for the
            // good, or 0 when there is none; SingleOrDefault throws if a good has two requests.
            int Requested(Good good) => Get<List<object>>(requests, "_pendingDeliveryRequest").Cast<BuildingDeliveryRequest>().SingleOrDefault(r => r.Good == good)?.Quantity ?? 0;

            catapults.CheckSupplying();
            Assert.Equal((0, 10), (Requested(Good.Planks), Requested(Good.Beer)));

            catapults.Stocks[0].Quantity = 50f;
            catapults.CheckSupplying();
            Assert.Equal(150, Requested(Good.Planks));
        }

        [Fact]
        public void FortWalkersPathOnTheLandGraph()
        {
            StartPlugin();
            Fort fort = new GameObject("Fort").AddComponent<Fort>();
            fort.WalkerPrefab = new GameObject("Soldier");
            Seeker seeker = fort.WalkerPrefab.AddComponent<Seeker>();

            // Initialize sets the graph mask on the seeker of the walker prefab, and the test
            // expects the value 2.
            fort.Initialize();

            Assert.Equal(2, (int)seeker.graphMask);
        }
    }
}
