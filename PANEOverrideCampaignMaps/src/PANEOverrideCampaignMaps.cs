/*
 * A BepInEx plugin that uses Harmony to change how the game loads and saves maps. It redirects map
 * loads to .bytes files in the folder above the game's data folder. It also stamps a campaign map
 * name and period onto maps whose map name or city name appears in its two static lookup tables.
 * Awake must run first: it sets the shared logger, reads the optional reset flag from
 * ModConfigs.json, and only then installs the patches. The load patch swaps paths, the header
 * patch fixes parameters after a map is read, and the two editor patches rewrite the same
 * parameters before a map is saved.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using I2.Loc.SimpleJSON;
using UnityEngine;

namespace PANEOverrideCampaignMaps
{
    /// <summary>
    /// Registers the class with BepInEx using the three constants below, so the loader creates it
    /// and calls Awake.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class PANEOverrideCampaignMaps : BaseUnityPlugin
    {
        private const string ModGUID = "PANEOverrideCampaignMaps";
        private const string ModName = "PANE_OverrideCampaignMaps";
        private const string VersionString = "0.0.1";

        /// <summary>
        /// Assigned in Awake before CreateAndPatchAll runs, so every patch method below finds it
        /// non-null.
        /// </summary>
        private static ManualLogSource logger;
        /// <summary>
        /// Keyed by map name. Each value in missionToCampaignMaps appears as a key here, and the
        /// patches rely on that. They index this table directly after a rename, so a missing key
        /// would throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, Period> campaignMapPeriods = new Dictionary<string, Period> {
            {"Predynastic01-Nubt", Period.Predynastic},
            {"Predynastic02-Thinis", Period.Predynastic},
            {"Predynastic03-Perwadjyt", Period.Predynastic},

            {"Archaic01-Nekhen", Period.Archaic},
            {"Archaic02-MenNefer", Period.Archaic},
            {"Archaic03-Timna", Period.Archaic},
            {"Archaic04a-Abedju", Period.Archaic},
            {"Archaic04b-Behdet", Period.Archaic},
            
            {"OldKingdom01a-Abu", Period.OldKingdom},
            {"OldKingdom01b-SelimaOasis", Period.OldKingdom},
            {"OldKingdom02-Saqqara", Period.OldKingdom},
            {"OldKingdom03a-Meidum", Period.OldKingdom},
            {"OldKingdom03b-SerabitKhadim", Period.OldKingdom},
            {"OldKingdom04a-SouthDashur", Period.OldKingdom},
            {"OldKingdom04b-Buhen", Period.OldKingdom},
            {"OldKingdom05-NorthDashur", Period.OldKingdom},
            {"OldKingdom06a-On", Period.OldKingdom},
            {"OldKingdom06b-Iunet", Period.OldKingdom},
            {"OldKingdom07-Rostja", Period.OldKingdom},
            {"OldKingdom08a-BahariyaOasis", Period.OldKingdom},
            {"OldKingdom08b-Djedu", Period.OldKingdom},
            {"OldKingdom09a-DakhlaOasis", Period.OldKingdom},
            {"OldKingdom09b-DunqulOasis", Period.OldKingdom},
            
            {"MiddleKingdom01a-Thinis", Period.MiddleKingdom},
            {"MiddleKingdom01b-Waset", Period.MiddleKingdom},
            {"MiddleKingdom02a-Kebet", Period.MiddleKingdom},
            {"MiddleKingdom02b-MenatKhufu", Period.MiddleKingdom},
            {"MiddleKingdom03-Itjawy", Period.MiddleKingdom},
            {"MiddleKingdom04a-Iken", Period.MiddleKingdom},
            {"MiddleKingdom04b-Sawu", Period.MiddleKingdom},
            {"MiddleKingdom05a-Heh", Period.MiddleKingdom},
            {"MiddleKingdom05b-Bubastis", Period.MiddleKingdom},
            
            {"NewKingdom01a-Khmun", Period.NewKingdom},
            {"NewKingdom01b-Sauty", Period.NewKingdom},
            {"NewKingdom02a-Byblos", Period.NewKingdom},
            {"NewKingdom02b-Baki", Period.NewKingdom},
            {"NewKingdom03a-Rowarty", Period.NewKingdom},
            {"NewKingdom03b-Hetepsenusret", Period.NewKingdom},
            
            {"ValleyKings01-Thutmose", Period.ValleyOfTheKings},
            {"ValleyKings02-Tut", Period.ValleyOfTheKings},
            {"ValleyKings03-Seti", Period.ValleyOfTheKings},

            {"RamsesII01-Sumur", Period.RamsesIIAcrossEgy},
            {"RamsesII02-Qadesh", Period.RamsesIIAcrossEgy},
            {"RamsesII03-AbuSimbel", Period.RamsesIIAcrossEgy},
            {"RamsesII04-Ramses", Period.RamsesIIAcrossEgy},
            
            {"AncientConquerors01-PiYer", Period.AncientConquerors},
            {"AncientConquerors02-Migdol", Period.AncientConquerors},
            {"AncientConquerors03-Tanis", Period.AncientConquerors},
            
            {"CleopatrasCapitol01-Alexandria", Period.CleopatrasCapitol},
            {"CleopatrasCapitol02-Ptolemy", Period.CleopatrasCapitol},
            {"CleopatrasCapitol03-Maritis", Period.CleopatrasCapitol},
            {"CleopatrasCapitol04-Cleopatra", Period.CleopatrasCapitol},
            {"CleopatrasCapitol05-Actium", Period.CleopatrasCapitol},
        };

        /// <summary>
        /// Keyed by the value a map holds in CityName. For a/b pairs the numbers run backwards in
        /// some places, e.g. #207 goes to Archaic04a and #206 to Archaic04b, so entries cannot be
        /// derived from the mission number.
        /// </summary>
        private static readonly Dictionary<string, string> missionToCampaignMaps = new Dictionary<string, string> {
            {"Missions/#200_name", "Predynastic01-Nubt"},
            {"Missions/#201_name", "Predynastic02-Thinis"},
            {"Missions/#202_name", "Predynastic03-Perwadjyt"},

            {"Missions/#203_name", "Archaic01-Nekhen"},
            {"Missions/#204_name", "Archaic02-MenNefer"},
            {"Missions/#205_name", "Archaic03-Timna"},
            {"Missions/#207_name", "Archaic04a-Abedju"},
            {"Missions/#206_name", "Archaic04b-Behdet"},
            
            {"Missions/#209_name", "OldKingdom01a-Abu"},
            {"Missions/#208_name", "OldKingdom01b-SelimaOasis"},
            {"Missions/#210_name", "OldKingdom02-Saqqara"},
            {"Missions/#212_name", "OldKingdom03a-Meidum"},
            {"Missions/#211_name", "OldKingdom03b-SerabitKhadim"},
            {"Missions/#214_name", "OldKingdom04a-SouthDashur"},
            {"Missions/#213_name", "OldKingdom04b-Buhen"},
            {"Missions/#215_name", "OldKingdom05-NorthDashur"},
            {"Missions/#217_name", "OldKingdom06a-On"},
            {"Missions/#216_name", "OldKingdom06b-Iunet"},
            {"Missions/#218_name", "OldKingdom07-Rostja"},
            {"Missions/#219_name", "OldKingdom08a-BahariyaOasis"},
            {"Missions/#220_name", "OldKingdom08b-Djedu"},
            {"Missions/#222_name", "OldKingdom09a-DakhlaOasis"},
            {"Missions/#221_name", "OldKingdom09b-DunqulOasis"},
            
            {"Missions/#223_name", "MiddleKingdom01a-Thinis"},
            {"Missions/#224_name", "MiddleKingdom01b-Waset"},
            {"Missions/#225_name", "MiddleKingdom02a-Kebet"},
            {"Missions/#226_name", "MiddleKingdom02b-MenatKhufu"},
            {"Missions/#227_name", "MiddleKingdom03-Itjawy"},
            {"Missions/#228_name", "MiddleKingdom04a-Iken"},
            {"Missions/#229_name", "MiddleKingdom04b-Sawu"},
            {"Missions/#230_name", "MiddleKingdom05a-Heh"},
            {"Missions/#231_name", "MiddleKingdom05b-Bubastis"},
            
            {"Missions/#232_name", "NewKingdom01a-Khmun"},
            {"Missions/#233_name", "NewKingdom01b-Sauty"},
            {"Missions/#234_name", "NewKingdom02a-Byblos"},
            {"Missions/#235_name", "NewKingdom02b-Baki"},
            {"Missions/#236_name", "NewKingdom03a-Rowarty"},
            {"Missions/#237_name", "NewKingdom03b-Hetepsenusret"},
            
            {"Missions/#C38_name", "ValleyKings01-Thutmose"},
            {"Missions/#C39_name", "ValleyKings02-Tut"},
            {"Missions/#C40_name", "ValleyKings03-Seti"},

            {"Missions/#C41_name", "RamsesII01-Sumur"},
            {"Missions/#C42_name", "RamsesII02-Qadesh"},
            {"Missions/#C43_name", "RamsesII03-AbuSimbel"},
            {"Missions/#C44_name", "RamsesII04-Ramses"},
            
            {"Missions/#C45_name", "AncientConquerors01-PiYer"},
            {"Missions/#C46_name", "AncientConquerors02-Migdol"},
            {"Missions/#C47_name", "AncientConquerors03-Tanis"},
            
            {"Missions/#C48_name", "CleopatrasCapitol01-Alexandria"},
            {"Missions/#C49_name", "CleopatrasCapitol02-Ptolemy"},
            {"Missions/#C50_name", "CleopatrasCapitol03-Maritis"},
            {"Missions/#C51_name", "CleopatrasCapitol04-Cleopatra"},
            {"Missions/#C52_name", "CleopatrasCapitol05-Actium"},
        };

        /// <summary>
        /// Stays false unless ModConfigs.json exists, parses, and sets
        /// ResetStartingDateInMapEditor.
        /// </summary>
        private static bool resetStartingDateInMapEditor = false;

        private void Awake()
        {
            logger = Logger; // the Logger instance in BaseUnityPlugin is protected, so it is kept in a static field for the patches
            logger.LogInfo($"Plugin {ModGUID} is loaded!");

            // Resolves to a file beside the game's data folder rather than inside it.
            string configPath = Path.Combine(UnityEngine.Application.dataPath, "../ModConfigs.json");
            // A missing file is not logged and keeps the default, so the editor reset stays off.
            if (File.Exists(configPath)) {
                JSONNode json;
                // Any exception while reading or parsing is caught and logged, so a bad config
                // never stops the patches from being installed.
                try {
                    json = JSON.Parse(File.ReadAllText(configPath));
                    resetStartingDateInMapEditor = json["ResetStartingDateInMapEditor"].AsBool;
                } catch (System.Exception) {
                    logger.LogInfo("Invalid ModConfigs.json file. Ensure that file format is a valid JSON.");
                }
            }

            // Harmony scans this class for HarmonyPatch attributes; none of the prefixes or
            // postfixes take effect before this call.
            Harmony.CreateAndPatchAll(typeof(PANEOverrideCampaignMaps));
            logger.LogInfo($"{ModGUID} applied!");
        }

        /// <summary>
        /// Prefix on LevelMap.LoadMap. The ref parameters let it replace the arguments the original
        /// method receives, and returning true lets the original run with them.
        /// </summary>
        [HarmonyPatch(typeof(LevelMap), "LoadMap")]
        [HarmonyPrefix]
        private static bool LoadMapPrefix(ref string savePath, ref bool fromResources)
        {
            logger.LogInfo($"fromResources: {fromResources}, savePath: {savePath}");
            // For savePath "Campaign/Foo" this becomes dataPath + "/../Campaign/Foo.bytes". The
            // file is only used by the first branch below.
            string modResByteFile = Path.Combine(UnityEngine.Application.dataPath, $"../{savePath}.bytes");

            // mod resources (campaign maps should always be from resources, but the level editor potentially still uses it)
            if (fromResources && IsMapFromResources(savePath) && File.Exists(modResByteFile)) {
                logger.LogInfo("Overriding map preview");
                fromResources = false;
                // Replaces the resource path with the full file path, so the original method reads
                // the disk file instead.
                savePath = modResByteFile;
            }

            // always load from files
            else if (savePath.EndsWith(".bytes")) {
                logger.LogInfo("Overriding loading map");
                fromResources = false;
            }

            return true;
        }

        /// <summary>
        /// Runs after the map header is deserialized, so MapName and CityName already hold the
        /// values read from the file. A MapName match only sets the period. A CityName match also
        /// renames the map. If neither matches, the map is left untouched.
        /// </summary>
        [HarmonyPatch(typeof(LevelMap), "DeserializeParamHeaderBlock")]
        [HarmonyPostfix]
        private static void DeserializeParamHeaderBlockPostfix(ref LevelMap __instance)
        {
            if (campaignMapPeriods.ContainsKey(__instance.MapName)) {
                __instance.CampaignPeriod = campaignMapPeriods[__instance.MapName];
                logger.LogInfo($"Setting campaign period for map {__instance.MapName} to {__instance.CampaignPeriod}");
            }
            else if (missionToCampaignMaps.ContainsKey(__instance.CityName)) {
                logger.LogInfo($"Previous mission params for map {__instance.CityName}. MapName: {__instance.MapName}, CampaignPeriod: {__instance.CampaignPeriod}");
                
                // Renames the map first; the next line then looks up the period under the new
                // name, which relies on the invariant noted on campaignMapPeriods.
                __instance.MapName = missionToCampaignMaps[__instance.CityName];
                __instance.CampaignPeriod = campaignMapPeriods[__instance.MapName];
                
                logger.LogInfo($"Updated mission params for map {__instance.CityName}. MapName: {__instance.MapName}, CampaignPeriod: {__instance.CampaignPeriod}");
            }
        }

        /// <summary>
        /// Postfix on the editor's map-parameters save. The four-underscore parameter is Harmony's
        /// convention for injecting the private field named _level from the MapEditor instance.
        /// </summary>
        [HarmonyPatch(typeof(MapEditor), "ModalSave_MapParameters")]
        [HarmonyPostfix]
        private static void ModalSave_MapParametersPostfix(LevelMap ____level)
        {
            // Only CityName is checked here, unlike the load postfix, so a map whose name already
            // matches but whose city name does not keeps its current period.
            if (missionToCampaignMaps.ContainsKey(____level.CityName)) {
                logger.LogInfo($"Map Editor: Previous mission params for map {____level.CityName}. MapName: {____level.MapName}, CampaignPeriod: {____level.CampaignPeriod}");
                
                ____level.MapName = missionToCampaignMaps[____level.CityName];
                ____level.CampaignPeriod = campaignMapPeriods[____level.MapName];
                
                logger.LogInfo($"Map Editor: Updated mission params for map {____level.CityName}. MapName: {____level.MapName}, CampaignPeriod: {____level.CampaignPeriod}");
            }
        }

        /// <summary>
        /// Matches by prefix only: "Campaign/Foo" and "Custom Maps/Bar" return true, while a path
        /// such as "Saves/Foo" returns false and keeps its resource load.
        /// </summary>
        private static bool IsMapFromResources(string savePath)
        {
            return savePath.StartsWith("Campaign") || savePath.StartsWith("Custom Maps");
        }

        /// <summary>
        /// Prefix on LevelMap.SaveMap. It changes the instance before the original serializes it,
        /// so the written file carries the corrected values.
        /// </summary>
        [HarmonyPatch(typeof(LevelMap), "SaveMap")]
        [HarmonyPrefix]
        private static bool SaveMapPrefix(LevelMap __instance)
        {
            // Only editor saves are touched; in any other game mode the map is saved exactly as
            // the game holds it.
            if (GlobalAccessor.CurrentMode == GlobalAccessor.GameMode.LevelEditor) {
                // Repeats the CityName rename from the modal postfix because a save can happen
                // without passing through that modal.
                if (missionToCampaignMaps.ContainsKey(__instance.CityName)) {
                    logger.LogInfo($"Map Editor save: Previous mission params for map {__instance.CityName}. MapName: {__instance.MapName}, CampaignPeriod: {__instance.CampaignPeriod}");
                
                    __instance.MapName = missionToCampaignMaps[__instance.CityName];
                    __instance.CampaignPeriod = campaignMapPeriods[__instance.MapName];
                
                    logger.LogInfo($"Map Editor save: Updated mission params for map {__instance.CityName}. MapName: {__instance.MapName}, CampaignPeriod: {__instance.CampaignPeriod}");
                }

                if (resetStartingDateInMapEditor) {
                    // reset progression date for map in editor, so as not to apparently change starting year when playing from editor
                        // this check is done here instead of in ModalSave_MapParameters, because the map editor allows saving while testing
                    logger.LogInfo("Resetting days progression for map in editor.");
                    // Puts the calendar back to the first day of the starting year, month and day
                    // both counting from zero.
                    __instance.CurrentYear = __instance.StartingYear;
                    __instance.CurrentMonth = 0;
                    __instance.CurrentDay = 0;
                    // Money counters (debt, last salary and tax payments, annual salary total) are
                    // zeroed so a test session's spending is not written into the saved map.
                    __instance.DebtCount = 0;
                    __instance.LastPaidSalaries = 0;
                    __instance.LastPaidTaxes = 0;
                    __instance.PersonalSalaryAnnualTotal = 0;
                    // Gift and theft tracking are reset to the values assigned here, so they do
                    // not carry over from the test session.
                    __instance.GiftMadeThisYear = 0;
                    __instance.LastGiftMadeMonth = -1;
                    __instance.LastGiftMadeYear = -99999999;
                    __instance.TheftThisYear = 0;
                    // The salary rank is pulled back to the value stored in PharaohRank.
                    __instance.CurrentSalaryRank = __instance.PharaohRank;
                    // New TreasuryData objects replace both years' records, dropping everything
                    // gathered while testing.
                    __instance.ThisYearTreasuryData = new TreasuryData();
                    __instance.LastYearTreasuryData = new TreasuryData();
                    // Clears pending notifications and instantiated events so the saved map starts
                    // with none.
                    __instance.Notifications.Clear();
                    __instance.InstantiatedEvents.Clear();
                }
            }

            // Returning true lets the original SaveMap run on the modified instance.
            return true;
        }
    }
}
