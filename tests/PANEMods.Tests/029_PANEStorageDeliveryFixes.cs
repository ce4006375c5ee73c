/*
 * Tests for the PANEStorageDeliveryFixes plugin. The constructor shares one LevelMap between
 * GlobalAccessor and MapGameplay and creates the time (day 1), workforce, commerce,
 * delivery-request and level-manager singletons, plus a delivery-man prefab. The Building helper
 * registers a staffed building with workforce access, a capacity of 1000 and a spawn point on a
 * road cell; the Storage helper turns it into a storage yard holding one good. Tests cover carrier
 * caps, delivery requests, dock imports, exports and refunds, land merchants, walker counts scaled
 * by staffing, repairs after loading, and city totals.
 */
using System.Collections.Generic;
using System.Linq;
using Pathfinding;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEStorageDeliveryFixesTests : PluginTest
    {
        /// <summary>
        /// One map serves as both GlobalAccessor.Level and MapGameplay's level, so buildings and
        /// road cells added here are visible through either.
        /// </summary>
        private readonly LevelMap level = new LevelMap();

        public PANEStorageDeliveryFixesTests()
        {
            GlobalAccessor.Level = level;
            MapGameplay.Instance = new GameObject("Map").AddComponent<MapGameplay>();
            MapGameplay.Instance.Level = level;
            TimeManager.Instance = new GameObject("Time").AddComponent<TimeManager>();
            TimeManager.Instance.CurrentDay = 1;
            WorkforceManager.Instance = new GameObject("Workforce").AddComponent<WorkforceManager>();
            CommerceManager.Instance = new CommerceManager();
            DeliveryRequestManager.Instance = new DeliveryRequestManager();
            LevelManager.Instance = new GameObject("Levels").AddComponent<LevelManager>();
            LevelManager.Instance.DeliveryManPrefab = new GameObject("DeliveryMan");
            LevelManager.Instance.DeliveryManPrefab.AddComponent<CarrierBehavior>();
        }

        /// <summary>
        /// The default config turns on PreventImportOnBroke; a test that passes its own JSON
        /// replaces it whole.
        /// </summary>
        private void StartPlugin(string configs = "{\"PreventImportOnBroke\": true}")
        {
            WriteModConfigs(configs);
            Start<PANEStorageDeliveryFixes.PANEStorageDeliveryFixes>();
        }

        /// <summary>
        /// Defaults to full staffing, 4 of 4. The spawn point is added to RoadCells, so a test
        /// makes a building unreachable by removing that cell again.
        /// </summary>
        private T Building<T>(int x, int y, int staff = 4, int maxStaff = 4) where T : InteractiveBuilding
        {
            T building = new GameObject(typeof(T).Name).AddComponent<T>();
            building.SpawnPoint = new CellCoord(x, y);
            building.CurrentStaffing = staff;
            building.MaxStaff = maxStaff;
            building.HasWorkforceAccess = building.HasSufficientStaff = true;
            building.StorageCapacity = 1000;
            level.RoadCells.Add(building.SpawnPoint);
            level.StoredBuildings.Add(building);
            return building;
        }

        private StorageBuilding Storage(int x, int y, Good good, float quantity, int staff = 4)
        {
            StorageBuilding storage = Building<StorageBuilding>(x, y, staff);
            storage.Type = BuildingType.StorageYard;
            storage.AcceptedGoods.Add(good);
            storage.Stocks.Add(new Merchandise(good, quantity));
            return storage;
        }

        [Fact]
        public void StorageYardCarriersScaleWithStaffing()
        {
            StartPlugin();
            // Two of three staff.
            StorageBuilding storage = Storage(0, 0, Good.Wood, 0f, staff: 2);
            storage.MaxStaff = 3;
            // Traced: with false, one spawned carrier already reaches the limit. With true, two
            // still leave room and three reach it. With zero staff, even none spawned leaves no
            // carrier available.
            Set(storage, "_carrierSpawnedCount", 0);
            Assert.True(storage.HasAvailableCarrier(false));
            Set(storage, "_carrierSpawnedCount", 1);
            Assert.False(storage.HasAvailableCarrier(false));
            Set(storage, "_carrierSpawnedCount", 2);
            Assert.True(storage.HasAvailableCarrier(true));
            Set(storage, "_carrierSpawnedCount", 3);
            Assert.False(storage.HasAvailableCarrier(true));
            storage.CurrentStaffing = 0;
            Set(storage, "_carrierSpawnedCount", 0);
            Assert.False(storage.HasAvailableCarrier(true));
        }

        [Fact]
        public void StorageYardCarrierCountIsRebuiltDaily()
        {
            StartPlugin();
            StorageBuilding storage = Storage(0, 0, Good.Wood, 0f), other = Storage(5, 5, Good.Wood, 0f);
            HashSet<WalkerBehavior> walkers = Get<HashSet<WalkerBehavior>>(storage, "_spawnedWalkers");
            // All three walkers share WalkerType.Priest, so only their component class and origin
            // tell them apart: a carrier from this yard, a carrier from the other yard, and a
            // plain walker from this yard.
            foreach ((Building origin, bool carrier) in new[] { (storage, true), (other, true), (storage, false) })
            {
                WalkerBehavior walker = carrier ? new GameObject("Carrier").AddComponent<CarrierBehavior>() : new GameObject("Priest").AddComponent<WalkerBehavior>();
                walker.OriginBuilding = origin;
                walker.Type = WalkerType.Priest;
                walkers.Add(walker);
            }
            // A stale count of 7, which the daily update has to replace.
            Set(storage, "_carrierSpawnedCount", 7);

            // After the update the set holds one walker, and the count is 1, matching the single
            // carrier that originates here.
            storage.DailyUpdate();

            Assert.Single(walkers);
            Assert.Equal(1, Get<int>(storage, "_carrierSpawnedCount"));
        }

        [Fact]
        public void DeliveryRequestsAreServedByTheNearestConnectedStorage()
        {
            StartPlugin();
            House house = Building<House>(0, 0);
            // The house is at (0,0). The yard at (0,1) is closest but is taken off the road;
            // "near" at (1,1) holds 150 and "far" at (5,5) holds 500.
            StorageBuilding near = Storage(1, 1, Good.Wood, 150f), far = Storage(5, 5, Good.Wood, 500f), offRoad = Storage(0, 1, Good.Wood, 500f);
            level.RoadCells.Remove(offRoad.SpawnPoint);
            // 400 wood requested.
            DeliveryRequestManager.Instance.UpdateOrCreateRequest(house, Good.Wood, 400);

            // First day: near gives all of its 150, leaving 250 still owed. The off-road yard
            // keeps its 500 even though it is closer than far.
            DeliveryRequestManager.Instance.DailyUpdate();
            Assert.Equal((0, 500, 500), (near.GetStorageQuantity(Good.Wood, true), far.GetStorageQuantity(Good.Wood, true), offRoad.GetStorageQuantity(Good.Wood, true)));

            // Second day: far gives the remaining 250 (500 → 250), and its carrier heads to the
            // house.
            DeliveryRequestManager.Instance.DailyUpdate();
            Assert.Equal(250, far.GetStorageQuantity(Good.Wood, true));
            // The carrier is read from DeliveryWalker if that is set, otherwise from the yard's
            // only spawned walker.
            Assert.Same(house, far.DeliveryWalker?.DestinationBuilding ?? Get<HashSet<WalkerBehavior>>(far, "_spawnedWalkers").Single().DestinationBuilding);
        }

        [Fact]
        public void MonumentRequestsAreServedEvenByAYardAtItsCarrierCap()
        {
            StartPlugin();
            StorageBuilding yard = Storage(1, 1, Good.Limestone, 300f);
            // A fully staffed yard with two carriers already spawned.
            Set(yard, "_carrierSpawnedCount", 2);
            Monument monument = new GameObject("Pyramid").AddComponent<Monument>();
            // The monument request is added straight into the private pending list.
            Get<List<object>>(DeliveryRequestManager.Instance, "_pendingDeliveryRequest").Add(new MonumentPendingRequest { Building = monument, Good = Good.Limestone, Quantity = 200 });

            DeliveryRequestManager.Instance.DailyUpdate();
            // The request is still served: 300 − 200 = 100.
            Assert.Equal(100, yard.GetStorageQuantity(Good.Limestone, true));
        }

        private (DockBuilding, TradeMerchandise, TradeOrder) Dock(TradeMode mode, int quantity)
        {
            // Dock at (0,0). The tradable and the order are injected as the dock's current ones,
            // and wood gets a GoodData entry.
            DockBuilding dock = Building<DockBuilding>(0, 0);
            TradeMerchandise tradable = new TradeMerchandise { Good = Good.Wood, TradeMode = mode, Quantity = quantity };
            TradeOrder order = new TradeOrder { OriginCity = new WorldMapCityState() };
            order.Merchandises.Add(tradable);
            Set(dock, "_currentTradable", tradable);
            Set(dock, "_currentOrder", order);
            level.GoodData[Good.Wood] = new GoodData();
            return (dock, tradable, order);
        }

        [Fact]
        public void DockImportsAreCarriedToTheStorageButNotWhileBroke()
        {
            StartPlugin();
            (DockBuilding dock, TradeMerchandise tradable, _) = Dock(TradeMode.Import, 500);
            // An empty yard at (3,3) with a capacity of 1000, reachable by road.
            StorageBuilding storage = Storage(3, 3, Good.Wood, 0f);

            // One carrier takes 400 of the 500 imported; 100 stay on the tradable, 400 are
            // recorded as traded, and the yard gets one incoming stock.
            dock.SpawnWalker(storage);
            CarrierBehavior carrier = (CarrierBehavior)Get<HashSet<WalkerBehavior>>(dock, "_spawnedWalkers").Single();
            Assert.Equal((400f, 100, 400), (carrier.Delivery.Quantity, tradable.Quantity, tradable.TradedQuantity));
            Assert.Single(storage.IncomingStocks);
            Assert.Equal(0, Get<int>(dock, "_walkerSpawningCount"));

            // With the treasury at −5000 and PreventImportOnBroke on, no second carrier appears
            // and the current tradable is dropped.
            MapGameplay.Instance.Treasury = -5000;
            dock.SpawnWalker(storage);
            Assert.Single(Get<HashSet<WalkerBehavior>>(dock, "_spawnedWalkers"));
            Assert.Null(Get<TradeMerchandise>(dock, "_currentTradable"));
        }

        [Fact]
        public void DockSkipsUnreachableOrEmptyStorages()
        {
            StartPlugin();
            (DockBuilding dock, TradeMerchandise tradable, TradeOrder order) = Dock(TradeMode.Export, 600);
            // A yard holding 1000 wood whose spawn cell is off the road.
            StorageBuilding offRoad = Storage(3, 3, Good.Wood, 1000f);
            level.RoadCells.Remove(offRoad.SpawnPoint);
            dock.SpawnWalker(offRoad);
            Assert.Equal(200, tradable.Quantity);

            StorageBuilding empty = Storage(4, 4, Good.Wood, 0f);
            // An empty yard gives nothing, so wood is marked processed on the order. No carrier
            // was spawned for either yard.
            dock.SpawnWalker(empty);
            Assert.Contains(Good.Wood, order.ProcessedGoods);
            Assert.Empty(Get<HashSet<WalkerBehavior>>(dock, "_spawnedWalkers"));
        }

        [Fact]
        public void UndeliveredDockImportsAreRefunded()
        {
            StartPlugin();
            (DockBuilding dock, TradeMerchandise tradable, TradeOrder order) = Dock(TradeMode.Import, 0);
            // The boat docked here carries the same order, which is how the refund finds its trade
            // route.
            TradeBoatBehavior boat = new GameObject("Boat").AddComponent<TradeBoatBehavior>();
            boat.TradeOrder = order;
            dock.SetDockedBoat(boat);
            level.GoodImportExportPrice[Good.Wood] = new GoodPrice { BuyPrice = 250 };
            CommerceManager.Instance.GetTradeRouteForCity(order.OriginCity).ExportedThisYear[Good.Wood] = 100;
            tradable.TradedQuantity = 100;
            CarrierBehavior carrier = new GameObject("Carrier").AddComponent<CarrierBehavior>();
            carrier.Delivery = new Merchandise(Good.Wood, 40f);
            Get<HashSet<WalkerBehavior>>(dock, "_spawnedWalkers").Add(carrier);

            // The carrier is removed with 40 undelivered units. Traded and exported counts both
            // drop 100 → 60, and the treasury ends at 100.
            dock.OnWalkerRemoveCallback(carrier);

            Assert.Equal((100, 60, 60), (MapGameplay.Instance.Treasury, tradable.TradedQuantity, CommerceManager.Instance.GetTradeRouteForCity(order.OriginCity).ExportedThisYear[Good.Wood]));
        }

        [Fact]
        public void DockCarriersAreRedirectedToAnotherStorageOrSentBack()
        {
            StartPlugin();
            DockBuilding dock = Building<DockBuilding>(0, 0);
            dock.Type = BuildingType.Dock;
            CarrierBehavior carrier = new GameObject("Carrier").AddComponent<CarrierBehavior>();
            carrier.OriginBuilding = dock;
            carrier.Delivery = new Merchandise(Good.Wood, 100f);

            // With no storage present, the carrier turns back to its dock and is marked as
            // returning.
            carrier.ComputeAndUpdateDestinationBuilding();
            Assert.Same(dock, carrier.DestinationBuilding);
            Assert.True(Get<bool>(carrier, "_returning"));

            StorageBuilding storage = Storage(2, 2, Good.Wood, 0f);
            // Once a yard exists, recomputing redirects the carrier there and registers one
            // incoming stock.
            carrier.ComputeAndUpdateDestinationBuilding();
            Assert.Same(storage, carrier.DestinationBuilding);
            Assert.Single(storage.IncomingStocks);
        }

        [Fact]
        public void DockWalkersScaleWithStaffingAndTradesRefreshGoodNeeds()
        {
            StartPlugin();
            DockBuilding dock = Building<DockBuilding>(0, 0, staff: 2, maxStaff: 4);
            // At 2 of 4 staff the daily update caps simultaneous walkers at 2.
            dock.DailyUpdate();
            Assert.Equal(2, Get<int>(dock, "_maxSimultaneousWalkers"));

            dock.ProcessDelivery(new Merchandise(Good.Wood, 10f));
            dock.ProcessCityExport(new Merchandise(Good.Beer, 10f));
            // Each delivery and each export records its good's need update in call order; the null
            // export records nothing.
            dock.ProcessCityExport(null);
            Assert.Equal(new[] { Good.Wood, Good.Beer }, CommerceManager.Instance.UpdatedGoodNeeds);
        }

        [Fact]
        public void DockTradeChoosesTheNearestStorageWithRoomForTheImport()
        {
            StartPlugin();
            (_, TradeMerchandise tradable, TradeOrder order) = Dock(TradeMode.Import, 0);
            // Normal volume; wood is tradable both ways under the Equilibrium rule, with 1700 in
            // stock.
            tradable.TradeVolume = TradeVolume.Normal;
            level.GoodData[Good.Wood] = new GoodData { TradedWithOtherCities = GoodAvailability.ImportExport, AppliedRule = TradeRule.Equilibrium, Quantity = 1700 };
            // near (1,1) holds 500 of 600, far (6,6) is empty with room for 1000, and full (2,2)
            // is at its 1000 capacity.
            StorageBuilding near = Storage(1, 1, Good.Wood, 500f), far = Storage(6, 6, Good.Wood, 0f), full = Storage(2, 2, Good.Wood, 1000f);
            near.StorageCapacity = 600;

            // Only the nearest yard with room is returned. The order's current tradable is set,
            // and the tradable's quantity becomes 200. The second call, with the two flags
            // swapped, returns two yards.
            List<StorageBuilding> chosen = CommerceManager.Instance.FindAvailableStorageAndUpdateOrder(new CellCoord(0, 0), order, null, null, true, false);

            Assert.Same(near, chosen.Single());
            Assert.Same(tradable, order.CurrentTradable);
            Assert.Equal(200, tradable.Quantity);
            Assert.Equal(2, CommerceManager.Instance.FindAvailableStorageAndUpdateOrder(new CellCoord(0, 0), order, null, null, false, true).Count);
        }

        [Fact]
        public void LandMerchantsPayOnlyForWhatTheCityTakes()
        {
            StartPlugin();
            MapGameplay.Instance.Treasury = 1000;
            // Equilibrium at 500 with 400 stored means the city takes only 100 of the merchant's
            // 400.
            level.GoodData[Good.Wood] = new GoodData { AppliedRule = TradeRule.Equilibrium, Quantity = 500 };
            level.GoodImportExportPrice[Good.Wood] = new GoodPrice { BuyPrice = 250, SellPrice = 300 };
            StorageBuilding storage = Storage(1, 1, Good.Wood, 400f);
            TradeOrder order = new TradeOrder { OriginCity = new WorldMapCityState() };
            TradeMerchandise tradable = new TradeMerchandise { Good = Good.Wood, Quantity = 400 };
            MerchantBehavior merchant = new GameObject("Merchant").AddComponent<MerchantBehavior>();

            // Storage 400 → 500 and treasury 1000 → 750: 100 units at the 250 buy price. 100 count
            // as traded, and 300 stay on the tradable.
            merchant.ProcessCityExport(order, tradable, storage);
            Assert.Equal((500, 750, 100, 300), (storage.GetStorageQuantity(Good.Wood, true), MapGameplay.Instance.Treasury, tradable.TradedQuantity, tradable.Quantity));

            TradeMerchandise sale = new TradeMerchandise { Good = Good.Wood, Quantity = 50 };
            // Selling 50 units moves the storage to 450 and raises the treasury by 150 at the 300
            // sell price. Both prices therefore apply per 100 units. The 50 count toward this
            // year's exports, and wood is marked processed.
            merchant.ProcessCityImport(order, sale, storage);
            Assert.Equal((450, 900, 50), (storage.GetStorageQuantity(Good.Wood, true), MapGameplay.Instance.Treasury, level.GoodData[Good.Wood].ThisYearExportedQuantity));
            Assert.Contains(Good.Wood, order.ProcessedGoods);
        }

        [Fact]
        public void LandImportsAreRefusedWhileTheCityIsBroke()
        {
            // This config does not set PreventImportOnBroke.
            StartPlugin("{\"StorageYardMaxDeliveryWalkers\": 2}");
            MapGameplay.Instance.ChangeTreasury(-6000);
            StorageBuilding storage = Storage(1, 1, Good.Wood, 0f);
            TradeOrder order = new TradeOrder();
            TradeMerchandise tradable = new TradeMerchandise { Good = Good.Wood, Quantity = 400 };
            // The tradable's quantity is registered as incoming stock first, so the test can check
            // that it is withdrawn.
            storage.AddIncomingStock(tradable.ToMerchandise());
            // With a treasury of −6000 the import is refused: the yard stays empty, the tradable
            // is zeroed, and the incoming stock is removed.
            new GameObject("Merchant").AddComponent<MerchantBehavior>().ProcessCityExport(order, tradable, storage);
            Assert.Equal((0, 0), (storage.GetStorageQuantity(Good.Wood, true), tradable.Quantity));
            Assert.Empty(storage.IncomingStocks);
        }

        [Fact]
        public void GuildGathererAndWorkCampWalkersScaleWithStaffing()
        {
            StartPlugin();
            GuildBuilding guild = Building<GuildBuilding>(0, 0, staff: 1);
            // One staff member allows one guild worker.
            guild.CheckWalkerSpawning();
            Assert.Equal(1, guild.MaximumGuildWorkers);

            // Marsh terrain next to the gatherers' spot: the hunter placed there spawns nothing.
            level.Cells.Add(new Cell { Coordinates = new CellCoord(2, 0).ToStaggered(), Terrain = TerrainType.Marsh });
            GathererBuilding hunter = Building<GathererBuilding>(1, 0, staff: 2);
            hunter.IsHunter = true;
            hunter.CheckWalkerSpawning();
            Assert.Empty(Get<HashSet<WalkerBehavior>>(hunter, "_spawnedWalkers"));
            GathererBuilding gatherer = Building<GathererBuilding>(1, 0, staff: 2);
            // Two staff allow two gatherers: two checks spawn two, and a third check adds none.
            gatherer.CheckWalkerSpawning();
            gatherer.CheckWalkerSpawning();
            Assert.Equal(2, gatherer.MaximumGatherers);
            Assert.Equal(2, Get<HashSet<WalkerBehavior>>(gatherer, "_spawnedWalkers").Count);
            gatherer.CheckWalkerSpawning();
            Assert.Equal(2, Get<HashSet<WalkerBehavior>>(gatherer, "_spawnedWalkers").Count);

            WorkCampBuilding camp = Building<WorkCampBuilding>(2, 0, staff: 3, maxStaff: 5);
            // At 3 of 5 staff the delay resets to 50, and each daily update lowers it by 3.
            Call(camp, "ResetSpawnDelay");
            Assert.Equal(50, Get<int>(camp, "_spawnDelay"));
            camp.DailyUpdate();
            Assert.Equal(47, Get<int>(camp, "_spawnDelay"));
        }

        [Fact]
        public void BazaarBuyersUseTheStorageTheyReachedAndBazaarsNeedHalfTheirStaff()
        {
            StartPlugin();
            StorageBuilding reached = Storage(1, 1, Good.Wood, 100f);
            BazaarBuyerBehavior buyer = new GameObject("Buyer").AddComponent<BazaarBuyerBehavior>();
            buyer.ReservedStocks.Add(new Merchandise(Good.Wood, 30f));
            buyer.DestinationBuilding = reached;
            Set(buyer, "_goingToStorage", true);
            // The buyer takes its 30 reserved wood from the yard it actually reached, 100 → 70.
            buyer.OnDestinationReached();
            Assert.Equal(70, reached.GetStorageQuantity(Good.Wood, true));

            BazaarBuilding bazaar = Building<BazaarBuilding>(2, 2, staff: 1, maxStaff: 4);
            // At 1 of 4 staff the bazaar skips its stock check; at 2 of 4 it runs, so half the
            // staff is needed.
            bazaar.CheckBazaarStocks();
            Assert.False(bazaar.StocksChecked);
            bazaar.CurrentStaffing = 2;
            bazaar.CheckBazaarStocks();
            Assert.True(bazaar.StocksChecked);
        }

        [Fact]
        public void LoadedGamesAreRepaired()
        {
            StartPlugin();
            CarrierBehavior fetcher = new GameObject("Carrier").AddComponent<CarrierBehavior>();
            Seeker seeker = fetcher.gameObject.AddComponent<Seeker>();
            seeker.traversableTags = 6;
            Set(fetcher, "_seeker", seeker);
            // The nonzero GettingMaximumFromStorage is set before deserialization; the seeker's
            // traversable-tag mask goes from 6 to 7.
            fetcher.GettingMaximumFromStorage = 100;
            fetcher.StartDeserializationFrom();
            Assert.Equal(7, seeker.traversableTags);

            House house = Building<House>(0, 0);
            WalkerBehavior idle = new GameObject("Priest").AddComponent<WalkerBehavior>();
            idle.DestinationBuilding = Building<House>(3, 3);
            WalkerBehavior gatherer = new GameObject("Gatherer").AddComponent<WalkerBehavior>();
            gatherer.Type = WalkerType.Gatherer;
            // Linking after load keeps the idle walker and drops the gatherer from the house's
            // set.
            house.PostLoadLinkWithWalker(idle);
            house.PostLoadLinkWithWalker(gatherer);
            Assert.Equal(new[] { idle }, Get<HashSet<WalkerBehavior>>(house, "_spawnedWalkers"));
            // The house's daily update puts the idle walker into A* search movement.
            house.DailyUpdate();
            Assert.Equal(WalkerMovementMode.AStarSearch, Get<WalkerMovementMode>(idle, "_movementMode"));

            TradeOrder order = new TradeOrder();
            order.Merchandises.Add(new TradeMerchandise { Good = Good.Wood, Quantity = 5 });
            order.CurrentTradable = order.Merchandises[0];
            // After deserialization, CurrentTradable is the same instance as the order's first
            // merchandise.
            order.StartDeserializationFrom();
            Assert.Same(order.Merchandises[0], order.CurrentTradable);
        }

        [Fact]
        public void CityTotalsCountStoragesWithoutWorkforce()
        {
            StartPlugin();
            // A yard without workforce access still counts toward the city total: 100 + 50 = 150.
            Storage(1, 1, Good.Wood, 100f).HasWorkforceAccess = false;
            Storage(2, 2, Good.Wood, 50f);
            Assert.Equal(150, LevelManager.Instance.GetGoodTotalStoredQuantity(Good.Wood, false));
        }
    }
}
