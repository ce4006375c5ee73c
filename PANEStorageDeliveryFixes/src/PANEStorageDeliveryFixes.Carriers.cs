/*
 * Harmony patches that reroute goods between storage yards, docks and delivery carriers. The daily
 * delivery pass replaces the game's own loop. It matches pending requests to the nearest
 * road-connected storage yard that has the good and a free carrier, and HasAvailableCarrierPatch
 * judges free carriers against staffing-scaled limits. Trade orders choose storages through
 * FindAvailableStorageAndUpdateOrderPatch, and docks spawn carriers with capped loads. Carriers
 * that return to a dock with undelivered imports trigger a refund. Storage yards recount their
 * carriers in a daily postfix, which also redirects walkers that PostLoadLinkWithWalkerPatch
 * flagged as idle after loading.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using System.Reflection;
using System.Linq;
using I2.Loc.SimpleJSON;
using System.Diagnostics;
using PANEStorageDeliveryFixes;
using Pathfinding;

namespace PANEStorageDeliveryFixes
{
	public partial class PANEStorageDeliveryFixes {

		/// <summary>
		/// Prefix that always returns false, so the game's DailyUpdate never runs and requests are
		/// handled here. Requests for a stockpiled good are skipped unless the requesting building
		/// is itself a storage yard. For any other request, storages are kept only if they are
		/// valid candidates with a free carrier. They are then ordered by isometric distance from
		/// the requester's spawn point and kept only when roads connect. The first storage with a
		/// non-zero stock supplies min(stock, requested).
		/// </summary>
		[HarmonyPatch(typeof(DeliveryRequestManager), nameof(DeliveryRequestManager.DailyUpdate))]
		[HarmonyPrefix]
		private static bool DailyUpdatePatch(
			DeliveryRequestManager __instance, 
			List<object> ____processingDeliveryRequest, 
			object ____pendingDeliveryRequest
		)
		{
			// The storage list is fetched once and shared by every request in this pass.
			var level = GlobalAccessor.Level;
			var storages = level.GetStoredBuildings<StorageBuilding>(false);

			// Building public/private methods
			Type type = __instance.GetType();

			// List public/private methods
			Type processingDeliveryRequestType = ____processingDeliveryRequest.GetType();
			MethodInfo clearMethod = processingDeliveryRequestType.GetMethod("Clear");
			MethodInfo addRangeMethod = processingDeliveryRequestType.GetMethod("AddRange");

			// Cloning list detaches from the original. Items copied are still same object reference though.
			clearMethod.Invoke(____processingDeliveryRequest, new object[]{}); 
			addRangeMethod.Invoke(____processingDeliveryRequest, new object[] { ____pendingDeliveryRequest });

			foreach (var item in ____processingDeliveryRequest) {
				// Individial BuildingDeliveryRequest methods
				Type itemType = item.GetType();
				// Building and Good are read through getters found by reflection on each item's
				// runtime type, so different request classes are handled the same way as long as
				// they expose these getters.
				MethodInfo getBuilding = itemType.GetMethod("get_Building");
				MethodInfo getGood = itemType.GetMethod("get_Good");

				var building = (Building)getBuilding.Invoke(item, new object[] {});

				var good = (Good)getGood.Invoke(item, new object[] { });

				// Example: a house asking for a good on the stockpile list is skipped, while a
				// storage yard asking for the same good is still served.
				if (
					!CommerceManager.Instance.StockpilingGoods.Contains(good) 
					|| building is StorageBuilding
				) {
					// Distances and road checks below are measured from the requester's spawn
					// point.
					CellCoord coord = building.SpawnPoint;
					if (itemType.Name.Equals("MonumentPendingRequest")) {
						// orignal logic for monuments is confusing. it basically just picks the first storage that has the resources. so we use original implementation.
						type.GetMethod(
							"ComputeMonumentRequest",
							BindingFlags.NonPublic | BindingFlags.Instance
						).Invoke(__instance, new object[] { item });
					} else {
						// IsValidCandidateBuilding gets false as its second argument for every
						// storage. The distance sort runs before the road filter, so the road
						// check only removes storages and never reorders them.
						MethodInfo isValidCandidateBuildingMethod = type.GetMethod(
							"IsValidCandidateBuilding",
							BindingFlags.NonPublic | BindingFlags.Instance
						);
						// Equivilant to linq lambda expression
						var sortedValidStorages = storages
							.Where(s => (bool)isValidCandidateBuildingMethod.Invoke(__instance, new object[] { s, false }) && s.HasAvailableCarrier(false))
							.OrderBy(s => Isometric.Distance(coord, s.SpawnPoint))
							.Where(s => level.AreRoadsConnected(coord, s.SpawnPoint, true))
							.ToList();

						foreach (var storage in sortedValidStorages) {
							int storageGoodQty = storage.GetStorageQuantity(good, true);

							// An empty storage is passed over, and the nearest storage holding any
							// of the good wins even if it holds less than was requested.
							if (storageGoodQty == 0) {
								continue; // go to next storage
							}

							MethodInfo getQuantity = itemType.GetMethod("get_Quantity");
							int itemQty = (int)getQuantity.Invoke(item, new object[] {});
							// Example: the storage holds 150 and the request wants 400, so the
							// merchandise carries 150 and gets a fresh unique id.
							var merch = new Merchandise(good, Mathf.Min(storageGoodQty, itemQty), Merchandise.GenerateUniqueId());

							MethodInfo consumeRequestMethod = type.GetMethod(
								"ConsumeRequest",
								BindingFlags.NonPublic | BindingFlags.Instance
							);
							// ConsumeRequest takes the request and the merchandise and returns the
							// building to stock. On a null result no delivery is spawned, but the
							// loop still stops at this storage.
							Building nextBuildingToStock = (Building)consumeRequestMethod.Invoke(
								__instance, 
								new object[] { item, merch }
							);
							if (nextBuildingToStock != null) {
								storage.SpawnDeliveryForSupplying(nextBuildingToStock, merch);
							}
							break; // go to next item
						}
					}
				}
				
			}

			return false;
		}

		/// <summary>
		/// Prefix that always lets the dock's own removal handling run afterwards. When a carrier
		/// spawned by this dock comes back still holding an import, the purchase is undone. The
		/// route's yearly count, the order merchandise's traded quantity and the level's imported
		/// total all drop by the quantity, and the treasury gets back cost × qty × 0.01, rounded.
		/// Example: buy price 40 and qty 250 refund 100.
		/// </summary>
		[HarmonyPatch(typeof(DockBuilding), nameof(DockBuilding.OnWalkerRemoveCallback))]
		[HarmonyPrefix]
		private static bool DockBuildingOnWalkerRemoveCallbackPatch(
			WalkerBehavior walker,
			DockBuilding __instance,
			ref HashSet<WalkerBehavior> ____spawnedWalkers,
			ref TradeBoatBehavior ____dockedBoat 
		){

			if (____spawnedWalkers.Contains(walker) && walker is CarrierBehavior) {
				var carrier = (CarrierBehavior)walker;
				logger.LogInfo($"Dock walker returned back");

				if (carrier.Delivery != null && carrier.Delivery.Quantity > 0) {
					var type = carrier.Delivery.Type;
					var level = GlobalAccessor.Level;
					int cost = level.GoodImportExportPrice[type].BuyPrice;
					int qty = (int)carrier.Delivery.Quantity;
					logger.LogInfo($"Undelivered import good: {type}, qty: {qty}");
					// The refund needs the docked boat's order to find the trade route. Without a
					// boat or an order, only the log line is written and nothing is refunded.
					if (qty > 0 && ____dockedBoat != null && ____dockedBoat.TradeOrder != null) {
						// Refund the undelivered goods
						var order = ____dockedBoat.TradeOrder;
						CommerceManager.CityTradeRoute tradeRouteForCity = CommerceManager.Instance.GetTradeRouteForCity(order.OriginCity);
						// Route and merchandise counters are lowered only when the route already
						// has an entry for the good, but the level total and the treasury are
						// adjusted either way. ExportedThisYear is the same counter that land
						// imports raise in MerchantBehaviorCityExportPatch.
						if (tradeRouteForCity.ExportedThisYear.ContainsKey(type)) {
							tradeRouteForCity.ExportedThisYear[type] -= qty;
							var tradeMerch = order.Merchandises.Find((TradeMerchandise merch) => merch.Good == type);
							if (tradeMerch != null)
								tradeMerch.TradedQuantity -= qty;
							else
								logger.LogInfo($"Ignoring null tradeable");
						}
						level.GoodData[type].ThisYearImportedQuantity -= qty;
						int amt = Mathf.RoundToInt(cost * qty * 0.01f);
						MapGameplay inst = MapGameplay.Instance;
						// Import spending and this month's loss shrink by the same amount that
						// goes back into the treasury.
						inst.Level.ThisYearTreasuryData.Import -= amt;
						inst.Level.LossThisMonth -= amt;
						inst.ChangeTreasury(amt);
					} else {
						logger.LogInfo($"Ignoring refund for undelivered goods because docked boat is null.");
					}
				}

			}
			return true;
		}

		/// <summary>
		/// Returns a subset list of available storages given a set of current jobs.
		/// </summary>
		[HarmonyPatch(typeof(CommerceManager), nameof(CommerceManager.FindAvailableStorageAndUpdateOrder))]
		[HarmonyPrefix]
		private static bool FindAvailableStorageAndUpdateOrderPatch(
			CommerceManager __instance,
			CellCoord coord,
			TradeOrder order,
			StorageBuilding currentStorage,
			TradeMerchandise specificTradable,
			bool bookOrder,
			bool returnAllCandidates,
			ref List<StorageBuilding> __result,
			// Private fields
			ref int ____exportVolumeModifier,
			ref Dictionary<Good, int> ____overseerImportQuantity,
			ref Dictionary<Good, int> ____overseerExportQuantity
		)
		{
			// Prefix that always returns false. The pool is every storage that is neither
			// reservation-locked nor a granary. currentStorage is appended even if it is locked,
			// so the storage already in use stays eligible.
			LevelMap level = GlobalAccessor.Level;
			var availabeStorages = level.GetStoredBuildings<StorageBuilding>(false)
				.Where(s => !s.ReservationLocked && !s.IsGranary)
				.ToList();
			if (currentStorage != null) {
				availabeStorages.Add(currentStorage);
			}

			// A given specificTradable is tried on its own, even if its good was already
			// processed. Otherwise every merchandise whose good is not yet in ProcessedGoods is
			// tried.
			var tradeablesToAttempt = specificTradable != null 
				? new List<TradeMerchandise>() { specificTradable }
				: order.Merchandises.Where(m => !order.ProcessedGoods.Contains(m.Good)).ToList();

			HashSet<StorageBuilding> storageCandidates = new HashSet<StorageBuilding>();
			// Keys pair a storage with a merchandise, so one storage can carry a quantity for each
			// good it could serve. The final choice takes the largest of these for the chosen
			// storage.
			Dictionary<Tuple<StorageBuilding, TradeMerchandise>, int> storageToQuantityMap = new Dictionary<Tuple<StorageBuilding, TradeMerchandise>, int>();
			foreach (var mercahandise in tradeablesToAttempt) {
				var good = mercahandise.Good;
				// isExport is true for Import-mode merchandise, and that branch looks for storages
				// with room to take goods in. The other branch takes goods out of storage, so
				// stockpiled goods are skipped only there.
				bool isExport = mercahandise.TradeMode == TradeMode.Import;
				if (!isExport && __instance.StockpilingGoods.Contains(good))
					continue;

				var goodCandidateStorages = new HashSet<StorageBuilding>();
				GoodData data;
				// A good is tried only when the level has data for it and its availability allows
				// the direction. ImportExport allows both branches, Import allows only the
				// isExport branch, and Export allows only the other one.
				if (level.GoodData.TryGetValue(good, out data) && data.TradedWithOtherCities != GoodAvailability.NotAvailable) {
					if (
						data.TradedWithOtherCities == GoodAvailability.ImportExport ||
						(isExport && data.TradedWithOtherCities == GoodAvailability.Import) ||
						(!isExport && data.TradedWithOtherCities == GoodAvailability.Export)
					) {
						CommerceManager.CityTradeRoute route = __instance.GetTradeRouteForCity(order.OriginCity);
						int totalStoredGoods = __instance.GetTotalStoredGoods(good);
						int goodQty = 0;
						TradeRule tradeRule = data.AppliedRule;

						if (isExport) { // City goes landside to resell
							int requiredInventory = 0;
							// A route with no entry for the good counts as zero traded this year.
							int boughtYear = route.ExportedThisYear.ContainsKey(good) ? route.ExportedThisYear[good] : 0;
							int yearLimit = (int)mercahandise.TradeVolume;
							if (____exportVolumeModifier > 0) {
								// The route's trade volume is raised or lowered (GetIncrease, GetDecrease) by the
								// sign of the volume modifier; zero keeps the base volume.
								yearLimit = (int)mercahandise.TradeVolume.GetIncrease();
							} else if (____exportVolumeModifier < 0) {
								yearLimit = (int)mercahandise.TradeVolume.GetDecrease();
							}
							// Example: a volume of 800 with 300 already counted this year leaves
							// 500.
							int remainingTripQuantiy = yearLimit - boughtYear;

							// The limit of how many tradeable resources are allowed
							if (tradeRule == TradeRule.Power) { // Overseer
								// Under Power, the need is the overseer's import quantity. Under
								// Equilibrium, it is the set quantity minus everything stored. Any
								// other rule leaves requiredInventory at 0, so the good is skipped
								// below.
								requiredInventory = ____overseerImportQuantity[good];
							} else if (tradeRule == TradeRule.Equilibrium) { // Full City
								requiredInventory = data.Quantity - totalStoredGoods;
							}

							int remainingMerchantQty = __instance.PerGoodMerchantCapacity - mercahandise.TradedQuantity;

							logger.LogInfo($"Import good: {good.ToString()}, tradeRule: {tradeRule}, totalStoredGoods: {totalStoredGoods}, setQty:{data.Quantity}, qty: {mercahandise.Quantity}, remainingTripQuantity: {remainingMerchantQty} remainingImportQuantityForYear: {remainingTripQuantiy}, requiredImportQuantity: {requiredInventory}, maxPerMerchant: {__instance.PerGoodMerchantCapacity}");

							// Max goods allowed for import - hierarchy: My merchant > City > Volume
							goodQty = Mathf.Min(remainingMerchantQty, remainingTripQuantiy, requiredInventory, __instance.PerGoodMerchantCapacity);

							// Example: capacity 400, 100 already traded, 500 left for the year and
							// 250 needed give min(300, 500, 250, 400) = 250. Any term at or below
							// zero rules the good out.
							if (goodQty <= 0) {
								continue; // City has no export volume left to consume - go to next good.
							}

							foreach (var storage in availabeStorages) {
								// Only storages that are not full and accept the good qualify.
								if (!storage.IsFull() && storage.CanAcceptGoods(good)) {
									// Storages that have room for new imports
									goodCandidateStorages.Add(storage);
								}
							}
						} else { // City goes landside to buy goods to import
							int availableQuantityForImport = 0;
							int importQuantityCurrentYear = route.ImportedThisYear.ContainsKey(good) ? route.ImportedThisYear[good] : 0;
							int yearLimit = (int)mercahandise.TradeVolume;
							if (____exportVolumeModifier > 0) {
								yearLimit = (int)mercahandise.TradeVolume.GetIncrease();
							} else if (____exportVolumeModifier < 0) {
								yearLimit = (int)mercahandise.TradeVolume.GetDecrease();
							}
							// The same volume rule as the other branch applies, counted against
							// the route's ImportedThisYear.
							int remainingYearQuantity = yearLimit - importQuantityCurrentYear;
							// The limit of how many tradeable resources are available for export
							if (tradeRule == TradeRule.PowerExport) { // Overseer
								availableQuantityForImport = ____overseerExportQuantity[good];
							} else if (tradeRule == TradeRule.City) { // Full City
								// Under City, only stock above the set quantity may leave.
								// Example: 900 stored with 600 set leaves 300. Other rules leave
								// 0, so the good is skipped.
								availableQuantityForImport = totalStoredGoods - data.Quantity;
							}

							int remainingMerchantQty = __instance.PerGoodMerchantCapacity - mercahandise.TradedQuantity;

							// Max goods allowed for export - hierarchy: My merchant > City > Volume
							goodQty = Mathf.Min(remainingMerchantQty, remainingYearQuantity, availableQuantityForImport, __instance.PerGoodMerchantCapacity);

							logger.LogInfo($"Export good: {good.ToString()}, tradeRule: {tradeRule}, totalStoredGoods: {totalStoredGoods}, setQty:{data.Quantity}, qty: {mercahandise.Quantity}, remainingTripQuantity: {remainingMerchantQty}, remainingExportQuantityForYear: {remainingYearQuantity}, exportQuantityAvailable: {availableQuantityForImport}, maxPerMerchant: {__instance.PerGoodMerchantCapacity}");

							if (goodQty <= 0) {
								continue; // City has no export volume left to consume - go to next good.
							}

							foreach (var storage in availabeStorages) {
								// Only non-empty storages where the good is available qualify.
								if (!storage.IsEmpty() && storage.IsGoodAvailable(good, true)) {
									// Storages that have goods to be exported
									goodCandidateStorages.Add(storage);
								}
							}
						}

						if (goodCandidateStorages.Count == 0)
							continue;

						// With returnAllCandidates, no quantities are tracked and storages are
						// only collected.
						if (returnAllCandidates) {
							storageCandidates.UnionWith(goodCandidateStorages);
						} else {
							int freeSpace = 0;
							// Free space is summed over all candidates for the good, so each
							// storage's quantity is capped by the total room rather than its own.
							// Example: goodQty 250 and two storages with 100 free each give each
							// storage min(250, 200) = 200.
							if (isExport) { // Adds up free space for current good per storage
								foreach (var storage in goodCandidateStorages) {
									freeSpace += storage.GetStorageFreeSpace(good);
								}
							}
							foreach (var storage in goodCandidateStorages) {
								int availableQty;
								if (isExport) { // City imports - tracks storages with most remaining space
									logger.LogInfo($"Import good: {good.ToString()}, totalFreeSpace: {freeSpace}, goodQuantity: {goodQty}");
								
									availableQty = Mathf.Min(goodQty, freeSpace);
								} else { // City exports
									// Goods leaving storage use goodQty unchanged for every
									// candidate, even one that holds less.
									availableQty = goodQty;
								}

								// track storages
								storageToQuantityMap.Add(new Tuple<StorageBuilding, TradeMerchandise>(storage, mercahandise), availableQty); 
								storageCandidates.Add(storage);
							}
						}
					}
				}
			}

			// Return list of candidate storages that contain a good the city can trade
			if (returnAllCandidates) {
				// The list follows HashSet enumeration order.
				__result = storageCandidates.ToList();
				return false;
			} else {
				// Choose highest good quantity storage for storage that is closest to dock
				bool fromLand = order.OriginCity.TradeFromLand;
				// The nearest candidate is found by path search from coord, with false as the
				// third argument and fromLand taken from the order's origin city.
				StorageBuilding candidate = AStarHelper.ComputeAndGetNearestStorage(
					coord,
					storageCandidates,
					false,
					fromLand
				);
				if (candidate != null) {
					// Consume space in storage - Updates this quantity for storage keeping track remaining city inventory
					var storageGoodQtyTuple = storageToQuantityMap
						.Where(pair => pair.Key.Item1 == candidate)
						.OrderByDescending(pair => pair.Value)
						.First();
					// The entry used is the chosen storage's pair with the largest tracked
					// quantity. With bookOrder, the storage is recorded as processed and that
					// merchandise becomes the current tradable, with its quantity overwritten by
					// the tracked amount. Without bookOrder, only the result list is set.
					if (bookOrder) {
						order.ProcessedStorages.Add(candidate);
						order.CurrentTradable = storageGoodQtyTuple.Key.Item2;
						order.CurrentTradable.Quantity = storageGoodQtyTuple.Value; // update tradeable quantity
					}
					__result = new List<StorageBuilding>() { candidate };
					return false;
				} else { // No candidates
					// With no candidate, the order's current tradable is cleared and __result is
					// not assigned on this path.
					order.CurrentTradable = null;
					return false;
				}
			}

		}

		/// <summary>
		/// Prefix that changes only carriers whose origin is a dock; all others run the original.
		/// FindStorageBuildingForGood looks for a storage yard for the carrier's good. If one is
		/// found, the delivery is registered as incoming stock there and the carrier is sent to it.
		/// Otherwise the private _returning flag is set and the carrier walks back to the dock's
		/// spawn point. In both dock cases the original is skipped.
		/// </summary>
		[HarmonyPatch(typeof(CarrierBehavior), nameof(CarrierBehavior.ComputeAndUpdateDestinationBuilding))]
		[HarmonyPrefix]
		private static bool ComputeAndUpdateDestinationBuildingPatch(
			CarrierBehavior __instance,
			WalkerMovementMode ____movementMode
		)
		{
			bool walkerOriginBuildingIsDock = __instance.OriginBuilding != null && __instance.OriginBuilding.Type == BuildingType.Dock;
			bool runOriginal = true;
			if (walkerOriginBuildingIsDock) {
				logger.LogInfo($"Idle dock delivery man needs redirecting.");
				runOriginal = false;
				// Get alternate storage
				Good good = __instance.Delivery.Type;
				BuildingType[] allowedBuildings = new BuildingType[]{ BuildingType.StorageYard };
				CellCoord coord = __instance.CurrentCoord;
				DeliveryRequestManager requestManager = DeliveryRequestManager.Instance;
				MethodInfo findStorageBuildingForGoodMethod = requestManager.GetType().GetMethod(
					"FindStorageBuildingForGood",
					BindingFlags.NonPublic | BindingFlags.Instance
				);
				// Only StorageYard buildings are allowed, and the search starts from the carrier's
				// current cell rather than from the dock.
				var alternateStorage = (StorageBuilding)findStorageBuildingForGoodMethod.Invoke(requestManager, new object[] { allowedBuildings, good, coord });
				if (alternateStorage != null) {
					logger.LogInfo($"Found alternate storage building for dock delivery man.");
					alternateStorage.AddIncomingStock(__instance.Delivery);
				} else {
					logger.LogInfo($"No storage building found for dock delivery man. Sending him back to dock.");
					// No alternative found. Run native functionality.
					FieldInfo returningField = __instance.GetType().GetField("_returning", BindingFlags.NonPublic | BindingFlags.Instance);
					returningField.SetValue(__instance, true);
					__instance.ChangeDestination(__instance.OriginBuilding.SpawnPoint, false, false, true, __instance.OriginBuilding);
					return false;
				}

				Building newDestination = (Building)alternateStorage;
				if (newDestination != null) {
					// Overwrite new storage destination
					__instance.DestinationBuilding = newDestination;
					__instance.ChangeDestination(newDestination.SpawnPoint, false, false, true, newDestination);

					logger.LogInfo($"Redirecting walker to alternate storage.");
					return false;
				} else if (____movementMode != WalkerMovementMode.Idle || __instance.DestinationBuilding != null) {
					// just run original - movement mode already idle. Sets proper variables
					__instance.SwitchMovementToIdle();
					__instance.DestinationBuilding = null;
				}

			}
			return runOriginal;
		}

		// Fixes destroyed destination storage
		[HarmonyPatch(typeof(DockBuilding), nameof(DockBuilding.SpawnWalker))]
		[HarmonyPrefix]
		private static bool DockBuildingSpawnWalkerPatch(
			DockBuilding __instance,
			ref TradeMerchandise ____currentTradable,
			StorageBuilding destination,
			ref StorageBuilding ____targetStorage,
			ref TradeOrder ____currentOrder,
			ref int ____walkerSpawningCount,
			HashSet<WalkerBehavior> ____spawnedWalkers
		)
		{
			// Prefix that always returns false and replaces the dock's walker spawn. If the dock
			// and the destination are not road-connected, up to 400 of the tradable is dropped
			// without a walker, and the spawn block runs only once the remainder reaches zero or
			// below. If an export's destination lacks the good, another storage is sought for the
			// next update. Otherwise a walker is spawned here.
			bool runOriginal = true;
			if (!GlobalAccessor.Level.AreRoadsConnected(destination.SpawnPoint, __instance.SpawnPoint, true)) {
				var merch = (Merchandise)____currentTradable.ToMerchandise();
				// The dropped amount is capped at 400, the same cap that limits one carrier's load
				// below.
				var quantity = Mathf.Min(400f, merch.Quantity);
				logger.LogInfo($"Dock and storage yard are not connected. Ignoring pickup/delivery. Good: {merch.Type}, quantity: {quantity}");
				____currentTradable.Quantity -= (int)quantity;
				runOriginal = ____currentTradable.Quantity <= 0; // original if tradable is exported
			} else if (____currentTradable.TradeMode == TradeMode.Export && !destination.IsGoodAvailable(____currentTradable.Good, true)) {
				// Only execute block of custom logic for exports - minimizes bug risk for imports
				logger.LogInfo($"Current storage yard doesn't have enough goods to process export");
				runOriginal = false;

				// Overwrite for future spawned walkers
				int quantity = ____currentTradable.Quantity;
				// The quantity is captured first and written back only when a new storage is
				// found, so the amount still owed is kept for the walker spawned on the next
				// update.
				____targetStorage = CommerceManager.Instance.FindUniqueAvailableStorageAndUpdateOrder(
					__instance.SpawnPoint,
					____currentOrder,
					null,
					____currentTradable
				);

				if (____targetStorage == null) {
					// Reset before moving to next good
					logger.LogInfo($"No other storage yard contains enough export good. Proceeding with next good.");
					// Marking the good processed and clearing the tradable moves the dock on to
					// its next good.
					____currentOrder.ProcessedGoods.Add(____currentTradable.Good);
					____currentTradable = null;
				} else { // TargetStorage is overwritten which will spawn walker on next update.
					logger.LogInfo($"Found another storage yard containing export good. Redirecting to it on next update.");
					____currentTradable.Quantity = quantity;
				}	
			}

			if (runOriginal) {
				var tradable = ____currentTradable;
				var merch = (Merchandise)tradable.ToMerchandise();
				var good = tradable.Good;

				bool getFromStorage = tradable.TradeMode == TradeMode.Export;

				GameObject walkerPrefab;
				// Stone goes with the rock-pusher prefab and every other good with the delivery
				// man.
				if (merch.IsStone()) {
					walkerPrefab = LevelManager.Instance.RockPusherPrefab;
				} else {
					walkerPrefab = LevelManager.Instance.DeliveryManPrefab;
				}

				var data = GlobalAccessor.Level.GoodData[good];
				float goodQty = 0;
				// Example export: 1000 to trade and 250 in the destination give min(400, 1000,
				// 250) = 250. Imports take min(400, quantity) unless IsCityBroke, which forces 0.
				if (getFromStorage) {
					float storageQty = destination.GetStorageQuantity(good, true);
					goodQty = Mathf.Min(
						400f, // Min 400 since that's max carrying capacity per man
						merch.Quantity, // ...and quantity to export
						storageQty // As for export offset variance by amount we import
					);
				} else if (IsCityBroke()) {
					goodQty = 0;
					logger.LogInfo("Water trade: City is below -5000 in debt. Ignoring import.");
				} else {
					goodQty = Mathf.Min(
						400f, // ...as for export
						merch.Quantity // As for import
					);
				}
				
				merch.Quantity = goodQty;
				merch.UniqueId = Merchandise.GenerateUniqueId();

				// A zero load, from an empty storage or the debt guard, ends this good instead of
				// spawning an empty walker.
				if (merch.Quantity <= 0) {
					// Reset before moving to next good
					____currentOrder.ProcessedGoods.Add(____currentTradable.Good);
					____currentTradable = null;
					return false; // Skip this good
				}

				// Incoming stock or a reservation is registered at the storage before the spawn,
				// and the failure callback undoes it.
				if (tradable.TradeMode == TradeMode.Import) {
					// Imports should look for space they can put goods in
					destination.AddIncomingStock(merch);
				} else {
					// Exports should look for space they can get goods from
					destination.AddStockReservation(merch);
				}

				// Both counters change at spawn time, before the walker arrives. If an import
				// carrier later returns still loaded, the dock's walker-remove prefix lowers
				// TradedQuantity again.
				____currentTradable.Quantity -= (int)merch.Quantity;
				____currentTradable.TradedQuantity += (int)goodQty;
				// _walkerSpawningCount goes up now and goes down in whichever callback fires. Both
				// callbacks use reflection because a lambda cannot capture the ref parameter.
				____walkerSpawningCount++;
				var context = new WalkerSpawner.Context
				{
					WalkerPrefab = walkerPrefab,
					OriginCoord = __instance.SpawnPoint,
					OriginBuilding = __instance,
					WalkerSpawnedCallback = delegate (WalkerBehavior walker)
					{
						var carrier = (CarrierBehavior)walker;
						carrier.Delivery = merch;
						// GettingMaximumFromStorage holds the load for exports and 0 for imports.
						// After loading, CarrierBehaviorStartDeserializationFromPatch sets a
						// seeker tag when this value is above zero.
						carrier.GettingMaximumFromStorage = getFromStorage ? (int)merch.Quantity : 0;
						if (!getFromStorage) {
							// For imports, ProcessCityExport runs at spawn time, and its postfix
							// updates the good's needs.
							__instance.ProcessCityExport(merch);
						}
						____spawnedWalkers.Add(walker);
						FieldInfo field = __instance.GetType().GetField("_walkerSpawningCount", BindingFlags.NonPublic | BindingFlags.Instance);
						var spawningCount = (int)field.GetValue(__instance);
						field.SetValue(__instance, spawningCount - 1);
					},
					WalkerSpawnFailureCallback = delegate
					{
						logger.LogInfo("Walker spawn failed from dock. Removing reservation.");
						FieldInfo field = __instance.GetType().GetField("_walkerSpawningCount", BindingFlags.NonPublic | BindingFlags.Instance);
						var spawningCount = (int)field.GetValue(__instance);
						field.SetValue(__instance, spawningCount - 1);
						// Remove what we added to storage if the walker spawn fails
						if (tradable.TradeMode == TradeMode.Import)
							destination.RemoveIncomingStock(merch, true);
						else
							destination.RemoveStockReservation(merch, true);
					}
				};
				context.SetDestinationSpawnPoint(destination);
				WalkerSpawner.SpawnWalker(context, null);
			}
			return false;
		}

		/// <summary>
		/// Prefix that always returns false and answers from the storage's spawned carrier count.
		/// Requests with isGetMaxRequest are limited by StorageYardMaxGettingWalkers and all others
		/// by StorageYardMaxDeliveryWalkers, both scaled by staffing. Example: a delivery max of 2
		/// at half staffing allows 1, so a second carrier is refused. A refusal becomes true when
		/// the method two frames up the call stack has ComputeMonumentRequest in its name.
		/// </summary>
		[HarmonyPatch(typeof(StorageBuilding), nameof(StorageBuilding.HasAvailableCarrier))]
		[HarmonyPrefix]
		private static bool HasAvailableCarrierPatch(
			StorageBuilding __instance,
			bool isGetMaxRequest,
			int ____carrierSpawnedCount,
			ref bool __result
		) {
			__result = isGetMaxRequest
				? ____carrierSpawnedCount < GetAllowedMaxWalkers(__instance, StorageYardMaxGettingWalkers)
				: ____carrierSpawnedCount < GetAllowedMaxWalkers(__instance, StorageYardMaxDeliveryWalkers);
			// Overrides behavior to support concurrent walkers - restricted based on staffing
			// Monument requests always get a carrier.
			if (!__result && new StackFrame(2).GetMethod().Name.Contains("ComputeMonumentRequest")) {
				__result = true;
				return false; // skips original
			}
			
			return false; // skips original
		}

		// Carriers are attributed back to origin storage yard.
		// Recounts the carriers of the storage yard from its valid spawned walkers.
		[HarmonyPatch(typeof(InteractiveBuilding), nameof(InteractiveBuilding.DailyUpdate))]
		[HarmonyPostfix]
		private static void StorageBuildingDailyUpdatePatch(
			InteractiveBuilding __instance, 
			ref HashSet<WalkerBehavior> ____spawnedWalkers,
			ref bool ____walkerSpawning
		) {
			// The recount runs only for storage yards. While a storage yard's walker is spawning,
			// the method returns before both the recount and the idle-walker pass.
			if (__instance is StorageBuilding) {

				string id = __instance.SerializationGuid.ToString();
				if (____walkerSpawning) {
					return;
				}

				int validCarriersCount = 0;
				List<WalkerBehavior> removeWalkers = new List<WalkerBehavior>();
				foreach (WalkerBehavior walker in ____spawnedWalkers) {
					// Carts are neither counted nor removed. Any other walker counts only when it
					// is a CarrierBehavior whose origin is this storage, and the rest are dropped
					// from the spawned set.
					if (walker.Type != WalkerType.Cart) {
						if (
							(walker is CarrierBehavior && walker.OriginBuilding != __instance)
							|| !(walker is CarrierBehavior)
						) { // Invalid carriers to remove
							logger.LogInfo($"id: {id}. Removing invalid carrier walker {walker.Type} linked to storage yard. Origin: {walker.OriginBuilding.Type}");
							removeWalkers.Add(walker);
						} else {
							validCarriersCount++;
						}
					}
				}
				logger.LogInfo($"id: {id}. validCarriersCount: {validCarriersCount}, invalidCarriersCount: {removeWalkers.Count}");

				// Removal waits until after the loop because the set cannot change while it is
				// being enumerated.
				foreach (var walker in removeWalkers) {
					____spawnedWalkers.Remove(walker);
				}
				int newTotal = Mathf.Max(0, validCarriersCount);
				// _carrierSpawnedCount is overwritten with the recount, which is what
				// HasAvailableCarrierPatch compares against the limits.
				carrierSpawnCountField.SetValue(__instance, newTotal);
			}
			// Walkers that were idle after loading are sent on to their destination building
			foreach (var walker in ____spawnedWalkers) {
				// Only walkers flagged by PostLoadLinkWithWalkerPatch are checked. Each is removed
				// from the flag set after its first check, whether or not it was redirected.
				if (idleWalkersOnReload.Contains(walker)) {
					bool idle = (WalkerMovementMode)walkerMovementMode.GetValue(walker) == WalkerMovementMode.Idle;
					if (idle && walker.DestinationBuilding != null && !(walker is BoatBehavior) && !(walker is CarrierBehavior)) {
						logger.LogInfo($"Walker {walker.Type} is still idle at {walker.CurrentCoord} but has destination building {walker.DestinationBuilding.Type}. Redirecting to destination building.");
						walker.ChangeDestination(walker.DestinationBuilding.SpawnPoint, false, false, true, walker.DestinationBuilding);
					}

					idleWalkersOnReload.Remove(walker);
				}
			}
		}
	}
}
