/*
 * Harmony patches, installed from Awake, change how monuments are built and drawn. ModConfigs.json
 * beside the data folder sets the off-road construction and off-road work-camp-to-storage flags,
 * and those flags gate the road-connection prefixes and the pathfinding flags written onto
 * monument walker Seekers. Each time a map becomes ready, clones of the rock pusher and delivery
 * man prefabs are rebuilt, and storage deliveries to monuments spawn these clones instead of the
 * stock walkers. Other prefixes and postfixes move pyramid and grand tomb sprites and swap in
 * cached PNG overrides. Royal tomb lamp stock is saved beside each save as a .ext JSON file and
 * read back once LoadMap has recorded the path and the map-ready callback runs.
 */
using System;
using System.IO;
using System.Collections.Generic;

using UnityEngine;
using Pathfinding;
using HarmonyLib;
using I2.Loc;
using I2.Loc.SimpleJSON;
using BepInEx;
using BepInEx.Logging;
using System.Reflection;
using System.Linq;
using System.Diagnostics;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Utils;

namespace PANEMonumentConstructionFixes
{
    /// <summary>
    /// BepInEx creates this component and calls Awake, which reads the config and installs every
    /// patch in the class.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class PANEMonumentConstructionFixes : BaseUnityPlugin
    {
        private const string ModGUID = "PANEMonumentConstructionFixes";
        private const string ModName = "PANE.MonumentConstructionFixes";
        private const string VersionString = "1.0.2";

        /// <summary>
        /// Set in Awake from the plugin's Logger so the static patch methods can write to it.
        /// </summary>
        private static BepInEx.Logging.ManualLogSource logger;

        /// <summary>
        /// Private copies of the stock rock pusher and delivery man prefabs, rebuilt on each map
        /// ready and used by SpawnDeliveryForMonumentPatch; they stay null until the first
        /// map-ready callback.
        /// </summary>
        private static GameObject monumentRockPusherPrefab;
        private static GameObject monumentDeliveryManPrefab;

        /// <summary>
        /// Defaults to true; Awake may replace it from ModConfigs.json. The road and Seeker patches
        /// check it before changing anything.
        /// </summary>
        private static bool enableOffRoadMonumentConstruction = true;
        /// <summary>
        /// Reflection handle for the private _monument field, read in ComputeSpriteForCellPatch to
        /// reach the Monument that owns a floor step.
        /// </summary>
        private static FieldInfo monumentField = typeof(AMonumentStep<MonumentStepFloorData>).GetField("_monument", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Private ComputeExternalTransitionMask, invoked by ComputeSpriteForCellPatch to build the
        /// transition string for a cell.
        /// </summary>
        private static MethodInfo computeExternalTransitionMaskMethod = typeof(MonumentStepFloor).GetMethod("ComputeExternalTransitionMask", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Read only in ApplyAreRoadsConnectedPatch, and only after off-road construction has been
        /// found enabled.
        /// </summary>
        private static bool enableOffRoadWorkCampToStorage = false;
        /// <summary>
        /// Path given to the last successful LoadMap; LoadAdditionalGameState appends .ext to it
        /// and then clears it.
        /// </summary>
        private static string lastSavePath = "";

        private static bool fixPyramidWorkerPositions = false;
        /// <summary>
        /// Override sprites keyed by texture name; a null entry records that no PNG exists, so each
        /// name is checked on disk once.
        /// </summary>
        private static Dictionary<string, Sprite> overriddenMonumentSprites = new Dictionary<string, Sprite>();

        private void Awake()
        {
            logger = Logger;
            logger.LogInfo("Plugin " + ModName + " is loaded!");

            // ModConfigs.json sits one level above the Unity data folder. Without the file every
            // flag keeps its field initializer.
            var modConfigsPath = System.IO.Path.Combine(Application.dataPath, "../ModConfigs.json");
            if (File.Exists(modConfigsPath))
            {
                try
                {
                    var modConfigsJson = File.ReadAllText(modConfigsPath);
                    // If parsing or a lookup throws, the catch below logs it and any flag not yet
                    // assigned keeps its default.
                    JSONNode node = JSON.Parse(modConfigsJson);

                    // A key with an empty value leaves EnableOffRoadMonumentConstruction true and
                    // EnableOffRoadWorkCampToStorage false; only an explicit value changes either
                    // of them.
                    var offRoadConstructionJson = node["EnableOffRoadMonumentConstruction"];
                    var offRoadWorkCampToStorageJson = node["EnableOffRoadWorkCampToStorage"];
                    
                    // default to true
                    enableOffRoadMonumentConstruction = string.IsNullOrEmpty(offRoadConstructionJson.Value) || offRoadConstructionJson.AsBool;
                    // default to false, to avoid freezes on existing saves
                    enableOffRoadWorkCampToStorage = !string.IsNullOrEmpty(offRoadWorkCampToStorageJson.Value) && offRoadWorkCampToStorageJson.AsBool;

                    fixPyramidWorkerPositions = node["FixPyramidWorkerPositions"].AsBool;
                }
                catch (Exception)
                {
                    logger.LogInfo("Invalid ModConfigs.json file. Ensure that file format is a valid JSON.");
                }
            }

            logger.LogInfo($"Off road monument construction: {enableOffRoadMonumentConstruction}");
            logger.LogInfo($"Off road work camp to storage: {enableOffRoadWorkCampToStorage}");

            // Registers every method here that carries a HarmonyPatch attribute;
            // ApplyConnectedByRoadPatch has none and runs only through the three
            // AreConnectedByRoad prefixes.
            Harmony.CreateAndPatchAll(typeof(PANEMonumentConstructionFixes));
            logger.LogInfo($"{ModName} applied!");
        }

        #region AreRoadsConnected missing override

        // reference to original patched method
        // NOTE: the signature changes whenever the game updates, so it's best to find the actual method calls
        // so fixes should still work in future updates
        [HarmonyPatch(typeof(LevelMap), "AreRoadsConnected", new Type[] { typeof(CellCoord), typeof(CellCoord), typeof(bool) })]
        [HarmonyPrefix]
        private static bool ApplyAreRoadsConnectedPatch(LevelMap __instance, ref CellCoord roadA, ref CellCoord roadB, ref bool __result)
        {   
            // Returning true lets the stock AreRoadsConnected run; returning false skips it and
            // the caller receives __result. With off-road construction off, the stock check always
            // runs.
            bool runOriginalMethod = true;
            if (!enableOffRoadMonumentConstruction) return runOriginalMethod;

            // if workcamp->storage is not patched then stick to original patch logic
            if (!enableOffRoadWorkCampToStorage) 
            {   
                // stock code is checking both road cells for null, before checking for nullref. Weird.
                Cell cellA = __instance.GetCell(roadA);
                // One monument cell on either side is enough: a storage cell paired with a
                // monument cell gets true without the stock check, while two ordinary buildings
                // still go through it.
                Cell cellB = __instance.GetCell(roadB);

                // Bypass original checks if one of the cells is a monument
                if ((cellA != null && cellA.Building != null && cellA.Building.Category == Sector.Monument) 
                    || (cellB != null && cellB.Building != null && cellB.Building.Category == Sector.Monument))
                {
                    __result = true;
                    runOriginalMethod = false;
                }

                return runOriginalMethod;
            }
            
            // if work camp->storage road check override is enabled
            // then add a few additional overrides

            // apply additional overrides for AreRoadsConnected() calls from work camp->storage logic
            var callerFrame = new StackFrame(2, false);
            // Frame 0 is this prefix and frame 1 the patched method, so frame 2 is the code that
            // asked whether the roads connect; only its method name is used.
            var methodName = callerFrame.GetMethod().Name;
            
            // Matching is by substring of the caller's name. In this branch monument cells get no
            // special treatment: a caller outside this list always runs the stock check.
            if (methodName.Contains("ComputeMonument")
                || methodName.Contains("GetNoGuild")
                || methodName.Contains("GetGoodStored")
                || methodName.Contains("GetWoodForCarpenters")
                || methodName.Contains("GetPyramidGoodStored")
                || methodName.Contains("GetNoWorkCamp")
                )
            {
                __result = true;
                runOriginalMethod = false;
            }

            return runOriginalMethod;
        }
        #endregion

        #region OnMapReady prefab update

        [HarmonyPatch(typeof(LevelManager), "OnMapReadyCallback")]
        [HarmonyPostfix]
        private static void OnMapReadyCallbackPatch()
        {   
            logger.LogInfo("OnMapReadyCallback: Modifying prefabs for monument walkers");

            // update prefabs for new map generation
            if (monumentDeliveryManPrefab != null) GameObject.Destroy(monumentDeliveryManPrefab);
            if (monumentRockPusherPrefab != null) GameObject.Destroy(monumentRockPusherPrefab);

            // The previous map's clones are destroyed before new ones are made, so at most one
            // pair exists and deliveries use clones of the current LevelManager's prefabs.
            monumentRockPusherPrefab = GameObject.Instantiate(LevelManager.Instance.RockPusherPrefab);
            monumentDeliveryManPrefab = GameObject.Instantiate(LevelManager.Instance.DeliveryManPrefab);

            var rockPusherWalker = monumentRockPusherPrefab.GetComponent<WalkerBehavior>();
            // Instantiating the prefab can put its WalkerBehavior into AllWalkers; the clones are
            // templates rather than live walkers, so they are taken out of that list.
            if (WorkforceManager.Instance.AllWalkers.Contains(rockPusherWalker))
            {
                logger.LogInfo("Removing monumentRockPusherPrefab from AllWalkers");
                WorkforceManager.Instance.AllWalkers.Remove(rockPusherWalker);
            }

            var deliveryManWalker = monumentDeliveryManPrefab.GetComponent<WalkerBehavior>();
            if (WorkforceManager.Instance.AllWalkers.Contains(deliveryManWalker))
            {
                logger.LogInfo("Removing monumentDeliveryManPrefab from AllWalkers");
                WorkforceManager.Instance.AllWalkers.Remove(deliveryManWalker);
            }

            // The laborer prefab's Seeker is changed in place; the two clones get the same tags
            // and graph mask.
            SetMonumentSeekerFlags(GlobalAccessor.GameplaySettings.MonumentLaborerPrefab.GetComponent<Seeker>());
            SetMonumentSeekerFlags(monumentRockPusherPrefab.GetComponent<Seeker>());
            SetMonumentSeekerFlags(monumentDeliveryManPrefab.GetComponent<Seeker>());

            // run after loading chain is complete
            LoadAdditionalGameState();
        }
        #endregion

        #region StorageToMonument delivery boss

        // "Monument need should fulfilled by storage building".
        // This should affect delivery of all 3 resources to constructed monuments.
        // Restriction checked was: whether the monument and storage building share the same road network.
        // after this code is executed, the monument delivery respects your settings.
        [HarmonyPatch(typeof(StorageBuilding), "SpawnDeliveryForMonument")]
        [HarmonyPrefix]
        static bool SpawnDeliveryForMonumentPatch(StorageBuilding __instance, MonumentWorkingTicketDelivery a_ticket, Merchandise a_delivery)
        {
            // Stone deliveries use the rock pusher clone, other goods the delivery man clone, both
            // already carrying the monument Seeker flags. Every path returns false, so the stock
            // method never runs.
            GameObject walkerPrefab = a_delivery.IsStone() ? monumentRockPusherPrefab : monumentDeliveryManPrefab;
            // A ticket with zero quantity spawns nothing and removes no goods.
            if (a_ticket.Quantity == 0f)
            {
                return false;
            }
            // Goods are removed before the walker spawns; a failed spawn puts them back.
            __instance.Remove(a_delivery.Type, (int)a_delivery.Quantity);
            // The walker starts at the storage building's spawn point and heads to the monument's
            // spawn point; on success it is cast to CarrierBehavior, becomes the building's
            // DeliveryWalker and takes the merchandise and ticket.
            var ctx = new WalkerSpawner.Context { WalkerPrefab = walkerPrefab, OriginCoord = __instance.SpawnPoint, OriginBuilding = __instance, WalkerSpawnedCallback = delegate (WalkerBehavior w)
            {
                CarrierBehavior carrierBehavior = (CarrierBehavior)w;
                __instance.DeliveryWalker = carrierBehavior;
                __instance.DeliveryWalker.Delivery = a_delivery;
                __instance.DeliveryWalker.Ticket = a_ticket;
            }, WalkerSpawnFailureCallback = delegate ()
            {
                // Quantity is truncated to int both here and in Remove, so a quantity of 7.9
                // removes 7 and returns 7.
                __instance.ProcessDelivery(new Merchandise(a_delivery.Type, (int)a_delivery.Quantity));
            } };
            WalkerSpawner.SpawnWalker(ctx.SetDestinationSpawnPoint(a_ticket.Monument), null);
            return false;
        }

        #endregion

        #region OffRoad work camp->storage logic

        // applies off road logic to "SpawnMonumentLaborer()"
        [HarmonyPatch(typeof(GuildBuilding), "SpawnMonumentLaborer")]
        [HarmonyPrefix]
        private static bool ApplySpawnMonumentLaborerPatch(ref MonumentWorkingTicketLaborer a_ticket, ref GameObject a_walkerModel)
        {
            // Runs before each laborer spawn so the walker model handed to the stock method
            // carries the monument tags and graph mask; returning true keeps the stock spawn.
            SetMonumentSeekerFlags(a_walkerModel.GetComponent<Seeker>());
            return true;
        }

        // takes a seeker object and modifies it for off road path finding
        private static void SetMonumentSeekerFlags(Seeker seeker)
        {
            // With off-road construction off, the Seeker keeps the settings it already had.
            if (!enableOffRoadMonumentConstruction) return;

            //100 0100 0011
            seeker.traversableTags = 1091;

            //0000 0000 0010
            var landMask = new GraphMask(2);
            // Both traversableTags and graphMask are overwritten with these values rather than
            // combined with what the prefab had.
            seeker.graphMask = landMask;
        }
        #endregion

        #region Royal tomb burial artifact

        [HarmonyPatch(typeof(MonumentStepRoyalTombRoom), "BuildRoomPart")]
        [HarmonyPostfix]
        static void FixGrandTombBurialArtifactPosition(MonumentPart __result)
        {
            var sprite = __result.GetSprite();
            // Only the part whose texture is GrandTomb_Room_30_Objects moves; every other room
            // part keeps its stock position.
            if (sprite != null && sprite.texture.name == "GrandTomb_Room_30_Objects")
            {
                var oldPos = __result.Position;
                logger.LogInfo($"Fixing incorrect position of grand tomb burial artifact. Old position: {oldPos}");
                // A part at (10, 5, z) ends at (9.75, 7.7, z); z is kept, so its depth does not
                // change.
                __result.Position = new Vector3(oldPos.x - 0.25f, oldPos.y + 2.7f, oldPos.z); // found position in editor
            }
        }
        #endregion

        #region Pyramid Placement Fixes

        [HarmonyPatch(typeof(MonumentStepFloor), "ComputeSpriteForCell")]
        [HarmonyPrefix]
        static bool ComputeSpriteForCellPatch(MonumentStepFloor __instance, CellCoord a_coordinate)
        {
            // Replaces the stock method entirely: picks the sprite from the step data and
            // rotation, applies a PNG override if one exists, then sets the part's position from
            // sorting depth, pivot and door-specific nudges.
            var monumentPart = __instance.GetMonumentPart(a_coordinate);
            // RotationIndex and the sprite set both come from the owning monument.
            Monument monument = (Monument)monumentField.GetValue(__instance);
            MonumentSpriteComputationData dataForWorldCoordinate = __instance.Data.GetDataForWorldCoordinate(monument, __instance, a_coordinate);
            RenderSettingContext renderSettingContext = new RenderSettingContext();
            int rotationIndex = monument.RotationIndex;
            // Rotation is passed to the sprite selector only when the cell's data asks for it.
            if (dataForWorldCoordinate.SpriteComputationRotation)
            {
                renderSettingContext.Rotation = rotationIndex;
            }
            if (dataForWorldCoordinate.SpriteComputationMode == ESpriteComputation.ExternalTransitionMask)
            {
                List<CellCoord> outsideWorldCoordCell = dataForWorldCoordinate.GetOutsideWorldCoordCell(monument);
                // The private method builds a char array from the cell, the step's cell size and
                // the neighbouring cells outside the monument; as a string it becomes the
                // Transition that SpritePatternSelector matches.
                char[] transitionMask = (char[])computeExternalTransitionMaskMethod.Invoke(__instance, new object[] { a_coordinate, __instance.Data.CellSize, outsideWorldCoordCell });
                renderSettingContext.Transition = new string(transitionMask);
            }
            Sprite sprite = SpritePatternSelector.Choose(dataForWorldCoordinate.GetSprites(monument), renderSettingContext);
            monumentPart.SetSprite(sprite, 1f);
            
            // Used as is when the step does not sort; the sorting branch below replaces it.
            Vector3 position = monumentPart.Coordinate.ToWorldBuilding();

            // The override lookup and every door check below use the stock sprite's texture name,
            // and the pivot math uses the stock sprite, even after an override is set.
            string textureName = "";
            if (sprite != null && sprite.texture != null) textureName = sprite.texture.name;
            Sprite overriddenSprite = FindMonumentTexture(textureName);
            if (overriddenSprite != null)
            {
                logger.LogInfo("Overriding sprite for " + textureName);
                monumentPart.SetSprite(overriddenSprite, 1f);
            }

            if (__instance.Data.UseSorting)
            {
                // With SortingSize 3 and ApplyAdditionalSizeOffset 1 the level is 4; for the door
                // textures named in the next condition the offset is taken off again, giving 3.
                int level = __instance.Data.SortingSize + __instance.Data.ApplyAdditionalSizeOffset;
                if (rotationIndex == 0 && textureName == "PyramidDoor_r0_r2" || textureName == "PyramidDoorTunel_r0_r2" || textureName == "PyramidDoorWater_r0")
                    level -= __instance.Data.ApplyAdditionalSizeOffset;

                position = monumentPart.Coordinate.ToWorld(__instance.Data.SortingLayer);
                // Depth comes from the staggered coordinate, the sorting layer and that level,
                // plus the step's DepthOffset.
                position.z = Isometric.ComputeZDepthFromSize(monumentPart.Coordinate.ToStaggered(), __instance.Data.SortingLayer, level) + __instance.Data.DepthOffset;
            }

            if (sprite != null)
            {   
                // A 200-pixel-wide sprite with pivot (60, 30) at 100 pixels per unit moves x by
                // (100 - 60) / 100 = 0.4 and y by -0.3.
                position.x += ((sprite.rect.width * 0.5f) - sprite.pivot.x) / sprite.pixelsPerUnit;
                position.y -= sprite.pivot.y / sprite.pixelsPerUnit;
            }

 
            // These nudges match ShowPyramidComplexTunnelPreviewPostfix, which shifts the preview
            // renderers by the same amounts for the same texture names; change both together.
            if (textureName == "PyramidDoorTunel_r1_r3")
                position.x += -0.1f;
            else if (textureName == "PyramidDoorTunel_r0_r2" && rotationIndex == 2)
                position.x += 0.1f;
            else if (textureName == "PyramidDoorWater_r0")
            {
                position.x += -0.125f;
                position.y += 0.1125f;
            }
            else if (textureName == "PyramidDoorWater_r1")
            {
                position.x += 0.0375f;
                position.y += 0.0625f;
            }


            monumentPart.Position = position;

            return false;
        }

        [HarmonyPatch(typeof(Monument), "ShowPyramidComplexTunnelPreview")]
        [HarmonyPrefix]
        static bool ShowPyramidComplexTunnelPreviewPrefix(PrefabPool<SpriteRenderer> ____pyramidComplexTunnelRenderers)
        {
            // Harmony fills parameters named with three underscores and a field name from that
            // private field of the instance. The pool is emptied before the stock preview runs;
            // returning true keeps the stock method.
            if (____pyramidComplexTunnelRenderers != null)
                ____pyramidComplexTunnelRenderers.Clear();
            return true;
        }

        [HarmonyPatch(typeof(Monument), "ShowPyramidComplexTunnelPreview")]
        [HarmonyPostfix]
        static void ShowPyramidComplexTunnelPreviewPostfix(Monument __instance, SpriteRenderer ____pyramidComplexExitRenderer, PrefabPool<SpriteRenderer> ____pyramidComplexTunnelRenderers)
        {
            // Runs after the stock preview has placed its renderers and adds the same offsets that
            // ComputeSpriteForCellPatch gives built parts, so the preview lines up with the
            // finished pyramid.
            int rotationIndex = __instance.RotationIndex;
            if (____pyramidComplexTunnelRenderers != null)
            {
                foreach (SpriteRenderer spriteRenderer in ____pyramidComplexTunnelRenderers.ActiveInstances())
                {
                    if (spriteRenderer != null)
                    {
                        var textureName = spriteRenderer.sprite.texture.name;

                        if (textureName == "PyramidDoorTunel_r1_r3")
                            spriteRenderer.transform.position += new Vector3(-0.1f, 0, 0);
                        else if (textureName == "PyramidDoorTunel_r0_r2" && rotationIndex == 2)
                            spriteRenderer.transform.position += new Vector3(0.1f, 0, 0);
                    }
                }
            }

            if (____pyramidComplexExitRenderer != null)
            {
                var textureName = ____pyramidComplexExitRenderer.sprite.texture.name;
                if (textureName == "PyramidDoorWater_r0")
                    ____pyramidComplexExitRenderer.transform.position += new Vector3(-0.125f, 0.1125f, 0);
                else if (textureName == "PyramidDoorWater_r1")
                    ____pyramidComplexExitRenderer.transform.position += new Vector3(0.0375f, 0.0625f, 0);
            }
        }
        #endregion

        #region AreConnectedByRoad overrides

        // AreConnectedByRoad, but as harmony prefix for platform logic
        private static Boolean ApplyConnectedByRoadPatch(MonumentInfos __instance, List<Building> buildings, ref bool __result)
        {
            // applies patch for making construction of monuments possible offroad
            bool runOriginalMethod = !enableOffRoadMonumentConstruction;
            __result = true;

            // Off: the stock AreConnectedByRoad runs and overwrites __result. On with an empty
            // list: the stock method is skipped and __result stays true. On with buildings: the
            // answer depends on whether the A* helper finds a building entrance from the monument
            // entry.
            if (enableOffRoadMonumentConstruction && buildings.Count > 0)
            {
                // on every update, the incorrect code gets compiled differently
                // so search for the exact code used to call the original overload with exactly the same signature
                var monument = (Monument)(__instance.GetType().GetMethod("get_Monument", BindingFlags.NonPublic | BindingFlags.Instance)).Invoke(__instance, new object[] { });
                var entryCoord = monument.EntryCoord.ToWorldAStar();   

                // Each building contributes its spawn point in A* world space, in the same order
                // as the list.
                var buildingEntryCoords = buildings.Select((Building b) => b.SpawnPoint.ToWorldAStar()).ToArray<Vector3>();

                // because the method is static private, we need to explicitly access it
                CellCoord nearestBuildingCoord = (CellCoord)(typeof(AStarHelper).GetMethod("ProcessComputeAndGetNearestBuildingCoord", BindingFlags.Static | BindingFlags.NonPublic))
                    .Invoke(null, new object[] { entryCoord, buildingEntryCoords, true, true });
                
                // With three storages the helper returns CellCoord.Invalid when none is found,
                // making __result false; any other coordinate makes it true.
                __result = nearestBuildingCoord != CellCoord.Invalid;
            }

            return runOriginalMethod;
        }

        [HarmonyPatch(typeof(MonumentInfos), "AreConnectedByRoad", new Type[] { typeof(List<StorageBuilding>) })]
        [HarmonyPrefix]
        // Uses GetRoadNetwork() and other methods from Network to connect to roads
        private static Boolean StorageBuildingConnectedByRoadPatch(MonumentInfos __instance, List<StorageBuilding> buildings, ref bool __result)
        {
            // Each overload's list is cast to List<Building> so all three share one body; the
            // returned value decides whether the stock overload runs.
            var castedBuildings = buildings.Cast<Building>().ToList();
            return ApplyConnectedByRoadPatch(__instance, castedBuildings, ref __result);
        }

        [HarmonyPatch(typeof(MonumentInfos), "AreConnectedByRoad", new Type[] { typeof(List<WorkCampBuilding>) })]
        [HarmonyPrefix]
        // Does exact same thing as the storagebuilding.
        private static Boolean WorkCampBuildingConnectedByRoadPatch(MonumentInfos __instance, List<WorkCampBuilding> buildings, ref bool __result)
        {
            var castedBuildings = buildings.Cast<Building>().ToList();
            return ApplyConnectedByRoadPatch(__instance, castedBuildings, ref __result);
        }


        [HarmonyPatch(typeof(MonumentInfos), "AreConnectedByRoad", new Type[] { typeof(List<GuildBuilding>) })]
        [HarmonyPrefix]
        // this is labor stuff
        private static Boolean GuildBuildingConnectedByRoadPatch(MonumentInfos __instance, List<GuildBuilding> buildings, ref bool __result)
        {
            var castedBuildings = buildings.Cast<Building>().ToList();
            return ApplyConnectedByRoadPatch(__instance, castedBuildings, ref __result);
        }

        #endregion

        #region Extend Save format
        [HarmonyPatch(typeof(LevelMap), "SaveMap")]
        [HarmonyPostfix]
        private static void SaveAdditionalGameState(LevelMap __instance, string savePath, bool __result)
        {
            try
            {
                // Only successful saves of a running game write the side file; other modes keep no
                // lamp state.
                if (__result && GlobalAccessor.CurrentMode == GlobalAccessor.GameMode.InGame)
                {
                    // use a bogus json object, so game doesn't try to parser additional fields
                    var additionalData = new Dictionary<string, object>();

                    // Keys are each monument's SerializationGuid string and values its current
                    // lamp stock; monuments without RoyalTombLampBehaviour are left out.
                    var lampStarved = new Dictionary<string, int>();
                    foreach (var monument in LevelManager.Instance.Monuments)
                    {
                        var lampBehaviour = monument.GetComponent<RoyalTombLampBehaviour>();
                        if (lampBehaviour != null)
                        {
                            lampStarved[monument.SerializationGuid.ToString()] = lampBehaviour.CurrentLampStock;
                        }
                    }

                    if (lampStarved.Count > 0)
                        additionalData["royalTombData"] = lampStarved;

                    // No file is written when no tomb has lamp data. A save at slot.sav with one
                    // tomb writes slot.sav.ext holding {"royalTombData":{"<guid>":4}}.
                    if (additionalData.Count > 0)
                    {
                        var additionalGameStatePath = savePath + ".ext";
                        var json = JsonConvert.SerializeObject(additionalData);
                        File.WriteAllText(additionalGameStatePath, json);
                    }
                }
            }
            catch (Exception exc)
            {
                // Errors are only logged; the game's own save has already finished and its result
                // is left as it was.
                logger.LogError($"Error saving additional state: {exc}");
            }

        }

        // called when game starts to navigate to world
        [HarmonyPatch(typeof(LevelMap), "LoadMap")]
        [HarmonyPostfix]
        private static void SetSavePath(LevelMap __result, string savePath)
        {
            // A null result means the load failed, so the earlier path is kept.
            // LoadAdditionalGameState reads this path when the map-ready postfix runs, so LoadMap
            // must come first.
            if (__result == null) return;
            lastSavePath = savePath;
        }

        private static void LoadAdditionalGameState()
        {
            try
            {
                logger.LogInfo("Loading additional state from " + lastSavePath);

                var additionalGameStatePath = lastSavePath +".ext";
                // The file is ignored outside in-game mode.
                if (File.Exists(additionalGameStatePath) && GlobalAccessor.CurrentMode == GlobalAccessor.GameMode.InGame)
                {
                    var additionalGameStateObj = JsonConvert.DeserializeObject<Dictionary<string,object>>(
                        File.ReadAllText(additionalGameStatePath)
                    );

                    if (additionalGameStateObj.ContainsKey("royalTombData"))
                    {
                        logger.LogInfo("Loading royal tomb lamp state");

                        // Newtonsoft keeps the nested object as a JSON token inside
                        // Dictionary<string, object>, so it is turned back into text and parsed
                        // again into guid-to-int pairs.
                        var lampStarvedDict = JsonConvert.DeserializeObject<Dictionary<string, int>>(additionalGameStateObj["royalTombData"].ToString());
                        foreach (var monument in LevelManager.Instance.Monuments)
                        {
                            var guid = monument.SerializationGuid.ToString();

                            logger.LogInfo("Setting lamp stock for monument " + guid);

                            // Monuments with no saved entry, or without the lamp component, keep
                            // the stock the game loaded.
                            if (lampStarvedDict.ContainsKey(guid))
                            {
                                var lampBehaviour = monument.GetComponent<RoyalTombLampBehaviour>();
                                if (lampBehaviour != null)
                                    // access private property CurrentLampStock
                                    lampBehaviour.GetType().GetMethod("set_CurrentLampStock", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(lampBehaviour, new object[] { lampStarvedDict[guid] });
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                logger.LogError($"Error loading additional state: {exc}");
            }

            // Cleared whether or not loading worked, so a later map-ready callback with no new
            // LoadMap does not apply this save's lamp data again.
            lastSavePath = "";
        }
        #endregion

        #region Custom pyramid mod support

        private static Sprite CreateSpriteFromPath(string name, string path)
        {
            // A missing file gives null, which FindMonumentTexture caches.
            if (!File.Exists(path))
                return null;

            var spriteData = File.ReadAllBytes(path);
            // LoadImage replaces the texture's size and pixels with the decoded PNG, so the Rect
            // below uses the image's real size.
            var spriteTexture = new Texture2D(255, 479);
            spriteTexture.name = name;
            spriteTexture.LoadImage(spriteData);
            spriteTexture.Apply(true);

            // Sprite.Create takes a normalized pivot, so Vector2.one puts it at the sprite's
            // top-right corner; pixels per unit is left at the Sprite.Create default.
            var sprite = Sprite.Create(spriteTexture, new Rect(0f, 0f, spriteTexture.width, spriteTexture.height), Vector2.one);
            return sprite;
        }

        private static Sprite FindMonumentTexture(string textureName)
        {
            Sprite sprite = null;
            // this texturename was read & overriden already, just return it
            if (overriddenMonumentSprites.ContainsKey(textureName))
                sprite = overriddenMonumentSprites[textureName];
            else
            {
                // Override files are looked up as ModResources/Textures/<texture name>.png one
                // level above the data folder, for example PyramidDoorWater_r0.png.
                var fullPath = System.IO.Path.Combine(Application.dataPath, $"../ModResources/Textures/{textureName}.png");

                sprite = CreateSpriteFromPath(textureName, fullPath);

                // Stored even when null, so each name is read from disk at most once per run.
                overriddenMonumentSprites[textureName] = sprite;
            }

            return sprite;
        }
        #endregion
    }
}
