/*
 * Plugin entry point that applies every Harmony patch in the class and loads walker limits and the
 * debt guard from ModConfigs.json, one folder above the game's data folder. It holds the shared
 * state that the other patch files read: the logger, cached reflection handles for private game
 * members, the idle-walker set and the configured limits. The patches read these static fields at
 * call time, so values loaded after patching still apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;
using Pathfinding;
using System.Linq;
using I2.Loc.SimpleJSON;

namespace PANEStorageDeliveryFixes
{
	[BepInPlugin(ModGUID, ModName, VersionString)]
	public partial class PANEStorageDeliveryFixes : BaseUnityPlugin
	{
		// Constants from BepInExPlugin class
		private const string ModGUID = "PANEStorageDeliveryFixes";
		private const string ModName = "PANE_StorageDeliveryFixes";
		private const string VersionString = "0.0.1";
		/// <summary>
		/// Set in Awake, and every patch logs through it.
		/// </summary>
		private static ManualLogSource logger;

		/// <summary>
		/// Reflection handles are looked up once, when the class is initialised.
		/// </summary>
		private static FieldInfo carrierSpawnCountField = typeof(StorageBuilding).GetField("_carrierSpawnedCount", BindingFlags.NonPublic | BindingFlags.Instance);
		private static FieldInfo walkerMovementMode = AccessTools.Field(typeof(WalkerBehavior), "_movementMode");

		/// <summary>
		/// Filled after loading by PostLoadLinkWithWalkerPatch and drained by the storage daily
		/// postfix.
		/// </summary>
		private static HashSet<WalkerBehavior> idleWalkersOnReload = new HashSet<WalkerBehavior>();

		/// <summary>
		/// These defaults apply without a config file, which clamps delivery walkers to 1 to 2 and
		/// getting walkers to 2 to 4.
		/// </summary>
		private static int StorageYardMaxDeliveryWalkers = 2;
		private static int StorageYardMaxGettingWalkers = 4;
		private static bool PreventImportOnBroke = true;

		// InteractiveBuilding private methods
		private static MethodInfo getSpawnedWalkerCountMethod = typeof(InteractiveBuilding).GetMethod("GetSpawnedWalkerCount", BindingFlags.NonPublic | BindingFlags.Instance);
		// GathererBuilding private methods
		private static MethodInfo checkWalkerSpawningHuntingMethod = typeof(GathererBuilding).GetMethod("CheckWalkerSpawning_Hunting", BindingFlags.NonPublic | BindingFlags.Instance);
		private static MethodInfo checkWalkerSpawningCollectibleMethod = typeof(GathererBuilding).GetMethod("CheckWalkerSpawning_Collectible", BindingFlags.NonPublic | BindingFlags.Instance);

		private void Awake()
		{
			// Provides a global access to this Logger,
			// Others can also access this logger via Logger.LogInfo();
			logger = Logger;

			// Plugin startup logic
			logger.LogInfo($"Plugin {ModGUID} is loaded!");

			Harmony.CreateAndPatchAll(typeof(PANEStorageDeliveryFixes));

			string jsonPath = System.IO.Path.Combine(Application.dataPath, "../ModConfigs.json");
			if (File.Exists(jsonPath)) {
				try {
					string jsonString = File.ReadAllText(jsonPath);
					JSONNode config = JSON.Parse(jsonString);
					// Example: a StorageYardMaxGettingWalkers of 9 becomes 4, a value of 1 becomes
					// 2, and 0 keeps 4.
					StorageYardMaxDeliveryWalkers = ClampDefaultMax(config["StorageYardMaxDeliveryWalkers"].AsInt, 1, 2);
					StorageYardMaxGettingWalkers = ClampDefaultMax(config["StorageYardMaxGettingWalkers"].AsInt, 2, 4);
					// A missing key keeps the debt guard on.
					JSONNode preventImportOnBrokeJson = config["PreventImportOnBroke"];
					PreventImportOnBroke = string.IsNullOrEmpty(preventImportOnBrokeJson.Value) || preventImportOnBrokeJson.AsBool;

					// Backwards compatibility
					JSONNode oldOrigConfigJson = config["UseOriginalStorageYardWalkerCount"];
					// When the legacy flag is true, it overrides both limits with 1 and 2.
					bool oldOrigConfig = !string.IsNullOrEmpty(oldOrigConfigJson.Value) && oldOrigConfigJson.AsBool;
					StorageYardMaxDeliveryWalkers = oldOrigConfig ? 1 : StorageYardMaxDeliveryWalkers;
					StorageYardMaxGettingWalkers = oldOrigConfig ? 2 : StorageYardMaxGettingWalkers;
				} catch (Exception) {
					// Any read or parse error keeps the values already set, so keys read before
					// the failure stay applied.
					logger.LogInfo("Invalid ModConfigs.json file. Ensure that file format is a valid JSON.");
				}
			}

			logger.LogInfo($"StorageYardMaxDeliveryWalkers: {StorageYardMaxDeliveryWalkers}, StorageYardMaxGettingWalkers: {StorageYardMaxGettingWalkers}");
			logger.LogInfo($"PreventImportOnBroke: {PreventImportOnBroke}");


			logger.LogInfo($"PANEStorageDeliveryFixes applied!");
		}

		[HarmonyPatch(typeof(StorageBuilding), nameof(StorageBuilding.OnWalkerRemoveCallback))]
		[HarmonyPrefix]
		private static bool StorageBuildingOnWalkerRemoveCallbackPatch(ref HashSet<WalkerBehavior> ____spawnedWalkers, WalkerBehavior walker)
		{
			// Returning false skips the game's removal callback for walkers this storage does not
			// hold, so it runs only for its own walkers.
			return ____spawnedWalkers.Contains(walker);
		}

		[HarmonyPatch(typeof(InteractiveBuilding), nameof(InteractiveBuilding.OnWalkerRemoveCallback))]
		[HarmonyPrefix]
		private static bool InteractiveBuildingOnWalkerRemoveCallbackPatch(ref HashSet<WalkerBehavior> ____spawnedWalkers, WalkerBehavior walker)
		{
			// The same guard applies to every InteractiveBuilding's removal callback.
			return ____spawnedWalkers.Contains(walker);
		}

		[HarmonyPatch(typeof(CarrierBehavior), nameof(CarrierBehavior.StartDeserializationFrom))]
		[HarmonyPostfix]
		private static void CarrierBehaviorStartDeserializationFromPatch(CarrierBehavior __instance, ref Seeker ____seeker)
		{
			
			// After loading, a carrier fetching a maximum from storage gets bit 0 set in its
			// seeker's traversable tags, so its paths may use cells tagged 0.
			if (__instance.GettingMaximumFromStorage > 0) {
				____seeker.traversableTags |= (1 << 0); // sets tag 0
			}
		}
    }
}
