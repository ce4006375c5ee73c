/*
 * Trade patches that settle land-trader purchases and sales directly against storage and the
 * treasury, and refresh good needs after dock trades. Both merchant prefixes skip the game's code,
 * so they update everything themselves. That covers the route's yearly counters, the level's
 * yearly totals, the tradable's remaining and traded quantities, the processed-goods list and the
 * treasury. IsCityBroke blocks imports when the setting is on and the treasury is at or below
 * -5000.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PANEStorageDeliveryFixes
{
	public partial class PANEStorageDeliveryFixes
	{
		[HarmonyPatch(typeof(DockBuilding), nameof(DockBuilding.ProcessDelivery))]
		[HarmonyPatch(typeof(DockBuilding), nameof(DockBuilding.ProcessCityExport))]
		[HarmonyPostfix]
		private static void DockBuildingPostTradeProcessing(
			Merchandise merch
		) {
			if (merch != null) { // Will be null when making a city import to catch a boat
				CommerceManager.Instance.UpdateGoodNeeds(merch.Type);
			}
		}


		private static bool IsCityBroke() {
			return PreventImportOnBroke && GlobalAccessor.Level.Treasury <= -5000;
		}

		[HarmonyPatch(typeof(TradeOrder), nameof(TradeOrder.StartDeserializationFrom))]
		[HarmonyPostfix]
		private static void TradeOrderStartDeserializationFromPatch(
			TradeOrder __instance
		) {
			// Fixes quantity in selected resource being wrong
			var currentTradable = __instance.CurrentTradable;
			if (currentTradable != null) {
				// The current tradable is re-pointed to the order's own merchandise for the same
				// good, so later edits reach the entry in Merchandises. It becomes null if none
				// matches.
				__instance.CurrentTradable = __instance.Merchandises.FirstOrDefault(m => m.Good == currentTradable.Good);
			}
		}

		// Fixes illegal import if stop importing on debt control setting is on and city is below -5000
		[HarmonyPatch(typeof(MerchantBehavior), nameof(MerchantBehavior.ProcessCityExport))]
		[HarmonyPrefix]
		private static bool MerchantBehaviorCityExportPatch(
			TradeOrder order,
			TradeMerchandise tradable,
			StorageBuilding storage
		) {
			if (IsCityBroke()) {
				logger.LogInfo("Land trade: City is below -5000 in debt. Ignoring import.");
				// Under debt, the incoming stock booked at the storage is released and the good is
				// closed for this order without any purchase.
				storage.RemoveIncomingStock(tradable.ToMerchandise(), true);
				tradable.Quantity = 0;
				order.ProcessedGoods.Add(tradable.Good);
			} else {
				var good = tradable.Good;
				// Things that need to be accounted for
				int initialQuantity = tradable.Quantity;

				int cost = GlobalAccessor.Level.GoodImportExportPrice[good].BuyPrice;

				var merch = tradable.ToMerchandise();

				// The amount taken is capped by need. Equilibrium buys up to the set quantity
				// minus what the level holds, never below 0, and Power buys up to the overseer's
				// import quantity. Other rules keep the tradable's quantity. Example: set 500,
				// held 420 and offered 200 give min(80, 200) = 80.
				float importQty = initialQuantity;
				GoodData data;
				if (GlobalAccessor.Level.GoodData.TryGetValue(good, out data)) {
					if (data.AppliedRule == TradeRule.Equilibrium) {
						importQty = Math.Max(0, data.Quantity - GlobalAccessor.Level.GetTotalGoodQuantity(good));
					} else if (data.AppliedRule == TradeRule.Power) {
						importQty = CommerceManager.Instance.OverseerImportQuantity[good];
					}
				}
				merch.Quantity = Mathf.Min(importQty, initialQuantity);

				storage.ProcessDelivery(merch);

				// ProcessDelivery lowers merch.Quantity by what it stores, so this counts from the
				// capped quantity down to what is left over.
				int boughtQuantity = (int)Mathf.Min(importQty, initialQuantity) - (int)merch.Quantity;

				// Example: 80 are capped, the storage keeps 60 and 20 remain in merch, so 60 are
				// bought.
				tradable.TradedQuantity += boughtQuantity;

				if (boughtQuantity == 0) {
					logger.LogInfo($"No goods imported because storage probably rejected them. Good: {good}. importQty: {importQty}, quantity: {initialQuantity}");
				}

				CommerceManager.CityTradeRoute tradeRouteForCity = CommerceManager.Instance.GetTradeRouteForCity(order.OriginCity);
				// Land imports count on the route's ExportedThisYear, the same counter that the
				// dock refund lowers and that the storage search reads for the yearly limit.
				if (tradeRouteForCity.ExportedThisYear.ContainsKey(good))
					tradeRouteForCity.ExportedThisYear[good] += boughtQuantity;
				else
					tradeRouteForCity.ExportedThisYear.Add(good, boughtQuantity);
				GlobalAccessor.Level.GoodData[good].ThisYearImportedQuantity += boughtQuantity;

				// Determines if still active
				tradable.Quantity -= boughtQuantity;
				if (tradable.Quantity <= 0) {
					order.ProcessedGoods.Add(good);
				} else {
					logger.LogInfo($"Land trader import: Can still trade {tradable.Good} after trade. Left quantity: {tradable.Quantity}");
				}

				// The unit price is scaled by 0.01, so a buy price of 40 for 60 units costs 24.
				int amt = Mathf.RoundToInt(cost * boughtQuantity * 0.01f);
				MapGameplay inst = MapGameplay.Instance;
				inst.Level.ThisYearTreasuryData.Import += amt;
				inst.Level.LossThisMonth += amt;
				inst.ChangeTreasury(-amt);

				// Since original code is skipped, we need to add this
				CommerceManager.Instance.UpdateGoodNeeds(tradable.Good);
			}
			return false; // Skip original
		}

		[HarmonyPatch(typeof(MerchantBehavior), nameof(MerchantBehavior.ProcessCityImport))]
		[HarmonyPrefix]
		private static bool MerchantBehaviorProcessCityImportPatch(
			TradeOrder order,
			TradeMerchandise tradable,
			StorageBuilding storage
		) {
			var good = tradable.Good;
			int initialQuantity = tradable.Quantity;

			var merch = tradable.ToMerchandise();
			// The reservation made for this trade is released, then up to the tradable's quantity
			// is withdrawn. The withdrawn amount, not the requested one, drives every counter
			// below.
			storage.RemoveStockReservation(merch, true);
			GoodData goodData = GlobalAccessor.Level.GoodData[tradable.Good];
			float sellPrice = GlobalAccessor.Level.GoodImportExportPrice[good].SellPrice * CommerceManager.Instance.RaBlessingExportPriceModifier;
			int exportedQuantity = (int)storage.Withdraw(good, initialQuantity, true).Quantity;

			if (exportedQuantity == 0) {
				logger.LogInfo($"No goods exported because storage probably rejected withdrawal. Good: {good}. exportQty: {exportedQuantity}, quantity: {initialQuantity}");
			}

			CommerceManager.CityTradeRoute tradeRouteForCity = CommerceManager.Instance.GetTradeRouteForCity(order.OriginCity);
			// Goods leaving the city count on the route's ImportedThisYear, which the storage
			// search reads for the yearly limit on that direction.
			if (tradeRouteForCity.ImportedThisYear.ContainsKey(good))
				tradeRouteForCity.ImportedThisYear[good] += exportedQuantity;
			else
				tradeRouteForCity.ImportedThisYear.Add(good, exportedQuantity);
			GlobalAccessor.Level.GoodData[good].ThisYearExportedQuantity += exportedQuantity;

			// Determines if still active
			tradable.Quantity -= exportedQuantity;
			tradable.TradedQuantity += exportedQuantity;
			if (tradable.Quantity <= 0) {
				order.ProcessedGoods.Add(good);
			} else {
				logger.LogInfo($"Land trader export: Can still trade {tradable.Good} after trade. Left quantity: {tradable.Quantity}");
			}

			// Example: a sell price of 50 after the modifier earns 60 for 120 units.
			int amt = Mathf.RoundToInt(sellPrice * exportedQuantity * 0.01f);
			MapGameplay inst = MapGameplay.Instance;
			inst.Level.ThisYearTreasuryData.Exports += amt;
			inst.Level.GainThisMonth += amt;
			inst.ChangeTreasury(amt);

			// Since original code is skipped, we need to add this
			CommerceManager.Instance.UpdateGoodNeeds(tradable.Good);
			return false; // Skip original
		}
	}
}
