/*
 * Runs as a BepInEx plugin whose Awake reads an optional JSON setting and, unless it is false,
 * applies the Harmony patches declared on this class. The patches force the above-water bridge
 * range to a fixed length before the game reads it, log that range on each direction check, and
 * set the Bridge2 state in every map LevelMap.LoadMap returns.
 */
using System;
using BepInEx;
using I2.Loc.SimpleJSON;
using HarmonyLib;
using BepInEx.Logging;
using System.IO;
using UnityEngine;

namespace PANEAllowLongBridges
{
    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class PANEAllowLongBridges : BaseUnityPlugin
    {
        private const string ModGUID = "PANEAllowLongBridges";
        private const string ModName = "PANE_AllowLongBridges";
        private const string VersionString = "0.0.1";
        private static ManualLogSource logger;

        private void Awake()
        {
            logger = Logger;
            logger.LogInfo("Plugin PANEAllowLongBridges is loaded!");

            string modConfigsPath = Path.Combine(Application.dataPath, "../ModConfigs.json");
            // Defaults to true, so a missing file or one that throws while parsing still gets the
            // patches.
            bool allowLongBridges = true;
            if (File.Exists(modConfigsPath))
            {
                try
                {
                    allowLongBridges = JSON.Parse(File.ReadAllText(modConfigsPath))["AllowLongBridges"].AsBool;
                }
                catch (Exception)
                {
                    logger.LogInfo("Invalid ModConfigs.json file. Ensure that file format is a valid JSON.");
                }
            }
            if (allowLongBridges)
            {
                // Applies every Harmony attribute in this class, so none of the patches below take
                // effect unless the setting is true.
                Harmony.CreateAndPatchAll(typeof(PANEAllowLongBridges));
                logger.LogInfo("PANEAllowLongBridges applied!");
            }
        }

        static int maxBridgeLength = 50;
        [HarmonyPatch(typeof(AboveWaterConstraintSettings), nameof(AboveWaterConstraintSettings.MaximumRange), MethodType.Getter)]
        [HarmonyPrefix]
        static bool GetMaximumRangePatch(ref int ____maximumRange)
        {
            // Harmony binds ____maximumRange by reference to the instance field _maximumRange;
            // writing it and returning true lets the original getter run and return 50.
            if (____maximumRange != maxBridgeLength) ____maximumRange = maxBridgeLength;
            return true;
        }

        [HarmonyPatch(typeof(AboveWaterConstraintSettings), nameof(AboveWaterConstraintSettings.CheckBridgeValidDirection))]
        [HarmonyPrefix]
        static bool CheckBridgeValidDirectionPatch(AboveWaterConstraintSettings __instance)
        {
            logger.LogInfo($"Bridge max length: {__instance.MaximumRange}");
            return true;
        }

        [HarmonyPatch(typeof(LevelMap), nameof(LevelMap.LoadMap))]
        [HarmonyPostfix]
        static void LoadMapPatch(LevelMap __result) => __result.BuildingStates[BuildingType.Bridge2] = MapBuildingState.WorkAgain;
    }
}
