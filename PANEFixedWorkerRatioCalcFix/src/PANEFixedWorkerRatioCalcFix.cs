/*
 * Changes how the game computes and distributes its workforce by attaching Harmony postfixes to
 * existing game methods. When the fixed worker ratio option is on, the workforce getter's result
 * is replaced by the total population minus the people living in manor estates, multiplied by the
 * configured ratio. Once the map is ready, the workforce manager's daily update runs three extra
 * times. After every daily update with no unemployment, spare workers are handed out one at a time
 * to eligible buildings. The allocation patch writes to the static logger that Awake assigns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PANEFixedWorkerRatioCalcFix
{
    
    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class PANEFixedWorkerRatioCalcFix : BaseUnityPlugin
    {
        private const string ModGUID = "PANEFixedWorkerRatioCalcFix";
        private const string ModName = "PANE_FixedWorkerRatioCalcFix";
        private const string VersionString = "0.0.1";

        private static ManualLogSource logger;
        private void Awake()
        {
            logger = Logger;
            logger.LogInfo("Plugin " + ModGUID +  " is loaded!" );
            // CreateAndPatchAll applies every Harmony-attributed method in this class, so all
            // three postfixes go live here. The logger is assigned first because the allocation
            // postfix writes to it.
            Harmony.CreateAndPatchAll(typeof(PANEFixedWorkerRatioCalcFix));
            logger.LogInfo(ModGUID + " applied!" );
        }

        // applied when the game calculates the available workforce in the population manager
        // with a fixed worker ratio, the workforce is computed from the population without the manor estate residents
        [HarmonyPatch(typeof(PopulationManager), nameof(PopulationManager.Workforce), MethodType.Getter)]
        [HarmonyPostfix]
        private static void GetWorkforcePatch(PopulationManager __instance, ref int __result)
        {
            // If the population is zero or the option is off, the game's own result passes through
            // unchanged.
            if(__instance.TotalPopulation > 0)
            {            
                if(GlobalAccessor.PlayerOptions.Gameplay.FixedWorkerRatio)
                {
                    int totalManorWorkers = 0;
                    foreach(HouseLevel manorEstateHousingLevel in manorEstateHousingLevels)
                    {
                        var manors = MapGameplay.Instance.Level.GetHouseListFromLevel(manorEstateHousingLevel);
                        // Occupancy is summed over manor levels 3 to 8 so that all manor residents
                        // are taken out of the population.
                        totalManorWorkers += manors.Sum(h => h.Occupancy);
                    }

                    int workforceWithoutManorEstates = __instance.TotalPopulation - totalManorWorkers;
                    // For example, a population of 1000 with 100 people in manors and a ratio of
                    // 0.4 gives FloorToInt(900 * 0.4) = 360.
                    __result = Mathf.FloorToInt(workforceWithoutManorEstates * WorkforceManager.Instance.Settings.WorkersFixedRatio);
                }
            }
        }


        // the list of housing levels that include manor estates
        private static List<HouseLevel> manorEstateHousingLevels = new List<HouseLevel>(){
            HouseLevel.ManorEstateLevel3,
            HouseLevel.ManorEstateLevel4,
            HouseLevel.ManorEstateLevel5,
            HouseLevel.ManorEstateLevel6,
            HouseLevel.ManorEstateLevel7,
            HouseLevel.ManorEstateLevel8
        };

        // the below two patches fix the worker distribution
        // (the workforce allocation seems to stop working in some situations):
        //     - WorkforceManager.Instance.DailyUpdate() is executed 3 times once the map is ready
        //     - workers left unassigned after each daily update are handed out to the buildings

        [HarmonyPatch(typeof(UIManager), "OnMapReadyCallback")]
        [HarmonyPostfix]
        private static void OnMapReadyCallbackPatch()
        {

            // make the manager do workforce refresh so it works with workforce ratio override 
            WorkforceManager.Instance.DailyUpdate();
            // Each of these calls also triggers PostProcessWorkforceAllocation, so every pass also
            // tops up building staffing.
            WorkforceManager.Instance.DailyUpdate();
            WorkforceManager.Instance.DailyUpdate();
        }

        [HarmonyPatch(typeof(WorkforceManager), "DailyUpdate")]
        [HarmonyPostfix]
        private static void PostProcessWorkforceAllocation(WorkforceManager __instance)
        {
            if(__instance.NoUnemployment)
            {
                // This value comes through the Workforce getter, so GetWorkforcePatch's
                // fixed-ratio result is the one compared here.
                int assignableWorkers = PopulationManager.Instance.Workforce;
                int workersAssignedToBuildings = 0;
                System.Func<InteractiveBuilding, bool> countsTowardStaffing = (InteractiveBuilding building)
                			        => building.HasWorkforceAccess && !building.DesactivationByPlayer 
				                   && !building.IsPaused;
                // The same filtered list is used both to count current staffing and to receive
                // spare workers, so the two always agree on which buildings count.
                List<InteractiveBuilding> interactiveBuildings = GlobalAccessor.Level.GetStoredBuildings<InteractiveBuilding>(true)
						      	            .Where(countsTowardStaffing).ToList();
                foreach(InteractiveBuilding interactiveBuilding in interactiveBuildings)
                    workersAssignedToBuildings += interactiveBuilding.CurrentStaffing;

                if(assignableWorkers > workersAssignedToBuildings)
                {
                    logger.LogInfo($"Available workforce: {assignableWorkers}, assigned workforce: {workersAssignedToBuildings}");
                    int unassignedWorkers = assignableWorkers - workersAssignedToBuildings;
                    logger.LogInfo($"Unassigned workforce: {unassignedWorkers}"); 
                    foreach(InteractiveBuilding building in interactiveBuildings)
                    {
                        // Each building with room gets at most one extra worker per daily update,
                        // in list order. For example, with 3 spare workers and buildings A, B, C
                        // and D all below MaxStaff, A, B and C each gain one and the loop stops.
                        if(!building.IsPaused && (building.CurrentStaffing < building.MaxStaff))
                        {
                            building.CurrentStaffing++;
                            unassignedWorkers--;
                            if(unassignedWorkers<=0)
                                break;
                        }
                    }

                    // The list is walked only once. When fewer buildings have room than there are
                    // spare workers, the remainder is logged instead of being placed.
                    if(unassignedWorkers > 0)
                        logger.LogError($"{unassignedWorkers} workers were left unassigned. Bug in workforce allocation!");
                }
            }
        }


    }

}
