/*
 * A BepInEx plugin that, once loaded, uses Harmony to rewrite how a shipwright picks and serves
 * wharves, and to cap forts and wood-requiring wharves. Wharf selection replaces the game's logic:
 * it reads the finished multi-target path, prefers wharves that need a ship but no wood, and only
 * then engages production. Two paired patches add the warship wood price to the wood stock when
 * production engages and subtract it before output. Wharf construction and demolition refresh the
 * build-bar lock for wharf types. The same limits also decide the copy-picker check.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Logging;
using BepInEx;
using UnityEngine;

namespace PANEShipwrightFixes
{
    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class PANEShipwrightFixes : BaseUnityPlugin
    {
        #region Parameters

        private const string ModGUID = "PANEShipwrightFixes";
        private const string ModName = "PANE_ShipwrightFixes";
        private const string VersionString = "0.0.1";
        private static ManualLogSource logger;
        #endregion
        private void Awake()
        {
            logger = Logger;

            logger.LogInfo("Plugin PANEShipwrightFixes is loaded!");
            // Applies every Harmony-attributed method declared in this class in one call, so a
            // patch method takes effect only if it carries the attributes.
            Harmony.CreateAndPatchAll(this.GetType());
            logger.LogInfo("PANEShipwrightFixes applied!");
        }
        #region Wood Price Fix
        /// <summary>
        /// The prefix returns false on every path, so the original method never runs. The
        /// triple-underscore parameters bind by ref to the private fields of the same name minus
        /// one underscore.
        /// </summary>
        [HarmonyPatch(typeof(ShipwrightBuilding), "WharfCandidateSelection")]
        [HarmonyPrefix]
        private static bool WharfCandidateSelectionPatch(ShipwrightBuilding __instance, ref Pathfinding.Path p, ref bool ____checkingWharfReachable, ref List<WharfBuilding> ____wharfCandidates)
        {
            // Cleared first so that every early return still leaves the reachability check
            // finished.
            ____checkingWharfReachable = false;
            Pathfinding.MultiTargetPath multiTargetPath = (Pathfinding.MultiTargetPath)p;
            // A chosen target of -1 means the path reached no wharf, so the shipwright keeps its
            // current target.
            if (multiTargetPath.chosenTarget == -1)
                return false;
            int targetIndex = multiTargetPath.chosenTarget;
            // Fallback scan when the chosen target was not actually found. Because
            // targetPoints.Length is the same on each pass, the first found index below the cell
            // count wins. For example, with found flags [false, true, true], 3 points and 100
            // cells, index 1 is picked and index 2 fails 3 < 3.
            if (!multiTargetPath.targetsFound[multiTargetPath.chosenTarget])
            {
                targetIndex = -1;
                int fewestTargetPoints = GlobalAccessor.Level.Cells.Count();
                for (int i = 0; i < multiTargetPath.targetsFound.Length; i++)
                {
                    if (multiTargetPath.targetsFound[i] && multiTargetPath.targetPoints.Length < fewestTargetPoints)
                    {
                        fewestTargetPoints = multiTargetPath.targetPoints.Length;
                        targetIndex = i;
                    }
                }
                if (targetIndex == -1)
                    return false;
            }

            CellCoord pathEnd = multiTargetPath.vectorPaths[targetIndex].Last().ToCellCoord();
            Type type = __instance.GetType();
            // Calls the private IsNavyFull method and the private IsEnoughWoodStockForWarship
            // getter through reflection, each once per selection.
            bool isNavyFull = (bool)type.GetMethod("IsNavyFull", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(__instance, new object[] { });
            bool enoughWood = (bool)type.GetMethod("get_IsEnoughWoodStockForWarship", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(__instance, new object[] { });

            // First try to find a wharf that does not require wood
            __instance.TargetWharf = ____wharfCandidates.Where(w => w.NeedShip).FirstOrDefault(w => !w.RequireWood);

            // If none found, look for a wood-requiring wharf while the navy is not full
            if (__instance.TargetWharf == null)
            {
                // When the navy is full, this filter rejects every candidate, so TargetWharf stays
                // null.
                __instance.TargetWharf = ____wharfCandidates
                    .Where(w => w.RequireWood && !isNavyFull)
                    .FirstOrDefault(w => w.NeedShip);
            }

            // If we found a wharf, engage production
            if (__instance.TargetWharf != null)
            {
                // A wood-requiring wharf with too little wood stays targeted but gets no
                // production this call.
                if ((__instance.TargetWharf.RequireWood && enoughWood) || !__instance.TargetWharf.RequireWood)
                    type.GetMethod("EngageProduction", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(__instance, new object[] { });
            }

            return false;
        }

        [HarmonyPatch(typeof(ShipwrightBuilding), "EngageProduction")]
        [HarmonyPostfix]
        private static void EngageProductionPatch(ShipwrightBuilding __instance)
        {
            // Postfix after EngageProduction. It relies on TargetWharf being set and on Stocks
            // holding a Wood entry. It adds the price that OutputProduction later removes, so the
            // pair nets to zero for one target.
            if (__instance.TargetWharf.RequireWood)
            {
                __instance.Stocks.FirstOrDefault(m => m.Type == Good.Wood).Quantity += __instance.WharshipWoodPrice;
                __instance.UpdateStockPile();
            }
        }
        [HarmonyPatch(typeof(ShipwrightBuilding), "OutputProduction")]
        [HarmonyPrefix]
        private static bool OutputProductionPatch(ShipwrightBuilding __instance)
        {
            if (__instance.TargetWharf.RequireWood)
            {
                // Subtracted before the original runs, so the original sees the wood as already
                // removed.
                __instance.Stocks.FirstOrDefault(m => m.Type == Good.Wood).Quantity -= __instance.WharshipWoodPrice;
                __instance.UpdateStockPile();
            }
            return true;
        }
        #endregion
        #region Ship Match and Free
        [HarmonyPatch(typeof(ShipwrightBuilding), "IsWharfCandidate")]
        [HarmonyPrefix]
        private static bool IsWharfCandidatePatch(WharfBuilding w, ref bool __result)
        {
            // Skips the original check entirely. Any wharf that needs a ship qualifies, whatever
            // its other state.
            __result = w.NeedShip;
            return false;
        }
        [HarmonyPatch(typeof(ShipwrightBuilding), "DailyUpdate")]
        [HarmonyPrefix]
        private static bool DailyUpdatePatch(ShipwrightBuilding __instance, ref bool ____checkingWharfReachable)
        {
            // Runs before each daily update. A target that already received a ship is dropped so
            // the original update starts without one.
            if (__instance.TargetWharf != null && __instance.TargetWharf.HasShip)
            {
                __instance.TargetWharf = null;
                ____checkingWharfReachable = false;
            }
            return true;
        }
        #endregion
        #region Naval Limit
        private static List<BuildingType> navalWharfTypes = new List<BuildingType>{BuildingType.NavalWharf, BuildingType.WoodenWharf };
        private static List<BuildingType> fortTypes = new List<BuildingType>{BuildingType.NormalFort, BuildingType.ToweredFort, BuildingType.Castle};
        /// <summary>
        /// The same postfix runs after both Initialize and Demolish, so the lock state follows each
        /// change in wharf count. Wharf types whose map state is Unavailable are left untouched.
        /// </summary>
        [HarmonyPatch(typeof(WharfBuilding), "Initialize")]
        [HarmonyPatch(typeof(WharfBuilding), "Demolish")]
        [HarmonyPostfix]
        private static void WharfBuildingInitDestroyPatch()
        {
            bool navyFull = isNavyLimitReached();
            foreach (BuildingType wharfType in navalWharfTypes)
                if (GlobalAccessor.Level.BuildingStates.GetValueOrDefault(wharfType, MapBuildingState.Unavailable) != MapBuildingState.Unavailable)
                    UIManager.Instance.SetLockBuildingInBuildingBar(wharfType, navyFull, true);
        }
        #endregion
        #region Fort Limit
        private static bool isFortLimitReached()
            => LevelManager.Instance.CityForts.Count() >= 6;
        private static bool isNavyLimitReached()
            => GlobalAccessor.Level.GetStoredBuildings<WharfBuilding>(true).Count(w => w.RequireWood) >= 10;
        [HarmonyPatch(typeof(MapGameplay), "IsNotFortAndMaxFortNotReached")]
        [HarmonyPostfix]
        private static void BuildingCopyPickerValidationPatch(Building building, ref bool __result)
        {
            // Replaces the original result outright. A Castle with six city forts yields false. A
            // building that is neither a fort nor a naval wharf always yields true.
            bool fortFull = fortTypes.Contains(building.Type) && isFortLimitReached();
            bool navyFull = navalWharfTypes.Contains(building.Type) && isNavyLimitReached();
            __result = !fortFull && !navyFull;
        }
        #endregion

    }
}
