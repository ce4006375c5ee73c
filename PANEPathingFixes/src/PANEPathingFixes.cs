/*
 * Uses Harmony to change how the game picks ferry dock points, builds ferry water paths, filters
 * path tags and road cells around buildings, and repairs walkers after a save loads. Private game
 * members are looked up once by reflection in the static constructor, and the patches and helpers
 * then invoke or write them. Awake applies every patch in the class. The map-ready postfix then
 * clears stored ferry water paths and runs the walker repairs in order: ferry animations first,
 * trade mules second.
 */
using BepInEx;
using HarmonyLib;
using Pathfinding;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;
using BepInEx.Logging;
using System.Linq;

namespace PANEPathingFixes
{
    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class PANEPathingFixes : BaseUnityPlugin
    {
        private const string ModGUID = "PANE.PANEPathingFixes";
        private const string ModName = "PANEPathingFixes";
        private const string VersionString = "1.0.0";
        /// <summary>
        /// Assigned in Awake before any patch is applied, so every patch can log through it.
        /// </summary>
        private static ManualLogSource logger;

        /// <summary>
        /// Reflection handles to private WalkerBehavior members, used to put a loaded walker back
        /// into its sailing state. A failed name lookup leaves a handle null, and its later use
        /// throws.
        /// </summary>
        static FieldInfo switchAsFerryField;
        static MethodInfo updateLandWaterScaleMethod;
        static MethodInfo changeSpriteOrientationBoatMethod;
        static MethodInfo changeAnimationMethod;
        static MethodInfo checkFerryMethod;

        /// <summary>
        /// _mule holds a merchant's current follower; CheckOtherWalkersOnCell is invoked to create
        /// a new one.
        /// </summary>
        static FieldInfo movementModeField;
        static MethodInfo checkOtherWalkersOnCellMethod;
        static FieldInfo muleField;

        static MethodInfo changeSpriteOrientationWalkerMethod;
        static MethodInfo getFirstCellAroundBuildingMethod;

        private void Awake()
        {
            logger = this.Logger;
            logger.LogInfo($"Plugin {ModName} is loaded!");
            // Applies every HarmonyPatch-attributed method in this class, so no patch runs before
            // logger is set.
            Harmony.CreateAndPatchAll(typeof(PANEPathingFixes));
            logger.LogInfo($"{ModName} applied!");
        }

        static PANEPathingFixes()
        {
            checkFerryMethod = typeof(WalkerBehavior).GetMethod("CheckFerry", BindingFlags.NonPublic | BindingFlags.Instance);
            switchAsFerryField = typeof(WalkerBehavior).GetField("_switchAsFerry", BindingFlags.NonPublic | BindingFlags.Instance);
            updateLandWaterScaleMethod = typeof(WalkerBehavior).GetMethod("UpdateLandWaterScale", BindingFlags.NonPublic | BindingFlags.Instance);
            changeSpriteOrientationBoatMethod = typeof(WalkerBehavior).GetMethod("ChangeSpriteOrientation_Boat", BindingFlags.NonPublic | BindingFlags.Instance);
            changeSpriteOrientationWalkerMethod = typeof(WalkerBehavior).GetMethod("ChangeSpriteOrientation_Walker", BindingFlags.NonPublic | BindingFlags.Instance);
            changeAnimationMethod = typeof(WalkerBehavior).GetMethod("ChangeAnimation", BindingFlags.NonPublic | BindingFlags.Instance);

            movementModeField = typeof(WalkerBehavior).GetField("_movementMode", BindingFlags.NonPublic | BindingFlags.Instance);
            checkOtherWalkersOnCellMethod = typeof(MerchantBehavior).GetMethod("CheckOtherWalkersOnCell", BindingFlags.NonPublic | BindingFlags.Instance);
            muleField = typeof(MerchantBehavior).GetField("_mule", BindingFlags.NonPublic | BindingFlags.Instance);

            getFirstCellAroundBuildingMethod = typeof(Building).GetMethod("GetFirstCellAroundBuilding", BindingFlags.NonPublic | BindingFlags.Instance);
        }

        /// <summary>
        /// Replaces the game's choice of dock point. Two candidate cells are built on either side
        /// of the building in the rotation's direction, a water-graph path is probed between them,
        /// and the candidate the path confirms is returned.
        /// </summary>
        [HarmonyPatch(typeof(Building), "GetDockPointFromRotation")]
        [HarmonyPrefix]
        static bool GetDockPointFromRotationPatch(Building __instance, int rotation, ref CellCoord __result)
        {
            try
            {
                // Both branches equal Size / 2 under integer division: Size 3 gives 1 and Size 4
                // gives 2.
                int halfSize = ((__instance.Size % 2 == 0) ? __instance.Size / 2 : (__instance.Size - 1) / 2);
                int x = __instance.SouthCornerCell.x - halfSize;
                int y = __instance.SouthCornerCell.y - halfSize;
                CellCoord cellCoordStart = new CellCoord(x, y);
                // Rotations 1 and 7 step 1 cell from the start and Size cells from the south
                // corner; other rotations swap the distances. Example: Size 3, south corner
                // (10,10), rotation 3 gives start (9,9), with firstTarget three cells along
                // direction 3 and secondTarget one cell along it.
                CellCoord firstTarget = Isometric.GetTarget(cellCoordStart, (Isometric.Direction)rotation, (rotation == 1 || rotation == 7) ? 1 : __instance.Size);
                CellCoord secondTarget = Isometric.GetTarget(__instance.SouthCornerCell, (Isometric.Direction)rotation, (rotation == 1 || rotation == 7) ? __instance.Size : 1);

                Vector3 start = firstTarget.ToWorldAStar();
                Vector3 end = secondTarget.ToWorldAStar();
                ABPath probePath = ABPath.Construct(start, end);
                probePath.nnConstraint.graphMask = GlobalAccessor.DirectionGraph_Water;
                probePath.enabledTags = 48;
                AstarPath.StartPath(probePath);

                // Blocks until the pathfinder finishes, so the result can be read inside this
                // call.
                probePath.BlockUntilCalculated();
                if (!probePath.error && probePath.vectorPath.Count > 0)
                {
                    CellCoord firstNode = ((Vector3)probePath.path[0].position).ToCellCoord();
                    CellCoord lastNode = ((Vector3)probePath.path[probePath.path.Count - 1].position).ToCellCoord();
                    // The order of preference is secondTarget if the path reaches it, then
                    // firstTarget if the path starts there, and otherwise the node the path
                    // actually started on. A failed or empty probe falls back to secondTarget.
                    if (lastNode == secondTarget)
                        __result = secondTarget;
                    else if (firstNode == firstTarget)
                        __result = firstTarget;
                    else
                        __result = firstNode;
                }
                else
                {
                    __result = secondTarget;
                }

                // Returning false skips the game's own method. The catch returns true, so the
                // game's version runs whenever this code throws.
                return false;
            }
            catch (Exception)
            {
                logger.LogWarning("Error evaluating dock point from $" + ModName);
                return true;
            }
        }

        // Fix problematic ferry docking by selecting the right dock point from the allowed options
        [HarmonyPatch(typeof(FerryLandingBuilding), "get_DockPoints")]
        [HarmonyPrefix]
        static bool GetFerryDockPointsPatch(FerryLandingBuilding __instance, ref HashSet<CellCoord> __result)
        {
            logger.LogInfo("Ignoring invalid ferry dock points and using the correct one from the patch");

            // Scans the landing's occupied cells for a non-water cell that shares a row or column
            // with the dock point. Each match overwrites __result, so the last match enumerated
            // wins.
            CellCoord dockPoint = __instance.GetDockPoint();
            foreach (CellCoord cc in __instance.OccupiedCoords)
            {
                if (GlobalAccessor.Level.GetCell(cc).Terrain != TerrainType.Water)
                {
                    if (dockPoint.x == cc.x || dockPoint.y == cc.y)
                    {
                        __result = new HashSet<CellCoord> { cc };
                    }
                }
            }
            // The game getter is skipped even when no cell matched; __result then keeps its value
            // from entry.
            return false;
        }

        /// <summary>
        /// Only paths whose tag mask is exactly 6151 or 71 are changed, and only when a named
        /// search method requested them. The path always goes on to the game's StartPath.
        /// </summary>
        [HarmonyPatch(typeof(AstarPath), "StartPath")]
        [HarmonyPrefix]
        static bool AstarPathStartPathPatch(ref Path path)
        {
            if (path.enabledTags == 6151 || path.enabledTags == 71)
            {
                // Frame 0 is this prefix and frame 1 the patched StartPath, so frame 2 is taken as
                // the requester. Its name is matched by substring.
                string callingMethodName = new StackFrame(2).GetMethod().Name;
                if (callingMethodName.Contains("FindNearestWalker") || callingMethodName.Contains("GetFirstMilitaryBuildingAccessible"))
                {
                    logger.LogInfo("Called from FindNearestWalker or GetFirstMilitaryBuildingAccessible.");
                    path.enabledTags = 6215;
                }
            }
            return true;
        }

        private static void FixFerryAnimationsForWalkersOnWater()
        {
            foreach(var w in GlobalAccessor.Level.PostDeserializationWalkers)
            {
                FixFerryAnimationForWalker(w);
            }
        }

        /// <summary>
        /// Boats, animals and followers are skipped by type. The private CheckFerry runs first,
        /// then the cell under the walker decides. isFerryLandingOnWater already requires isWater,
        /// so the switch happens for any water cell without a bridge ferry landing.
        /// </summary>
        private static void FixFerryAnimationForWalker(WalkerBehavior walker)
        {
            if (walker == null) return;
            if (walker is BoatBehavior) return;
            if (walker is AnimalBehavior) return;
            if (walker is FollowerBehavior) return;
            try
            {
                checkFerryMethod.Invoke(walker, new object[] { });

                Cell cell = GlobalAccessor.Level.GetCell(walker.CurrentCoord.ToStaggered());
                Building building = cell.Building;
                bool isNotBridge = building == null || building.Type != BuildingType.BridgeWayPassengerFerryLanding;
                bool isWater = cell.IsWater();
                bool isFerryLandingOnWater = (building != null && building.Type == BuildingType.WayPassengerFerryLanding) && isWater;
                logger.LogInfo(string.Format("Walker: {0}, isNotBridge: {1}, isWater: {2}, isFerryLandingOnWater: {3}", walker.Type, isNotBridge, isWater, isFerryLandingOnWater));

                if (isNotBridge && (isWater || isFerryLandingOnWater))
                {
                    // The ferry flag is set before the scale, orientation and "Sailing" animation
                    // updates.
                    switchAsFerryField.SetValue(walker, true);
                    updateLandWaterScaleMethod.Invoke(walker, new object[] { });
                    changeSpriteOrientationBoatMethod.Invoke(walker, new object[] { walker.CurrentDirection, true });
                    changeAnimationMethod.Invoke(walker, new object[] { "Sailing", true });
                }
            }
            catch (Exception e)
            {
                // Failures are caught per walker, so the loop continues with the remaining
                // walkers.
                logger.LogWarning(string.Format("Error setting ferry settings for walker: {0}\n{1}", walker.Type, e));
            }
        }

        /// <summary>
        /// Leaderless trade mules are removed in a first pass. In the second pass, every merchant
        /// drops its current mule and CheckOtherWalkersOnCell is invoked to create a fresh one.
        /// </summary>
        private static void FixTradeMulesOnLoad()
        {
            // Remove any leaderless mules
            foreach(var w in GlobalAccessor.Level.PostDeserializationWalkers)
            {
                if (w == null) continue;
                // The cast assumes a MuleTrade walker is a FollowerBehavior. Any exception
                // propagates to the map-ready postfix.
                if (w.Type == WalkerType.MuleTrade && ((FollowerBehavior)w).Leader == null)
                {
                    logger.LogInfo("Removing leaderless mule.");
                    w.RemoveWalker();
                }
            }

            // Regenerate merchant mules by removing any existing one and re-triggering checkOtherWalkersOnCell
            foreach (var w in GlobalAccessor.Level.PostDeserializationWalkers)
            {
                if (w == null) continue;
                if (w is MerchantBehavior)
                {
                    MerchantBehavior merchant = (MerchantBehavior)w;
                    logger.LogInfo(string.Format("Fixing trade mule for merchant: {0}", w.Type));
                    // A null _mule means the merchant had no mule, so only the regeneration step
                    // runs.
                    FollowerBehavior existingMule = (FollowerBehavior)muleField.GetValue(merchant);
                    if (existingMule != null)
                    {
                        logger.LogInfo(string.Format("Removing mule. Leader: {0}", existingMule.Leader));
                        existingMule.RemoveWalker();
                    }
                    logger.LogInfo(string.Format("Regenerating mule. Leader: {0}", merchant));
                    checkOtherWalkersOnCellMethod.Invoke(merchant, new object[] { });
                }
            }
        }

        /// <summary>
        /// Removes every WayPassengerFerryLanding from the game's result. FindAll builds a separate
        /// list, so removing items from __result inside the loop does not disturb the enumeration.
        /// </summary>
        [HarmonyPatch(typeof(LevelMap), "GetMilitaryDestroyableBuildings")]
        [HarmonyPostfix]
        static void GetMilitaryDestroyableBuildingsPatch(ref List<Building> __result) {
            foreach (var building in __result.FindAll(delegate(Building b)
            {
                return b.Type == BuildingType.WayPassengerFerryLanding;
            })) {
                __result.Remove(building);
            }
        }

        /// <summary>
        /// All steps share one try block. An exception in any step skips the steps after it and is
        /// logged with the ferry-animation message.
        /// </summary>
        [HarmonyPatch(typeof(UIManager), "OnMapReadyCallback")]
        [HarmonyPostfix]
        static void OnMapReadyCallbackPatch(UIManager __instance)
        {
            try {
                // Previously existing ferry paths may be invalid now as the underlying map code has been fixed, make sure this is recomputed
                logger.LogInfo("OnMapReadyCallback: forcing recomputation of ferry paths which may be broken in saves");
                GlobalAccessor.FerryPathRecomputeDayCooldown = 2;
                foreach (FerryLandingBuilding ferryLandingBuilding in GlobalAccessor.Level.GetStoredBuildings<FerryLandingBuilding>(true))
                {
                    ferryLandingBuilding.WaterPath.Clear();
                }

                // Various fixes dependent on loaded walkers
                FixFerryAnimationsForWalkersOnWater();
                FixTradeMulesOnLoad();
            } 
            catch (Exception e)
            {
                logger.LogWarning(string.Format("Error fixing ferry animations for walkers on water: {0}", e));
            }
        }

        // Add adjacent land cells to the ferry water path making them valid start and end points
        [HarmonyPatch(typeof(FerryLandingBuilding), "UpdateWaterPathOnly")]
        [HarmonyPrefix]
        static bool UpdateWaterPathOnlyPatch(FerryLandingBuilding __instance)
        {
            // Nothing is added during deserialization or for a landing that is not the main ferry.
            // A main ferry's ConnectedFerry is dereferenced without a null check. The game method
            // still runs afterwards.
            if (!GlobalAccessor.DeserializationStep && __instance.MainFerry)
            {
                HashSet<CellCoord> adjacentWaterCells = new HashSet<CellCoord>();
                adjacentWaterCells.UnionWith(GetAdjacentWaterCells(__instance.OccupiedCoords));
                adjacentWaterCells.UnionWith(GetAdjacentWaterCells(__instance.ConnectedFerry.OccupiedCoords));
                __instance.WaterPath.UnionWith(adjacentWaterCells);
            }
            return true;
        }

        /// <summary>
        /// Returns the water cells diagonally adjacent to any occupied cell, leaving out the
        /// occupied cells themselves. For example, occupied {(5,5)} yields at most (4,4), (4,6),
        /// (6,4) and (6,6). The set merges neighbours shared by several occupied cells.
        /// </summary>
        static HashSet<CellCoord> GetAdjacentWaterCells(HashSet<CellCoord> occupiedCoords)
        {
            HashSet<CellCoord> additionalWaterCells = new HashSet<CellCoord>();

            foreach (CellCoord coord in occupiedCoords)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        // Skipping offsets with a zero component leaves only the four corners and
                        // also drops the cell itself.
                        if (dx == 0 || dy == 0) continue; // Only the diagonal cells

                        CellCoord adjacentCoord = new CellCoord(coord.x + dx, coord.y + dy);
                        Cell adjacentCell = GlobalAccessor.Level.GetCell(adjacentCoord);

                        if (adjacentCell != null && adjacentCell.Terrain == TerrainType.Water && !occupiedCoords.Contains(adjacentCoord))
                        {
                            additionalWaterCells.Add(adjacentCoord);
                        }
                    }
                }
            }
            logger.LogInfo("Occupied cells: " + string.Join(", ", occupiedCoords));
            logger.LogInfo(string.Format("Found {0} additional water cells: {1}", additionalWaterCells.Count, string.Join(", ", additionalWaterCells)));
            return additionalWaterCells;
        }

        // Additional fix so that animals can board boats. Prior AI pathfinding was assuming land path only for diagonals, so would prevent pathfinding to a ferry or harbour on the diagonal
        [HarmonyPatch(typeof(Building), "GetFirstValidRoadCellAroundBuilding")]
        [HarmonyPrefix]
        static bool ApplyGetFirstValidRoadCellAroundBuildingPatch(Building __instance, ref CellCoord __result, bool includeCardinal)
        {
            // Replaces the game method by invoking the private GetFirstCellAroundBuilding with a
            // filter. A cell passes only if it has RoadCellData and holds no roadblock or ferry
            // landing. Floodplain cells are then accepted only for a NileFarmBuilding.
            __result = (CellCoord)getFirstCellAroundBuildingMethod.Invoke(__instance, new object[]
            {
                includeCardinal,
                new Func<Cell, bool>(delegate(Cell cell)
                {
                    if (!(cell.ContainsAdditionalData<RoadCellData>()
                        && !(cell.Building is RoadblockBuilding)
                        && !(cell.Building is FerryLandingBuilding)))
                    {
                        return false;
                    }
                    if (__instance is NileFarmBuilding)
                    {
                        return true;
                    }
                    return cell.Terrain != TerrainType.Floodplain;
                })
            });
            return false;
        }
    }
}
