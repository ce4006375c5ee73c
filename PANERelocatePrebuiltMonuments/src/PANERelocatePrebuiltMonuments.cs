/*
 * Uses Harmony patches, applied from a BepInEx plugin, to change how monuments behave in the
 * cities listed in a fixed table. When a listed monument type is initialized in its city, it is
 * marked as prebuilt and the lock states are recomputed. Listed types with a stored prebuilt
 * monument become locked, and the other listed types become unlocked, both in the level's building
 * states and in the UI building bar. While such a monument is unfinished, each daily update
 * instantly finishes its remaining steps. Loading a listed map first unlocks every listed type.
 * Area validation, map readiness and construction completion are also patched.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using BepInEx.Logging;
using System.Linq;
using System.Reflection;

namespace PANERelocatePrebuiltMonuments;

[BepInPlugin(ModGUID, ModName, VersionString)]
public class PANERelocatePrebuiltMonuments : BaseUnityPlugin
{
    private const string ModGUID = "PANERelocatePrebuiltMonuments";
    private const string ModName = "PANE_RelocatePrebuiltMonuments";
    private const string VersionString = "0.0.1";

    private static ManualLogSource logger;

    /// <summary>
    /// Keys are compared with GlobalAccessor.Level.CityName, and each value lists the building
    /// types handled as prebuilt in that city. For example, "Missions/#C40_name" covers Monument15
    /// and Monument16.
    /// </summary>
    private static Dictionary<string, List<BuildingType>> mapPrebuiltMonuments = new Dictionary<string, List<BuildingType>>
    {
        { "Missions/#C39_name", new List<BuildingType> { BuildingType.Monument15 } },
        { "Missions/#C40_name", new List<BuildingType> { BuildingType.Monument15, BuildingType.Monument16 } },
        { "Missions/#C44_name", new List<BuildingType> { BuildingType.Monument15, BuildingType.Monument16, BuildingType.Monument17 } },
        { "Missions/#C49_name", new List<BuildingType> { BuildingType.FactoryMerchBeverageA3 } },
        { "Missions/#C51_name", new List<BuildingType> { BuildingType.FactoryMerchBeverageA3, BuildingType.FactoryMerchBeverageA1 } }
    };

    private void Awake()
    {
        logger = this.Logger;

        // Plugin startup logic
        logger.LogInfo($"Plugin PANERelocatePrebuiltMonuments is loaded!");

        // CreateAndPatchAll reads the Harmony attributes on this class, so every patch method
        // below must stay static here.
        Harmony.CreateAndPatchAll(typeof(PANERelocatePrebuiltMonuments));
        logger.LogInfo("PANERelocatePrebuiltMonuments applied!");
    }

    [HarmonyPatch(typeof(Monument), nameof(Monument.Initialize))]
    [HarmonyPostfix]
    private static void PrebuiltMonumentPatch(Monument __instance, List<IMonumentStep> ____steps, ref int ____currentStepIndex)
    {
        // This is a postfix, so it runs after Initialize. Calling ComputeRequiredMonument after
        // setting WasPreBuilt lets the recompute lock this type.
        if (isAllowedPrebuiltMonument(__instance.Type))
        {
            __instance.WasPreBuilt = true;
            Monument.ComputeRequiredMonument();
        }
    }

    /// <summary>
    /// Returns true only when the current city is a key and its list contains the type. Any
    /// unlisted city gives false.
    /// </summary>
    private static bool isAllowedPrebuiltMonument(BuildingType type)
    {
        bool result = false;
        string cityName = GlobalAccessor.Level.CityName;
        if (mapPrebuiltMonuments.ContainsKey(cityName))
            result = mapPrebuiltMonuments[cityName].Contains(type);
        return result;
    }

    [HarmonyPatch(typeof(Monument), nameof(Monument.DailyUpdate))]
    [HarmonyPostfix]
    private static void DailyUpdatePostfix(Monument __instance, List<IMonumentStep> ____steps, ref int ____currentStepIndex)
    {
        // Runs only for listed types that are not finished, and never while
        // GlobalAccessor.DeserializationStep is set.
        if (isAllowedPrebuiltMonument(__instance.Type) && !__instance.IsFinished && !GlobalAccessor.DeserializationStep)
        {
            // The ref parameter writes the private step index back through Harmony. Each pass
            // calls InstantFinish on the current step, then increments the index and invokes the
            // private StartCurrentStep with Restart. For example, with 3 steps at index 1, steps 1
            // and 2 are finished, and the index ends at 3.
            for (; ____currentStepIndex < ____steps.Count; ____currentStepIndex++, __instance.GetType().GetMethod("StartCurrentStep", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, [EStartStepMode.Restart]))
                ____steps[____currentStepIndex].InstantFinish();
            // DestroyEntry is private, so it is reached by reflection after all steps are
            // finished.
            __instance.GetType().GetMethod("DestroyEntry", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, []);

        }
    }


    [HarmonyPatch(typeof(Monument), nameof(Monument.ComputeRequiredMonument))]
    [HarmonyPostfix]
    private static void ComputeRequiredMonumentPatch()
    {
        logger.LogInfo("Called ComputeRequiredMonument");
        LevelMap level = GlobalAccessor.Level;
        if (mapPrebuiltMonuments.ContainsKey(level.CityName))
        {
            List<BuildingType> cityMonuments = mapPrebuiltMonuments[level.CityName];
            var storedMonuments = level.GetStoredBuildings<Monument>(true);
            // Collects the types of stored monuments whose WasPreBuilt is set.
            var preBuiltMonuments = storedMonuments.Where(m => m.WasPreBuilt).Select(m => m.Type).ToList();

            foreach (BuildingType type in cityMonuments)
            {
                // The building bar is read by reflection from a private UIManager field so its
                // lock icons match the level's building states; before the bar exists only the
                // states are set, and OnMapReadyCallback sets its icons later.
                BuildingBar buildingBar = (BuildingBar) UIManager.Instance.GetType().GetField("_buildingBar", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(UIManager.Instance);
                // For example, in "Missions/#C40_name" with only Monument15 prebuilt, Monument15
                // is locked and Monument16 is unlocked. The null-conditional calls leave the icons
                // untouched when the bar is missing.
                if (!preBuiltMonuments.Contains(type))
                {
                    logger.LogInfo($"Unlocking building: {type}");
                    level.BuildingStates[type] = MapBuildingState.Unlocked;
                    buildingBar?.SetBuildingLock(type, false);
                } else
                {
                    logger.LogInfo($"Locking building: {type}");
                    level.BuildingStates[type] = MapBuildingState.Locked;
                    buildingBar?.SetBuildingLock(type, true);
                }

            }
        }

    }

    [HarmonyPatch(typeof(UIManager), nameof(UIManager.OnMapReadyCallback))]
    [HarmonyPostfix]
    private static void OnMapReadyCallbackPatch()
    {
        // Once the map is ready, recomputing for a listed city brings the building bar's icons
        // into line with the states.
        if (mapPrebuiltMonuments.ContainsKey(GlobalAccessor.Level.CityName))
            Monument.ComputeRequiredMonument();
    }


    [HarmonyPatch(typeof(GoodCostConstraintSettings), nameof(GoodCostConstraintSettings.PostProcessValidateBuildArea))]
    [HarmonyPrefix]
    private static bool GoodCostConstraintSettingsPatch(GoodCostConstraintSettings __instance, Building building)
    {
        // A prefix that returns false skips the original validation. The first required merch
        // quantity is cleared for listed types in the current city.
        if (isAllowedPrebuiltMonument(building.Type))
        {
            __instance.NecessaryMerch[0].Quantity = 0;
            return false;
        }
        // Monument17 or Monument18, when not listed for this city, gets a first merch requirement
        // of 24000, and the original method still runs.
        if (building.Type == BuildingType.Monument17 || building.Type == BuildingType.Monument18)
            __instance.NecessaryMerch[0].Quantity = 24000f;

        return true;
    }


    [HarmonyPatch(typeof(LevelMap), nameof(LevelMap.LoadMap))]
    [HarmonyPostfix]
    private static void LoadMapPostfix(LevelMap __result)
    {
        // Guards against a null map or city name. Every listed type is unlocked here, and the
        // later recompute locks those already prebuilt.
        if (__result != null && __result.CityName != null && mapPrebuiltMonuments.ContainsKey(__result.CityName))
        {
            foreach (BuildingType type in mapPrebuiltMonuments[__result.CityName])
                __result.BuildingStates[type] = MapBuildingState.Unlocked;
        }
    }

    [HarmonyPatch(typeof(Monument), nameof(Monument.OnMonumentConstructionFinished))]
    [HarmonyPrefix]
    private static bool OnMonumentConstructionFinishedPatch(Monument __instance)
    {
        // For a prebuilt monument, the entry is destroyed and the original completion handler is
        // skipped by returning false.
        if (__instance.WasPreBuilt)
        {
            __instance.GetType().GetMethod("DestroyEntry", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, []);
            return false;
        }
        return true;
    }
}
