using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;


namespace PANEFarmIndustryFix
{
	[BepInPlugin(ModGUID, ModName, VersionString)]
	public class PANEFarmIndustryFix : BaseUnityPlugin
	{
		private const string ModGUID = "PANE.Farm.Industry.Fix";
		private const string ModName = "PANEFarmIndustryFix";
		private const string VersionString = "1.0.1";
		private static ManualLogSource logger;
		private void Awake()
		{
			logger = base.Logger;
			logger.LogInfo($"Plugin {ModName} is loaded!");
			// This patches every Harmony-attributed method declared in this class.
			Harmony.CreateAndPatchAll(typeof(PANEFarmIndustryFix));
			logger.LogInfo($"{ModName} applied!");
		}
		// Replace `LevelManager.GetFarmRequiringLaborer()` to skip the farms that are not producing.
		[HarmonyPatch(typeof(LevelManager), "GetFarmRequiringLaborer")]
		[HarmonyPrefix]
		static bool ApplyGetFarmRequiringLaborerPatch(
			LevelManager __instance, ref NileFarmBuilding __result,
			CellCoord fromCoord
		)
		{
			// While fields are closed no farm is offered, and the original method never runs.
			if (!TimeManager.Instance.AreFieldsOpen())
			{
				__result = null;
				return false;
			}
			int nearestDistance = int.MaxValue;
			NileFarmBuilding nearestFarm = null;
			foreach (NileFarmBuilding nileFarm in __instance.NileFarms)
			{
				// skip the not active farms
				if (nileFarm.WaitingForLaborer && nileFarm.TimeSinceLastWalker > 1 
						&& GlobalAccessor.Level.AreRoadsConnected(fromCoord, nileFarm.SpawnPoint, true)
						&& nileFarm.IsActive
						)
				{
					int distance = Isometric.Distance(fromCoord, nileFarm.SpawnPoint);
					// Using <= means that on equal distances the farm later in NileFarms wins.
					if (distance <= nearestDistance)
					{
						nearestDistance = distance;
						nearestFarm = nileFarm;
					}
				}
			}
			__result = nearestFarm;
			return false;
		}

		private static StorageBuilding GetTargetStorageBuilding(Building originBuilding, Good good)
		{

			CellCoord spawnPoint = originBuilding.SpawnPoint;
			LevelMap level = GlobalAccessor.Level;
			// Candidates are sorted nearest first, so the first storage that accepts the good is
			// the closest one.
			List<StorageBuilding> candidates = (from s in level.GetStoredBuildings<StorageBuilding>(false)
																		where IsValidCandidateBuilding(s) && level.AreRoadsConnected(spawnPoint, s.SpawnPoint, true)
																		orderby Isometric.Distance(spawnPoint, s.SpawnPoint)
																		select s).ToList();

			StorageBuilding result = null;
			foreach (StorageBuilding storageBuilding in candidates)
			{
				// Food may go to any storage, including granaries. Other goods skip granaries.
				// With no match the result stays null.
				if (Merchandise.IsFood(good))
				{
					if (!storageBuilding.CanAcceptGoods(good))
					{
						continue;
					}
					result = storageBuilding;
					break;
				}
				else
				{
					if (!storageBuilding.IsGranary && storageBuilding.CanAcceptGoods(good))
					{
						result = storageBuilding;
						break;
					}
				}
			}
			return result;
		}
		static bool IsValidCandidateBuilding(Building b)
		{
				// The cheat skips the staffing check, but a valid spawn point is still required.
				if (CheatManager.IgnoreWorkforce) return b.SpawnPoint != CellCoord.Invalid;
				if (b.HasWorkforceAccess && b.HasSufficientStaff)
				{
					return b.SpawnPoint != CellCoord.Invalid;
				}
				return false;


		}
		/* do not spawn a delivery walker for livestock while that good is disabled
		 */
		[HarmonyPatch(typeof(NileFarmBuilding), "SpawnDeliveryWalker")]
		[HarmonyPatch(typeof(MeadowFarmBuilding), "SpawnDeliveryWalker")]
		[HarmonyPrefix]
		static bool SpawnDeliveryWalkerPatch(
			ref Good good
		)
		{
			// Only livestock is held back. Returning false skips the original spawn for that call.
			if (CommerceManager.Instance.DisableGoods.Contains(good) && good == Good.Livestock)
			{
				return false;
			}
			return true;
		}
		/* bugfix: carriers know how to find target granary but not other available buildings
		 */
		[HarmonyPatch(typeof(CarrierBehavior), "ComputeAndUpdateDestinationBuilding")]
		[HarmonyPostfix]
		static void ComputeAndUpdateDestinationBuildingPatch(
			CarrierBehavior __instance,	WalkerMovementMode ____movementMode
		)
		{
			Building origin = __instance.OriginBuilding;
			// This runs after the game's own search and only fills in a destination when an idle
			// farm carrier was left without one.
			if (____movementMode == WalkerMovementMode.Idle
					&& __instance.DestinationBuilding == null
					&& (origin is NileFarmBuilding || origin is MeadowFarmBuilding)
				 )
			{
				logger.LogInfo("ComputeAndUpdateDestinationBuildingPatch: Idle walker is from farm building");
				Good good = __instance.Delivery.Type;
				StorageBuilding targetBuilding = GetTargetStorageBuilding(origin, good);
				if (targetBuilding != null)
				{
					logger.LogInfo("Found a target building for farm walker");
					__instance.DestinationBuilding = targetBuilding;
					__instance.ChangeDestination(targetBuilding.SpawnPoint, false, false, false, targetBuilding);
				}

			}
		}

		/* patch NileFarmBuilding and MeadowFarmBuilding
		 * "DailyUpdate" method     : update irrigation animations from irrigation statuses
		 * "Initialize" method      : create animation layer for irrigated fields in nile and meadow farms
		 */
		private static readonly string farmIrrigationSprite = Sprites.waterFarm;
		/// <summary>
		/// The sprite data is decoded once, when the class is first used.
		/// </summary>
		private static readonly byte[] farmIrrigationImageData = Convert.FromBase64String(farmIrrigationSprite);

		[HarmonyPatch(typeof(NileFarmBuilding), "Initialize")]
		[HarmonyPatch(typeof(MeadowFarmBuilding), "Initialize")]
		[HarmonyPostfix]
		static void ApplyFarmInitializePatch(object __instance,
		ref SpriteRenderer ____groundRenderer)
		{
			try
			{
				GameObject farmland;
				if (__instance is MeadowFarmBuilding) farmland = ____groundRenderer.gameObject.transform.parent?.gameObject;  //we want the root of Farmland. "Nile land" is just the one in the AutomaticAnimations child.
				else farmland = ____groundRenderer.gameObject;

				if (farmland == null || ____groundRenderer == null)
				{
					Debug.LogWarning("Parent GameObject or SpriteRenderer is null.");
					return;
				}

				// Initialize can run more than once for the same farm, and this check on direct
				// child names stops a second irrigated layer being added.
				if (!farmland.transform.Cast<Transform>().Any(child => child.name.Contains("Irrigated")))
				{
					SpriteRenderer irrigatedRenderer = null;
					// LoadImage resizes the texture to the decoded image.
					Texture2D texture = new Texture2D(2, 2); //The starting size is irrelevant.
					texture.name = "Irrigated";
					ImageConversion.LoadImage(texture, farmIrrigationImageData, false);
					if (__instance is NileFarmBuilding)
					{
						GameObject container = new GameObject("Irrigated");
						container.transform.SetParent(farmland.transform);
						container.transform.position = farmland.transform.position;
						container.transform.localScale = farmland.transform.localScale;
						container.transform.rotation = farmland.transform.rotation;
						irrigatedRenderer = container.AddComponent<SpriteRenderer>();
						// The bottom-centre pivot and the ground sprite's pixelsPerUnit make the
						// overlay line up and scale with the field it covers.
						Sprite newIrrigatedSprite =
																	Sprite.Create(
																		texture,
																		new Rect(0, 0, texture.width, texture.height),
																		new Vector2(0.5f, 0),
																		____groundRenderer.sprite.pixelsPerUnit
																	);
						irrigatedRenderer.sprite = newIrrigatedSprite;
						irrigatedRenderer.sprite.name = texture.name;
						irrigatedRenderer.sortingOrder = 0; //This will be the order that comes into play after all the other layers in the gameObject get generated and loaded, somewhere between the layers "10" and "20".
					}
					if (__instance is MeadowFarmBuilding)
					{
						//This is what gets Meadows to appear at all.
						//Clone the ground renderer's object and give it the irrigated sprite.
						GameObject irrigatedClone = UnityEngine.Object.Instantiate(____groundRenderer.gameObject, farmland.transform);
						
						irrigatedClone.transform.SetSiblingIndex(____groundRenderer.gameObject.transform.GetSiblingIndex()); //Just placing the irrigatedClone animator object in the hierarchy in exactly the same place as its original animator object. Not too important.

						irrigatedClone.name = "Irrigated";

						irrigatedRenderer = irrigatedClone.GetComponent<SpriteRenderer>();
						Sprite newIrrigatedSprite =
																	Sprite.Create(
																		texture,
																		new Rect(0, 0, texture.width, texture.height),
																		new Vector2(0.5f, 0f),
																		irrigatedRenderer.sprite.pixelsPerUnit
																	);
						irrigatedRenderer.sprite = newIrrigatedSprite;
						irrigatedRenderer.sprite.name = texture.name;
					}




					// This is set after the meadow clone is made, so the clone keeps the ground
					// renderer's old order while the ground drops below the irrigated layer.
					____groundRenderer.sortingOrder = -1;
				}
			}
			catch (Exception ex)
			{
				Debug.LogWarning("Unable to load " + MethodBase.GetCurrentMethod().Name + "\n" + ex.StackTrace);
			}

		}
		[HarmonyPatch(typeof(NileFarmBuilding), "DailyUpdate")]
		[HarmonyPatch(typeof(MeadowFarmBuilding), "DailyUpdate")]
		[HarmonyPostfix]
		private static void ApplyFarmIrrigationPatch(IHaveFertility __instance,
			ref SpriteRenderer ____groundRenderer)
		{
			try
			{
				// Meadow farms keep the layer under the parent of the ground renderer and Nile
				// farms under the renderer itself, matching Initialize. A missing "Irrigated"
				// child or parent throws, and the catch only logs it.
				Transform transform = ((__instance is MeadowFarmBuilding) ? ____groundRenderer.gameObject.transform.parent?.gameObject : ____groundRenderer.gameObject).transform;
				transform.Find("Irrigated").gameObject.SetActive(__instance.Irrigated);
			}
			catch (Exception ex)
			{
				Debug.LogWarning("Unable to load " + MethodBase.GetCurrentMethod().Name + "\n" + ex.StackTrace);
			}

		}
		/* hack-fix wrong sprite layering for individual ditch tiles
		 *
		 * game layers them oddly due to layering being calculated from footprint, which works okay for
		 * everything but zig-zag diagonal tiles and angle elbow ditches
		 *
		 * we check each RecomputeSprite call to see if it's on grass or dirt and move the layering down
		 */
		[HarmonyPatch(typeof(IrrigationDitch), "RecomputeSprite")]
		[HarmonyPostfix]
		static void ApplyRecomputeSpritePatch(ref IrrigationDitch __instance)
		{
			try
			{
				SpriteRenderer spriteRenderer = __instance.transform.GetComponent<SpriteRenderer>();
				Cell cell = GlobalAccessor.Level.GetCell(__instance.SouthCornerCell);
				// Ditches on dirt or grass are pushed below other sprites. Other terrain keeps the
				// order the game computed.
				if (spriteRenderer != null)
					if (cell.Terrain == TerrainType.Dirt || cell.Terrain == TerrainType.Grass)
						spriteRenderer.sortingOrder = -1;
			}
			catch (Exception ex)
			{
				Debug.LogWarning("Unable to load " + MethodBase.GetCurrentMethod().Name + "\n" + ex.StackTrace);
			}
		}
		/*
		 * Patch to allow us to filter SpriteRenderers by multiple channels
		 */
		[HarmonyPatch(typeof(SpritePatternSelector), "GetMatchingSprites", new Type[] { typeof(List<SpritePatternSelector.SPSPair>), typeof(RenderSettingContext) })]
		[HarmonyPostfix]
		private static void ApplyGetMatchingSpritesPatch(ref RenderSettingContext context, ref List<Sprite> __result)
		{
			try
			{
				// Only "_b" patterns are narrowed. For example, pattern "_b2" keeps a sprite named
				// "x_b2_y" but drops "x_b20". The list may end up empty.
				if (context != null && context.CustomPattern != null && context.CustomPattern.StartsWith("_b"))
				{
					List<Sprite> matchingSprites = new List<Sprite>();
					foreach (Sprite sprite in __result)
					{
						if (sprite != null && sprite.name.Contains(context.CustomPattern + "_"))
							matchingSprites.Add(sprite);
					}
					__result = matchingSprites;
				}
			}
			catch (Exception ex)
			{
				Debug.LogWarning($"Unable to load {MethodBase.GetCurrentMethod().Name}\n{ex}");
			}
		}

		/*Update fishing wharf's activation depending on if we can eat the fish*/
		[HarmonyPatch(typeof(WharfBuilding), "DailyUpdate")]
		[HarmonyPrefix]
		static bool FishingWharfActivationPatch(
			WharfBuilding __instance
		)
		{
			// This checks the fish setting on every daily update and then returns true so the
			// original DailyUpdate still runs.
			if (__instance.Type == BuildingType.Fisherman)
				if (CommerceManager.Instance.DisableGoods.Contains(Good.Fish)) __instance.DeactivateBuilding(true);
				else __instance.TryActivateBuilding(true);
			return true;
		}

		/* Update waterway activation when activated/deactivated
		 * to update the linked water source if necessary
		 */
		[HarmonyPatch(typeof(WaterLift), "ActivateBuilding")]
		[HarmonyPatch(typeof(WaterLift), "DeactivateBuilding")]
		[HarmonyPostfix]
		static void WaterLiftActivationPatch(ref WaterLift __instance)
		{
			// The linked water source is recomputed after each activation change so it follows the
			// lift's new state.
			__instance.RecomputeLinkedWaterSource();
		}
		/* When a WaterLift gets paused, deactivate it as well.
		 */

		[HarmonyPatch(typeof(InteractiveBuilding), "PauseBuilding")]
		[HarmonyPostfix]
		static void WaterLiftPauseBuildingPatch(
			ref InteractiveBuilding __instance
		)
		{
			// This runs for every paused building, but only water lifts are deactivated.
			if (__instance.Type == BuildingType.WaterLift && __instance.IsPaused)
				__instance.DeactivateBuilding(false);
		}
		/* Skip the default "Building.MouseHoverIn" behaviour for WaterLifts while the OffroadWaterliftOff option is disabled.
		 * - Maintain the default behavior for all other buildings.
		 */
		[HarmonyPatch(typeof(Building), "MouseHoverIn")]
		[HarmonyPrefix]
		static bool WaterLiftHoverInfoPatch(Building __instance)
		{
			// Returning false suppresses the hover info for water lifts only while the option is
			// off.
			if (__instance.Type == BuildingType.WaterLift && !GlobalAccessor.PlayerOptions.Gameplay.OffroadWaterliftOff)
				return false;
			return true;
		}
		/* Takes the BuildingType.WaterLift's animation and dynamically changes its continuous state to reflect its
		 * rotation index.  The most realistic way to spin the Water Wheel.
		 */
		
		private static FieldInfo buildingSpineAnimationField =
				typeof(Building).GetField("_buildingSpineAnimation", BindingFlags.Instance | BindingFlags.NonPublic);
		private static Dictionary<int, int> waterLiftAnimationIndex = new Dictionary<int, int>()
		{
			{0,2},{1,4},{2,3},{3,1}
		};
		[HarmonyPatch(typeof(WaterLift), "ToggleAnimation")]
		[HarmonyPrefix]
		static bool WaterLiftAnimationFix(
			WaterLift __instance,
			bool isOn
		)
		{
			// The Spine animation name is changed only while the active animation is switched off.
			// Returning false skips the original ToggleAnimation, so the object is shown only when
			// isOn and the lift has water access.
			if (!__instance.ActiveAnimation.activeSelf) //Are we "deactivated"?
			{
				var buildingSpineAnimation = (Spine.Unity.SkeletonAnimation)buildingSpineAnimationField.GetValue(__instance);
				// Maps RotationIndex 0 to 3 to the animation number, and any other index throws.
				// For example, rotation 1 maps to 4, which the "00" format turns into
				// "04_Working".
				int animationIndex = waterLiftAnimationIndex[__instance.RotationIndex];
				buildingSpineAnimation.AnimationName = $"{animationIndex:00}_Working";
			}
			__instance.ActiveAnimation.SetActive(isOn && __instance.HasWaterAccess);
			return false;
		}

		/* Deserialization update
		 * - This Initialize prefix method stores the deserialized MeadowFarm CurrentState before initialization.
		 */
		[HarmonyPatch(typeof(MeadowFarmBuilding), "Initialize")]
		[HarmonyPrefix]
		static bool MeadowFarmBuildingInitializePrefix(
			MeadowFarmBuilding __instance,
			FarmAnimationState ____currentState
		)
		{
			if (GlobalAccessor.DeserializationStep)
			{
				logger.LogInfo($"Setting deserialized states for meadow farm ID: {__instance.SerializationGuid}");
				loadedAnimationStates[__instance.SerializationGuid] = ____currentState;
			}
			return true;
		}
		/* Deserialization update
		 * - This Initialize postfix method restores the deserialized MeadowFarm CurrentState after initialization.
		 */

		[HarmonyPatch(typeof(MeadowFarmBuilding), "Initialize")]
		[HarmonyPostfix]
		static void MeadowFarmBuildingInitializePostfix(
			MeadowFarmBuilding __instance,
			ref FarmAnimationState ____currentState
		)
		{
			if (GlobalAccessor.DeserializationStep)
			{
				logger.LogInfo($"Getting deserialized states for meadow farm ID: {__instance.SerializationGuid}");
				// The prefix got the field by value before the original Initialize ran, so this
				// restores that saved state. The indexer throws KeyNotFoundException if no state
				// was stored for this Guid.
				____currentState = loadedAnimationStates[__instance.SerializationGuid];
				// These private methods are found by name through reflection. If one is renamed,
				// GetMethod returns null and Invoke throws. ChangeAnimationState is called last,
				// after the game object, fields display and position match the restored state.
				__instance.GetType().GetMethod("AssignCurrentAnimationGameObject", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, new object[0]);
				__instance.GetType().GetMethod("UpdateFieldsDisplay", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, new object[0]);
				__instance.GetType().GetMethod("UpdateAnimationPosition", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, new object[0]);
				__instance.GetType().GetMethod("ChangeAnimationState", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, new object[] { ____currentState });
			}
		}
		/// <summary>
		/// States are stored per SerializationGuid and overwritten on each load. Nothing here
		/// removes entries.
		/// </summary>
		private static Dictionary<Guid, FarmAnimationState> loadedAnimationStates = new Dictionary<Guid, FarmAnimationState>();
	}
}
