/*
 * Patches that adjust bazaar buyers, stored-good totals, walker caps of docks, guilds and
 * gatherers, and work camp spawn timing. Walker caps come from GetAllowedMaxWalkersWithTimeDelay,
 * so they scale with staffing and fall back to one walker every fourth day when understaffed.
 * PostLoadLinkWithWalkerPatch fills the shared idleWalkersOnReload set, which the storage daily
 * postfix later drains.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Pathfinding;
using System.Linq;
using I2.Loc.SimpleJSON;

namespace PANEStorageDeliveryFixes
{
	// Fixes busy bazaars goods disappearing from the city
	// These are compensations for regression bugs as a result of fixing storage scheduling
	public partial class PANEStorageDeliveryFixes {
		[HarmonyPatch(typeof(BazaarBuyerBehavior), nameof(BazaarBuyerBehavior.OnDestinationReached))]
		[HarmonyPrefix]
		private static bool BazaarDestinationBuildingPatch(
			BazaarBuyerBehavior __instance,
			bool ____goingToStorage,
			ref StorageBuilding ____storage
		) {
			if (____goingToStorage) {
				// The storage field is taken from the buyer's destination building before the
				// original handler runs.
				____storage = (StorageBuilding)__instance.DestinationBuilding;
			}
			return true; // run original
		}

		// Stored good totals are counted regardless of workforce
		[HarmonyPatch(typeof(LevelManager), nameof(LevelManager.GetGoodTotalStoredQuantity))]
		[HarmonyPrefix]
		private static bool GetGoodTotalStoredQuantityPatch(ref bool ignoreWorkforce)
		{
			ignoreWorkforce = true;
			return true; // run original
		}

		// Remembers walkers that are idle after loading but still have a destination building
		[HarmonyPatch(typeof(InteractiveBuilding), nameof(InteractiveBuilding.PostLoadLinkWithWalker))]
		[HarmonyPrefix]
		private static bool PostLoadLinkWithWalkerPatch(
			InteractiveBuilding __instance,
			WalkerBehavior walker
		)
		{
			// Boats and carriers are never flagged, even when idle with a destination.
			bool idle = (WalkerMovementMode)walkerMovementMode.GetValue(walker) == WalkerMovementMode.Idle;
			if (
			idle && walker.DestinationBuilding != null && !(walker is BoatBehavior) && !(walker is CarrierBehavior)) {
				logger.LogInfo($"Walker {walker.Type} is idle at {walker.CurrentCoord} but has destination building {walker.DestinationBuilding.Type}.");
				idleWalkersOnReload.Add(walker);
			}
			// Returning false for gatherers skips the original link for them, while all other
			// walkers are linked as usual.
			return walker.Type != WalkerType.Gatherer; // run original
		}

		[HarmonyPatch(
			typeof(BazaarBuilding),
			nameof(BazaarBuilding.CheckBazaarStocks)
		)]
		[HarmonyPrefix]
		private static bool CheckBazaarStocksPatch(BazaarBuilding __instance)
		{
			// Trading allowed only if at least half staffing
			return __instance.CurrentStaffing >= (__instance.MaxStaff / 2);
		}

		[HarmonyPatch(typeof(DockBuilding), nameof(DockBuilding.DailyUpdate))]
		[HarmonyPrefix]
		private static bool DockBuildingDailyUpdatePatch(
			DockBuilding __instance,
			ref int ____maxSimultaneousWalkers,
			ref TradeBoatBehavior ____dockedBoat
		)
		{
			// The dock's cap on simultaneous walkers is reset from staffing each day, with a base
			// of 4.
			____maxSimultaneousWalkers = GetAllowedMaxWalkersWithTimeDelay(__instance, 4);
			return true; // run original
		}

		[HarmonyPatch(typeof(GuildBuilding), nameof(GuildBuilding.CheckWalkerSpawning))]
		[HarmonyPrefix]
		private static bool GuildBuildingCheckWalkerSpawningPatch(
            GuildBuilding __instance
        )
		{
			// The guild worker cap is reset from staffing before each spawn check, with a base of
			// 4.
			__instance.MaximumGuildWorkers = GetAllowedMaxWalkersWithTimeDelay(__instance, 4);
			return true;
		}

		[HarmonyPatch(typeof(GathererBuilding), nameof(GathererBuilding.CheckWalkerSpawning))]
		[HarmonyPrefix]
		private static bool GathererBuildingCheckWalkerSpawningPatch(
			GathererBuilding __instance,
			bool ____walkerSpawning,
			HashSet<WalkerBehavior> ____spawnedWalkers,
			float ____gathererCapacity
		)
		{
			// Sets the cap from staffing with a base of 3, then repeats the spawn checks here and
			// always returns false. There is no spawn without workforce access or sufficient
			// staff, or while spawning. There is also none once stock plus the loads of walkers
			// already out reaches capacity; example: 80 stored and 2 walkers × 10 against a
			// maximum of 100 blocks it. There is none at the cap, and otherwise the hunting or
			// collectible check decides.
			__instance.MaximumGatherers = GetAllowedMaxWalkersWithTimeDelay(__instance, 3);
			if (!__instance.HasWorkforceAccess || !__instance.HasSufficientStaff || ____walkerSpawning) {
				return false;
			}
			var spawnedWalkerCount = (int)getSpawnedWalkerCountMethod.Invoke(__instance, new object[] { });
			if (__instance.Stock.Quantity + spawnedWalkerCount * ____gathererCapacity >= __instance.MaximumCapacity) {
				return false;
			}
			if (spawnedWalkerCount >= __instance.MaximumGatherers) {
				return false;
			}
			if (
				__instance.IsHunter 
				? (bool)checkWalkerSpawningHuntingMethod.Invoke(__instance, new object[] {})
				: (bool)checkWalkerSpawningCollectibleMethod.Invoke(__instance, new object[] { })
			) {
				__instance.SpawnWalker();
			}
			return false;
		}

		// Spawn delay scales with the maximum staff of the work camp
		[HarmonyPatch(typeof(WorkCampBuilding), "ResetSpawnDelay")]
		[HarmonyPrefix]
		private static bool WorkCampBuildingResetSpawnDelayPatch(
			WorkCampBuilding __instance,
			ref int ____spawnDelay
		)
		{
			// Example: an interval of 5 and 6 maximum staff give a delay of 30.
			____spawnDelay = WorkforceManager.Instance.Settings.WalkerSpawnInterval * __instance.MaxStaff;
			return false; // skips original
		}

		// Each day the delay shrinks by the current staffing
		[HarmonyPatch(typeof(WorkCampBuilding), nameof(WorkCampBuilding.DailyUpdate))]
		[HarmonyPostfix]
		private static void WorkCampBuildingDailyUpdate(
			WorkCampBuilding __instance,
			ref int ____spawnDelay
		)
		{
			// Each day subtracts staffing minus one, so a single worker leaves the delay unchanged
			// and 6 workers lower it by 5. It never goes below 0.
			____spawnDelay = Mathf.Max(0, ____spawnDelay - __instance.CurrentStaffing + 1);
		}
	}
}
