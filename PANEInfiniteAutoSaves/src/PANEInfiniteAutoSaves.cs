/*
 * Adds a BepInEx plugin that, if the ModConfigs.json flag allows, uses Harmony to patch the game's
 * TimeManager so that each new year writes its own separately named save file. The IncrementYear
 * prefix stores the player's autosave option in a static field and turns it off, and the postfix
 * puts the stored value back. The CurrentDay setter postfix reads that option and, on the first
 * day of the year, saves under a name built from the city, the in-game date and the real time.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using System.IO;
using I2.Loc;
using I2.Loc.SimpleJSON;
using System;

namespace PANEInfiniteAutoSaves;

[BepInPlugin(ModGUID, ModName, VersionString)]
public class PANEInfiniteAutoSaves : BaseUnityPlugin
{
    private const string ModGUID = "PANEInfiniteAutoSaves";
    private const string ModName = "PANE_InfiniteAutoSaves";
    private const string VersionString = "0.0.1";
    private static ManualLogSource logger;
    private static bool autoSaveEnabledTemp;

    private void Awake()
    {
        logger = Logger;
        logger.LogInfo($"Plugin {ModGUID} is loaded!");

        string configPath = Path.Combine(Application.dataPath, "../ModConfigs.json");
        // Patching stays on when the config file is absent or cannot be parsed.
        bool patchEnabled = true;

        if (File.Exists(configPath))
        {
            try
            {
                JSONNode modConfigs = JSON.Parse(File.ReadAllText(configPath));
                patchEnabled = modConfigs["EnableInfiniteAutoSaves"].AsBool;
            }
            catch (Exception)
            {
                logger.LogInfo("Invalid ModConfigs.json file. Ensure that file format is a valid JSON.");
            }
        }

        if (patchEnabled)
        {
            // Applies every Harmony-attributed method declared in this class.
            Harmony.CreateAndPatchAll(typeof(PANEInfiniteAutoSaves));
            logger.LogInfo($"{ModGUID} applied!");
        }
    }

    [HarmonyPatch(typeof(TimeManager), nameof(TimeManager.IncrementYear))]
    [HarmonyPrefix]
    static bool IncrementYearCustomSavePrefix()
    {
        autoSaveEnabledTemp = GlobalAccessor.PlayerOptions.Gameplay.AutoSaveEnabled;
        logger.LogInfo($"Current autosave option value: {autoSaveEnabledTemp}");

        // Temporarily disable the native autosave so it doesn't interfere with this process.
        GlobalAccessor.PlayerOptions.Gameplay.AutoSaveEnabled = false;

        // Returning true lets the original IncrementYear run after this prefix.
        return true;
    }

    [HarmonyPatch(typeof(TimeManager), nameof(TimeManager.IncrementYear))]
    [HarmonyPostfix]
    static void IncrementYearCustomSavePostfix(TimeManager __instance)
    {
        // Restore the autosave option value.
        GlobalAccessor.PlayerOptions.Gameplay.AutoSaveEnabled = autoSaveEnabledTemp;
    }

    [HarmonyPatch(typeof(TimeManager), "set_" + nameof(TimeManager.CurrentDay))]
    [HarmonyPostfix]
    static void SaveAtEndOfFirstDayOfYear(TimeManager __instance, int value)
    {
        // The value being assigned must be day 1 of month 0, and YearsElapsed must be above zero,
        // so the very first year of a game is not saved.
        if (GlobalAccessor.PlayerOptions.Gameplay.AutoSaveEnabled && value == 1 && __instance.CurrentMonth == 0 && __instance.YearsElapsed > 0)
        {
            LevelMap level = GlobalAccessor.Level;
            UIManager uiManager = UIManager.Instance;

            string monthInCustomFormat = TextInfosHelper.ConvertMonthToShortName(level.CurrentMonth);
            int year = level.CurrentYear;
            // For example, year -250 becomes "250-BC" and year 1200 becomes "1200-AD".
            string yearInCustomFormat = year >= 0 ? $"{year}-AD" : $"{-year}-BC";

            string dateInCustomFormat = monthInCustomFormat + "-" + yearInCustomFormat;
            string cityName = LocalizationManager.GetTranslation(level.CityName);
            // The real-time stamp keeps saves made on the same in-game date from sharing a name.
            string timestampInNativeFormat = DateTime.Now.ToString("dd-MMM-yyyy_HH-mm-ss");
            string saveGameName = cityName + "-" + dateInCustomFormat + "-" + timestampInNativeFormat + "." + SerializationSettings.SaveExtension;
            string newSaveGamePath = Path.Combine(SerializationSettings.CurrentFamilySavePath, saveGameName);
            logger.LogInfo($"Savegame path: {newSaveGamePath}");

            // Records the pause state so the game resumes only if it was running before the save.
            bool wasGamePaused = __instance.IsPaused;
            __instance.PauseGame(true);
            uiManager.StackObscurationState();
            FileManager.IsFamilyValidOrTryToFix();
            level.SaveMap(newSaveGamePath);
            uiManager.ApplyLastObscurationState();
            __instance.PauseGame(wasGamePaused);
            logger.LogInfo($"Savegame done!");
        }
    }
}
