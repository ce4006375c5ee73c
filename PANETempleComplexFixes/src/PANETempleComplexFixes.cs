/*
 * A BepInEx plugin that, on load, applies Harmony patches to the game's flood, house update and
 * house downgrade logic, all declared in this class. The flood postfix raises the next flood
 * quality when the temple complex deity is Osiris. The house patches act when the deity is Ptah:
 * on even days they lower several walker-visit counters, and with the oracle upgrade they halve
 * the downgrade day limit. A separate postfix rewrites a house's condition text whenever a
 * downgrade check succeeds, for any deity.
 */
using BepInEx.Logging;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PANETempleComplexFixes;

[BepInPlugin(ModGUID, ModName, VersionString)]
public class PANETempleComplexFixes : BaseUnityPlugin
{
    private const string ModGUID = "PANETempleComplexFixes";
    private const string ModName = "PANE.TempleComplexFixes";
    private const string VersionString = "0.0.1";
    private static ManualLogSource logger;

    private void Awake()
    {
        // Stored statically because the Harmony patch methods are static and have no instance
        // Logger.
        logger = Logger;
        logger.LogInfo($"Plugin {ModName} is loaded!");
        // Harmony scans this class for HarmonyPatch attributes, so every patch below is applied
        // here in one call.
        Harmony.CreateAndPatchAll(typeof(PANETempleComplexFixes));
        logger.LogInfo($"{ModName} applied!");
    }

    /*
        Think we're safe to increase the flood level as it accounts for the various doomsday conditions. We clamp to 1f anyway.
    */
    [HarmonyPatch(typeof(FloodManager), nameof(FloodManager.ComputeNextFloodQuality))]
    [HarmonyPostfix]
    static void ComputeNextFloodQualityPatch(FloodManager __instance, float baseQuality)
    {
        TempleComplex templeComplex = MapGameplay.Instance?.TempleComplex;
        if (templeComplex != null && templeComplex.Deity == DeityName.Osiris)
        {
            float osirisBonus = ReligionManager.Instance.Settings.OsirisTempleBonus;
            logger.LogInfo($"Osiris temple bonus flood value: {osirisBonus}");
            // Adds the bonus to the value the original method already computed. For example, 0.9
            // plus a 0.2 bonus gives 1.1, which the clamp cuts to 1.
            float bonusCalc = __instance.NextFloodQuality + osirisBonus;
            __instance.NextFloodQuality = Mathf.Clamp(bonusCalc, 0f, 1f);
        }
    }

    /*
        Reduce walker visits to specified buildings to grow more quickly given it's locked behind a 2nd time each day this runs.
    */
    [HarmonyPatch(typeof(Building), nameof(Building.DailyUpdate))]
    [HarmonyPostfix]
    static void HouseDailyUpdatePatch(Building __instance)
    {
        if (__instance is House)
        {
            TempleComplex templeComplex = MapGameplay.Instance.TempleComplex;
            var isPtah = templeComplex != null && templeComplex.Deity == DeityName.Ptah;

            // Runs every second day. Each decrement offsets one day of the counters' daily growth.
            if (TimeManager.Instance.CurrentDay % 2 == 0 && isPtah)
            {
                __instance.DaySinceWalkerVisited[(int)WalkerType.Booth]--;
                __instance.DaySinceWalkerVisited[(int)WalkerType.Bazaarman]--;
                __instance.DaySinceWalkerVisited[(int)WalkerType.BeerMerchant]--;
                __instance.DaySinceWalkerVisited[(int)WalkerType.Entertainer]--;
                __instance.DaySinceWalkerVisited[(int)WalkerType.Actor]--;
                __instance.DaySinceWalkerVisited[(int)WalkerType.Charioteer]--;
                // Clerk is only lowered when the oracle upgrade is present.
                if (templeComplex.OracleUpgrade) __instance.DaySinceWalkerVisited[(int)WalkerType.Clerk]--;
            }

            // Days divisible by 4 also pass the even-day check above. So with the oracle upgrade
            // on day 4, Booth drops by 2 in total, while on day 2 it drops by 1.
            if (TimeManager.Instance.CurrentDay % 4 == 0 && isPtah && templeComplex.OracleUpgrade)
            {
                __instance.DaySinceWalkerVisited[(int)WalkerType.Booth]--;
            }
        }
    }

    /*
        Downgrade locked to Ptah due to doomsday only affecting T3 & T4
    */
    [HarmonyPatch(typeof(House), nameof(House.HasValidDowngradeConditions))]
    [HarmonyPrefix]
    static bool HasValidDowngradeConditionsPrefix(
        House __instance,
        HouseSettings ____settings,
        ref int daysLimit
    )
    {
        TempleComplex templeComplex = MapGameplay.Instance.TempleComplex;
        if (
            templeComplex != null
            && templeComplex.Deity == DeityName.Ptah
            && templeComplex.OracleUpgrade
        )
        {
            // Integer division rounds down, so a limit of 7 becomes 3.
            daysLimit = daysLimit / 2;
        }
        // Returning true lets the original method run, using the halved limit.
        return true;
    }
    /// <summary>
    /// __result is not taken by ref, so this postfix cannot change the outcome. It only replaces
    /// CurrentConditions, and unlike the prefix it has no deity check.
    /// </summary>
    [HarmonyPatch(typeof(House), nameof(House.HasValidDowngradeConditions))]
    [HarmonyPostfix]
    static void HasValidDowngradeConditionsPostfix(
        House __instance,
        HouseSettings ____settings,
        bool __result
    )
    {
        if (__result)
        {
            if (
                __instance.CurrentConditions
                == ____settings.HouseEvolutionLocales.Devolve_NoMortuary
            )
            {
                // The else-if keeps a value set in the second branch from being remapped again
                // within the same call.
                __instance.CurrentConditions =
                    ____settings.HouseEvolutionLocales.Devolve_NoPhysician;
            }
            else if (
                __instance.CurrentConditions
                == ____settings.HouseEvolutionLocales.Evolve_NoMortuary
            )
            {
                __instance.CurrentConditions =
                    ____settings.HouseEvolutionLocales.Devolve_NoMortuary;
            }
        }
    }
}
