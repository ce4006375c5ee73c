using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using I2.Loc.Pharaoh.Scripts.Managers.BattleSystem;
using I2.Loc.SimpleJSON;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PANEDifficultyLevelFixes
{
    /// <summary>
    /// BepInEx finds the plugin through this attribute and calls Awake once, which installs every
    /// patch in the class.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class PANEDifficultyLevelFixes : BaseUnityPlugin
    {
        /// <summary>
        /// ModGUID is also the prefix of the load and applied log messages written in Awake.
        /// </summary>
        private const string ModGUID = "PANEDifficultyLevelFixes";
        private const string ModName = "PANE_DifficultyLevelFixes";
        private const string VersionString = "0.0.1";

        /// <summary>
        /// Assigned from the instance Logger in Awake before patching, so every static patch method
        /// can log through it.
        /// </summary>
        private static ManualLogSource logger;
        /// <summary>
        /// Read once in Awake; it stays false if the config file is absent or if an exception is
        /// thrown before it is assigned.
        /// </summary>
        private static bool emulateVeryHardDifficulty;
        /// <summary>
        /// Set by LoadMapPatch and read and cleared by OnMapReadyCallbackPatch, so it depends on
        /// LoadMap running before the map-ready callback.
        /// </summary>
        private static bool isLoadingFromSave;

        // House level parameter overrides. Values are: Prosperity cap, Entertainment threshold, Tax rate multiplier.
        private static Dictionary<HouseLevel, List<int>> houseConfigsVeryHard = new Dictionary<HouseLevel, List<int>>()
        {
            { HouseLevel.Shanty, new List<int> {         0,  0,  0 } },
            { HouseLevel.Reed, new List<int> {           5,  0,  1 } },
            { HouseLevel.Wooden, new List<int> {        10,  0,  1 } },
            { HouseLevel.Stone, new List<int> {         15,  0,  1 } },
            { HouseLevel.Sturdy, new List<int> {        20,  0,  1 } },
            { HouseLevel.Painted, new List<int> {       25,  0,  1 } },
            { HouseLevel.Villa, new List<int> {         30, 10,  2 } },
            { HouseLevel.Elegant, new List<int> {       35, 20,  2 } },
            { HouseLevel.LargeHouse, new List<int> {    45, 25,  2 } },
            { HouseLevel.GrandManor, new List<int> {    50, 30,  2 } },
            { HouseLevel.BeautifulVilla, new List<int> {55, 35,  2 } },
            { HouseLevel.MagnificentVilla, new List<int> {60, 40, 3 } },
            { HouseLevel.ImposingMansion, new List<int> {65, 45, 3 } },
            { HouseLevel.Patrician, new List<int> {     70, 50,  3 } },
            { HouseLevel.Metropolitan, new List<int> {  75, 55,  4 } },
            { HouseLevel.Noble, new List<int> {        450, 60, 10 } },
            { HouseLevel.Prominent, new List<int> {    550, 65, 10 } },
            { HouseLevel.Grand, new List<int> {        650, 70, 12 } },
            { HouseLevel.GrandPalace, new List<int> {  750, 80, 12 } },
            { HouseLevel.GrandEstate, new List<int> { 1500, 90, 15 } },
            { HouseLevel.PalatialEstate, new List<int> {1800, 100, 15 } },
        };

        /// <summary>
        /// Used on Brutal when emulation is off, with the same column order as the Very Hard table.
        /// Both tables need a row for every Level in the game's config list, or CreateConfigFrom
        /// throws KeyNotFoundException.
        /// </summary>
        private static Dictionary<HouseLevel, List<int>> houseConfigsHard = new Dictionary<HouseLevel, List<int>>()
        {
            { HouseLevel.Shanty, new List<int> {        0,  0, 0 } },
            { HouseLevel.Reed, new List<int> {          5,  0, 1 } },
            { HouseLevel.Wooden, new List<int> {       10,  0, 1 } },
            { HouseLevel.Stone, new List<int> {        15,  0, 1 } },
            { HouseLevel.Sturdy, new List<int> {       20,  0, 1 } },
            { HouseLevel.Painted, new List<int> {      25,  0, 2 } },
            { HouseLevel.Villa, new List<int> {        30, 10, 2 } },
            { HouseLevel.Elegant, new List<int> {      35, 15, 2 } },
            { HouseLevel.LargeHouse, new List<int> {   45, 20, 2 } },
            { HouseLevel.GrandManor, new List<int> {   50, 25, 3 } },
            { HouseLevel.BeautifulVilla, new List<int> {55, 30, 3 } },
            { HouseLevel.MagnificentVilla, new List<int> {60, 35, 3 } },
            { HouseLevel.ImposingMansion, new List<int> {70, 40, 3 } },
            { HouseLevel.Patrician, new List<int> {    75, 45, 4 } },
            { HouseLevel.Metropolitan, new List<int> { 80, 50, 4 } },
            { HouseLevel.Noble, new List<int> {       450, 55, 10 } },
            { HouseLevel.Prominent, new List<int> {   600, 60, 10 } },
            { HouseLevel.Grand, new List<int> {       700, 65, 12 } },
            { HouseLevel.GrandPalace, new List<int> { 800, 75, 12 } },
            { HouseLevel.GrandEstate, new List<int> {1600, 85, 15 } },
            { HouseLevel.PalatialEstate, new List<int> {1900, 95, 16 } },
        };

        // Indices for the overrides list.
        private static int ProsperityCapIndex = 0;
        /// <summary>
        /// Column 1 holds the entertainment threshold, so the Hard row for Villa, {30, 10, 2},
        /// gives 10.
        /// </summary>
        private static int EntertainmentThresholdIndex = 1;
        /// <summary>
        /// Column 2 holds the tax multiplier, so Metropolitan on the Very Hard table gets 4.
        /// </summary>
        private static int TaxRateMultiplierIndex = 2;

        /// <summary>
        /// Null until the first GetConfig call builds it from the game's level configs; it is then
        /// reused for the rest of the process.
        /// </summary>
        private static Dictionary<HouseLevel, HouseLevelConfig> houseConfigDictVeryHard = null;
        /// <summary>
        /// Filled in the same pass as the Very Hard dictionary, and GetConfigPatch rebuilds both if
        /// either one is null.
        /// </summary>
        private static Dictionary<HouseLevel, HouseLevelConfig> houseConfigDictHard = null;

        /// <summary>
        /// Campaign maps in play order. Each inner list is one step and holds two names where the
        /// campaign offers parallel maps. ComputeNextMapPrefix walks this list to rebuild the
        /// completed list, so a current map missing from it would let the walk add every step.
        /// </summary>
        private static List<List<string>> campaignMapsOrder = new List<List<string>>()
        {
            new List<string> {"Predynastic01-Nubt" },
            new List<string> { "Predynastic02-Thinis" },
            new List<string> { "Predynastic03-Perwadjyt" },
            new List<string> { "Archaic01-Nekhen" },
            new List<string> { "Archaic02-MenNefer" },
            new List<string> { "Archaic03-Timna" },
            new List<string> { "Archaic04a-Abedju", "Archaic04b-Behdet" },
            new List<string> { "OldKingdom01a-Abu", "OldKingdom01b-SelimaOasis" },
            new List<string> { "OldKingdom02-Saqqara" },
            new List<string> { "OldKingdom03a-Meidum", "OldKingdom03b-SerabitKhadim" },
            new List<string> { "OldKingdom04a-SouthDashur", "OldKingdom04b-Buhen" },
            new List<string> { "OldKingdom05-NorthDashur" },
            new List<string> { "OldKingdom06a-On", "OldKingdom06b-Iunet" },
            new List<string> { "OldKingdom07-Rostja" },
            new List<string> { "OldKingdom08a-BahariyaOasis", "OldKingdom08b-Djedu" },
            new List<string> { "OldKingdom09a-DakhlaOasis", "OldKingdom09b-DunqulOasis" },
            new List<string> { "MiddleKingdom01a-Thinis", "MiddleKingdom01b-Waset" },
            new List<string> { "MiddleKingdom02a-Kebet", "MiddleKingdom02b-MenatKhufu" },
            new List<string> { "MiddleKingdom03-Itjawy" },
            new List<string> { "MiddleKingdom04a-Iken", "MiddleKingdom04b-Sawu" },
            new List<string> { "MiddleKingdom05a-Heh", "MiddleKingdom05b-Bubastis" },
            new List<string> { "NewKingdom01a-Khmun", "NewKingdom01b-Sauty" },
            new List<string> { "NewKingdom02a-Byblos", "NewKingdom02b-Baki" },
            new List<string> { "NewKingdom03a-Rowarty", "NewKingdom03b-Hetepsenusret" },
            new List<string> { "ValleyKings01-Thutmose" },
            new List<string> { "ValleyKings02-Tut" },
            new List<string> { "ValleyKings03-Seti" },
            new List<string> { "RamsesII01-Sumur" },
            new List<string> { "RamsesII02-Qadesh" },
            new List<string> { "RamsesII03-AbuSimbel" },
            new List<string> { "RamsesII04-Ramses" },
            new List<string> { "AncientConquerors01-PiYer" },
            new List<string> { "AncientConquerors02-Migdol" },
            new List<string> { "AncientConquerors03-Tanis" },
            new List<string> { "CleopatrasCapitol01-Alexandria" },
            new List<string> { "CleopatrasCapitol02-Ptolemy" },
            new List<string> { "CleopatrasCapitol03-Maritis" },
            new List<string> { "CleopatrasCapitol04-Cleopatra" },
            new List<string> { "CleopatrasCapitol05-Actium" },
        };
        /// <summary>
        /// When set, a fresh Brutal start under emulation also zeroes the level's personal savings.
        /// </summary>
        private static bool resetPersonalSavings = false;
        /// <summary>
        /// -1 means nothing has been captured yet. The &gt;= 0 checks in the restore paths skip
        /// restoring in that case.
        /// </summary>
        private static int currentMapPersonalSavings = -1;
        /// <summary>
        /// Gates the ComputeNextMap prefix and postfix and the two Start postfixes; when it is
        /// false they only log or do nothing.
        /// </summary>
        private static bool originalCampaignProgression = false;

        /// <summary>
        /// Maps that open a period. On a new start, MapGameplayStartPatch forces their savings to
        /// zero instead of restoring the captured value.
        /// </summary>
        private static List<string> startingPeriodMissions = new List<string>()
        {
            "Predynastic01-Nubt",
            "Archaic01-Nekhen",
            "OldKingdom01a-Abu",
            "OldKingdom01b-SelimaOasis",
            "MiddleKingdom01a-Thinis",
            "MiddleKingdom01b-Waset",
            "NewKingdom01a-Khmun",
            "NewKingdom01b-Sauty",
            "ValleyKings01-Thutmose",
            "ValleyKings02-Tut",
            "ValleyKings03-Seti",
            "RamsesII01-Sumur",
            "RamsesII03-AbuSimbel",
            "AncientConquerors01-PiYer",
            "AncientConquerors02-Migdol",
            "AncientConquerors03-Tanis",
            "CleopatrasCapitol01-Alexandria",
            "CleopatrasCapitol03-Maritis",
            "CleopatrasCapitol04-Cleopatra",
        };

        /// <summary>
        /// The config is read before patching, so every patch sees the final flag values. Without a
        /// file all flags stay false, and only the patches that check no flag change the game.
        /// </summary>
        private void Awake()
        {
            // The instance Logger is copied into the static field because the Harmony patch
            // methods are static.
            logger = Logger;
            logger.LogInfo($"Plugin {ModGUID} is loaded!");

            // Load mod settings via JSON file.
            string modConfigsPath = Path.Combine(Application.dataPath, "../ModConfigs.json");
            // The path is one level above Application.dataPath; a missing file is skipped silently
            // and the defaults stay in place.
            if (File.Exists(modConfigsPath))
            {
                // A read or parse exception is caught here, so the game keeps running with
                // whatever flags were set before the failure.
                try
                {
                    var modKeyValueJsonString = File.ReadAllText(modConfigsPath);
                    var modJsonValue = JSON.Parse(modKeyValueJsonString);

                    // The flags are assigned in this order, so an exception on a later key leaves
                    // the earlier flags already set.
                    emulateVeryHardDifficulty = modJsonValue["EmulateVeryHardDifficulty"].AsBool;
                    resetPersonalSavings = modJsonValue["ResetPersonalSavings"].AsBool;
                    originalCampaignProgression = modJsonValue["OriginalCampaignProgression"].AsBool;
                }
                catch (Exception)
                {
                    // Logged at info level, and patching below still goes ahead.
                    logger.LogInfo("Invalid ModConfigs.json file. Ensure that file format is a valid JSON.");
                }
            }

            // Registers every [HarmonyPatch] method of this class. A prefix that returns false
            // skips the game method and supplies its own __result.
            Harmony.CreateAndPatchAll(typeof(PANEDifficultyLevelFixes));
            logger.LogInfo($"{ModGUID} applied!");
        }

        // Reduce the entertainment threshold for this house level in mission #202.
        [HarmonyPatch(typeof(House), "HasEnoughEntertainmentForLevel")]
        [HarmonyPrefix]
        private static bool HasEnoughEntertainmentForLevelPatch(int ____entertainmentAvailable, HouseLevel level, ref bool __result)
        {
            bool execOrigMethod = true;
            // Only the Elegant level in the city whose name key matches this string is changed;
            // every other level or city falls through to the game's check.
            if (level == HouseLevel.Elegant && GlobalAccessor.Level.CityName == "Missions/#202_name")
            {
                // Harmony injects the House's private _entertainmentAvailable field through the
                // four-underscore parameter name. For example, 13 passes and 12 fails.
                __result = ____entertainmentAvailable >= 13;
                execOrigMethod = false;
            }

            // True runs the original check; false keeps the result set above.
            return execOrigMethod;
        }

        // House and infrastructure building costs.
        [HarmonyPatch(typeof(Building), "CurrentCost")]
        [HarmonyPrefix]
        private static bool CurrentCostPatch(Building __instance, ref float __result)
        {
            bool execOrigMethod = true;
            // Difficulty is read from the global level rather than from the building.
            DifficultyLevel diffLevel = GlobalAccessor.Level.CurrentDifficulty;
            // Only Brutal with emulation on is changed; every other combination keeps the game's
            // cost.
            if (emulateVeryHardDifficulty && diffLevel == DifficultyLevel.Brutal)
            {
                // The Very Hard price is scaled by 1.5, so a Very Hard cost of 40 becomes 60 on
                // emulated Brutal.
                __result = __instance.PriceByDifficulty.GetCurrent(DifficultyLevel.VeryHard) * 1.5f;
                execOrigMethod = false;
            }

            return execOrigMethod;
        }

        // Check if loading from a save game.
        [HarmonyPatch(typeof(LevelMap), "LoadMap")]
        [HarmonyPostfix]
        private static void LoadMapPatch(string savePath, LevelMap __result)
        {
            // A path that ends with the save extension marks a save load; a plain map path from a
            // new game leaves the flag false.
            isLoadingFromSave = savePath.EndsWith(SerializationSettings.SaveExtension);
        }

        // How much food a granary gifts when in rescue mode.
        [HarmonyPatch(typeof(LevelMap), "get_RescueGift")]
        [HarmonyPostfix]
        private static void RescueGiftPatch(LevelMap __instance, ref int __result)
        {
            // Multiplying before dividing in integer math rounds down: 100 becomes 75 and 10
            // becomes 7 (30 / 4). Campaign mode keeps the full gift.
            if (emulateVeryHardDifficulty && __instance.CurrentDifficulty == DifficultyLevel.Brutal && GlobalAccessor.CurrentMode == GlobalAccessor.GameMode.Missions)
                __result = __result * 3 / 4;  // 25% decrease when independent mission.
        }

        // When map is ready, set up assets as needed to emulate Very Hard difficulty.
        [HarmonyPatch(typeof(UIManager), "OnMapReadyCallback")]
        [HarmonyPostfix]
        private static void OnMapReadyCallbackPatch(UIManager __instance)
        {
            MapGameplay mapGameplay = MapGameplay.Instance;
            // The cut applies only to a fresh emulated Brutal map, so reopening a save does not
            // cut the treasury again.
            if (!isLoadingFromSave && emulateVeryHardDifficulty && GlobalAccessor.Level.CurrentDifficulty == DifficultyLevel.Brutal)
            {
                logger.LogInfo("Setting parameters to emulate Very Hard difficulty.");
                // Integer division rounds down, so a treasury of 10000 or 10003 loses 2500.
                int extraTreasury = mapGameplay.Treasury / 4;  // 25% decrease in initial treasury balance.
                mapGameplay.ChangeTreasury(-extraTreasury);
                mapGameplay.Level.KingdomRating = 40;  // Same as Very Hard.
                if (resetPersonalSavings)
                    mapGameplay.Level.PersonalSavings = 0;
            }
            // Cleared after each callback, so a save flag never carries over to a later map unless
            // LoadMap sets it again.
            isLoadingFromSave = false;

            // Unlike the block above, this runs for every difficulty and for loaded saves too.
            ApplyRiskDifficultySettings();
        }

        // Patch for trade: gold and goods transferred.
        [HarmonyPatch(typeof(InteractiveBuilding), "GetMerchandiseCost")]
        [HarmonyPrefix]
        private static bool GetMerchandiseCostPatch(InteractiveBuilding __instance, MapGameplay ____mapGameplay, ref float __result)
        {
            // ____mapGameplay is the building's private _mapGameplay field, injected by Harmony.
            bool execOrigMethod = true;
            // Guild buildings are left out and keep the game's price, as do all non-Brutal or
            // non-emulated games.
            if (emulateVeryHardDifficulty && ____mapGameplay.Level.CurrentDifficulty == DifficultyLevel.Brutal && !(__instance is GuildBuilding))
            {
                // Starts at 1, so without a temple complex or a matching deity and upgrade the
                // price is not scaled.
                float templeEffectMultiplier = 1;
                // Adjust multiplier for temple effects (Ptah limestone, Seth silver).
                if (____mapGameplay.TempleComplex != null)
                {
                    // Only the first stock slot is checked. Ptah's bonus needs limestone and the
                    // oracle upgrade.
                    if (__instance.Stocks[0].Type == Good.Limestone && ____mapGameplay.TempleComplex.Deity == DeityName.Ptah &&
                        ____mapGameplay.TempleComplex.OracleUpgrade)
                        templeEffectMultiplier = ReligionManager.Instance.Settings.PtahOracleBonus;
                    // Seth's bonus needs the Seth altar building and the altar upgrade. If both
                    // conditions matched, this one would replace the Ptah value.
                    if (__instance.Type == BuildingType.SethAltar && ____mapGameplay.TempleComplex.Deity == DeityName.Seth &&
                        ____mapGameplay.TempleComplex.AltarUpgrade)
                        templeEffectMultiplier = ReligionManager.Instance.Settings.SethAltarBonus;
                }

                // Example: a Very Hard cost of 10 with a temple multiplier of 1.5 gives 10 * 1.5 *
                // 3 = 45.
                __result = __instance.CostPerSpawnPerDifficulty.GetCurrent(DifficultyLevel.VeryHard) * templeEffectMultiplier * 3;  // Was 2.5.
                execOrigMethod = false;
            }

            return execOrigMethod;
        }

        // Military combat value.
        [HarmonyPatch(typeof(EnemyArmySetting), "GetCombatValue")]
        [HarmonyPrefix]
        private static bool GetCombatValuePatch(EnemyArmySetting __instance, CompanyType type, ref float __result)
        {
            bool execOrigMethod = true;
            DifficultyLevel diffLevel = GlobalAccessor.Level.CurrentDifficulty;
            if (emulateVeryHardDifficulty && diffLevel == DifficultyLevel.Brutal)
            {
                float combatValue = 0;
                // Archers and infantry are matched explicitly; any other company type takes the
                // chariot value.
                if (type == CompanyType.Archer)
                    combatValue = __instance.CombatValueArchersByDifficulty.GetCurrent(DifficultyLevel.VeryHard);
                else if (CompanyType.Infantry == type)
                    combatValue = __instance.CombatValueInfantryByDifficulty.GetCurrent(DifficultyLevel.VeryHard);
                else
                    combatValue = __instance.CombatValueChariotsByDifficulty.GetCurrent(DifficultyLevel.VeryHard);

                // Enemy strength is the Very Hard value plus 20%, so 50 becomes 60.
                __result = combatValue * 1.2f;
                execOrigMethod = false;
            }

            return execOrigMethod;
        }

        // Temple complex upgrade cost.
        [HarmonyPatch(typeof(TempleComplex), "get_UpgradeCost")]
        [HarmonyPrefix]
        private static bool TempleComplexUpgradeCostPatch(ref int __result)
        {
            // Returns a fixed cost for every difficulty and ignores the game's data: Very Hard
            // 900, Brutal 1200 or 1350, all others 720.
            DifficultyLevel diffLevel = GlobalAccessor.Level.CurrentDifficulty;
            // 1350 is 1200 * 1.125.
            if (diffLevel == DifficultyLevel.VeryHard)
                __result = 900;
            else if (diffLevel == DifficultyLevel.Brutal)
                __result = emulateVeryHardDifficulty ? 1350 : 1200;  // If emulating VH difficulty, give 12.5% boost.
            else
                __result = 720;

            return false;  // Skip the original method.
        }

        // Log house desirability settings before and after updating them on initialization.
        [HarmonyPatch(typeof(House), "Initialize")]
        [HarmonyPrefix]
        private static bool HouseInitPatch(House __instance)
        {
            // Runs for every house that initializes, so a large city writes many log lines.
            logger.LogInfo($"\nHouse level: {__instance.CurrentHouseLevel}");
            logger.LogInfo($"Before: {__instance.BaseDesirability}, {__instance.DesirabilityStepSize}, {__instance.DesirabilityStepValue}, {__instance.DesirabilityRange}");
            __instance.UpdateDesirability();  // Seems to be necessary to get the correct base settings.
            logger.LogInfo($"After: {__instance.BaseDesirability}, {__instance.DesirabilityStepSize}, {__instance.DesirabilityStepValue}, {__instance.DesirabilityRange}");

            // Returning true lets Initialize run after the recomputed desirability is logged.
            return true;
        }

        // Patch house settings lookup so the overridden configs take effect during game run.
        [HarmonyPatch(typeof(HouseSettings), "GetConfig")]
        [HarmonyPrefix]
        private static bool GetConfigPatch(ref Dictionary<HouseLevel, HouseLevelConfig> ____levelConfigDict, ref List<HouseLevelConfig> ____levelConfigs,
            ref HouseLevel level, ref HouseLevelConfig __result)
        {
            // level is passed by ref, so any level above PalatialEstate is clamped to it for the
            // lookups below.
            if (level > HouseLevel.PalatialEstate)
            {
                logger.LogInfo($"Passed house level {level} is greater than palatial estate, so returning palatial estate config");
                level = HouseLevel.PalatialEstate;
            }

            // Built once from the game's config list and keyed by each config's Level; if a Level
            // appears twice, its last config wins.
            if (houseConfigDictVeryHard == null || houseConfigDictHard == null)
            {
                // Create our own dictionary settings for harder difficulties.
                houseConfigDictVeryHard = new Dictionary<HouseLevel, HouseLevelConfig>();
                houseConfigDictHard = new Dictionary<HouseLevel, HouseLevelConfig>();

                // Both derived tables are created in one pass so they always hold the same set of
                // levels.
                foreach (HouseLevelConfig config in ____levelConfigs)
                {
                    HouseLevel configLevel = config.Level;
                    // Each entry is a new object, so the game's own configs in ____levelConfigs
                    // are left unmodified.
                    houseConfigDictVeryHard[configLevel] = CreateConfigFrom(config, houseConfigsVeryHard);
                    houseConfigDictHard[configLevel] = CreateConfigFrom(config, houseConfigsHard);
                }
            }

            // Use mod-derived settings.
            if (____levelConfigDict == null)
                ____levelConfigDict = ____levelConfigs.ToDictionary((HouseLevelConfig config) => config.Level, (HouseLevelConfig config) => config);
            // Just above, the game's own dictionary is filled on demand if it is still null, so
            // non-Brutal difficulties read unmodified configs.
            DifficultyLevel currentDifficulty = GlobalAccessor.Level.CurrentDifficulty;
            // Brutal reads the Very Hard table when emulating and the Hard table otherwise. A
            // level missing from the chosen dictionary throws KeyNotFoundException.
            if (currentDifficulty == DifficultyLevel.Brutal)
                __result = emulateVeryHardDifficulty ? houseConfigDictVeryHard[level] : houseConfigDictHard[level];
            else
                __result = ____levelConfigDict[level];

            // The original GetConfig never runs, because __result is always set above.
            return false;
        }

        /// <summary>
        /// Builds a config field by field, taking the entertainment threshold, prosperity cap and
        /// tax multiplier from the override row and everything else from the source. For example,
        /// Elegant on the Very Hard table gets a prosperity cap of 35, an entertainment threshold
        /// of 20 and a tax multiplier of 2. The ByDifficulty fields are assigned from the source,
        /// not rebuilt.
        /// </summary>
        private static HouseLevelConfig CreateConfigFrom(HouseLevelConfig config, Dictionary<HouseLevel, List<int>> overrides)
        {
            HouseLevelConfig updatedConfig = new HouseLevelConfig();
            HouseLevel level = config.Level;
            updatedConfig.Level = level;
            updatedConfig.FireRisk = config.FireRisk;
            updatedConfig.DiseaseRisk = config.DiseaseRisk;
            updatedConfig.MalariaRisk = config.MalariaRisk;
            // overrides[level] throws KeyNotFoundException if the table has no row for this level.
            updatedConfig.EntertainmentThreshold = overrides[level][EntertainmentThresholdIndex];
            updatedConfig.ProsperityCap = overrides[level][ProsperityCapIndex];
            updatedConfig.TaxRateMultiplier = overrides[level][TaxRateMultiplierIndex];
            updatedConfig.Name = config.Name;
            updatedConfig.FireRiskByDifficulty = config.FireRiskByDifficulty;
            updatedConfig.EntertainmentThresholdByDifficulty = config.EntertainmentThresholdByDifficulty;
            updatedConfig.TaxRateMultiplierByDifficulty = config.TaxRateMultiplierByDifficulty;
            updatedConfig.ProsperityCapByDifficulty = config.ProsperityCapByDifficulty;
            updatedConfig.MalariaRiskByDifficulty = config.MalariaRiskByDifficulty;
            updatedConfig.DiseaseRiskByDifficulty = config.DiseaseRiskByDifficulty;
            return updatedConfig;
        }

        [HarmonyPatch(typeof(OptionManager), "SaveConfiguration")]
        [HarmonyPostfix]
        private static void SaveConfigurationPatch(OptionManager __instance)
        {
            // Saving options reapplies the risk caps, so they match the current difficulty again.
            ApplyRiskDifficultySettings();
        }

        /// <summary>
        /// Writes five risk caps: collapse shares the fire value, and malaria and crime share the
        /// disease value. Non-Brutal games get 300 and 100, Brutal gets 100 and 100, and emulated
        /// Brutal gets 75 and 75.
        /// </summary>
        private static void ApplyRiskDifficultySettings()
        {
            // Called from both map ready and options save; it does nothing when either global is
            // null.
            if (GlobalAccessor.Level == null || MapGameplay.Instance == null)
                return;

            DifficultyLevel currentDifficulty = GlobalAccessor.Level.CurrentDifficulty;
            float fireMax = 300;
            float diseaseMax = 100;
            if (emulateVeryHardDifficulty && currentDifficulty == DifficultyLevel.Brutal)
            {
                fireMax = 75f;
                diseaseMax = 75f;
            }
            else if (currentDifficulty == DifficultyLevel.Brutal)
            {
                fireMax = 100f;
                diseaseMax = 100f;
            }

            // Set via reflection to get past setter protections.
            MapGameplaySettings settings = MapGameplay.Instance.Settings;
            // Each private field name must exist on the settings object's runtime type, and the
            // fields must accept the boxed float values passed in.
            settings.GetType().GetField("_fireRiskMax", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(settings, fireMax);
            settings.GetType().GetField("_collapsingRiskMax", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(settings, fireMax);
            settings.GetType().GetField("_diseaseRiskMax", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(settings, diseaseMax);
            settings.GetType().GetField("_malariaRiskMax", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(settings, diseaseMax);
            settings.GetType().GetField("_crimeRiskMax", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(settings, diseaseMax);
        }

        // This adjustment ensures the correct map will be triggered upon map completion.
        [HarmonyPatch(typeof(MapGameplay), "ComputeNextMap")]
        [HarmonyPrefix]
        private static bool ComputeNextMapPrefix(MapGameplay __instance)
        {
            // Runs before the game's ComputeNextMap, so the original method sees the rewritten
            // family lists and the captured savings.
            if (originalCampaignProgression)
            {
                logger.LogInfo("Original campaign progression enabled.");

                // The original method resets the personal savings value at the end of a campaign map,
                // while this value is used in cashbonus consideration in the MissionManager::Start method.
                // So we save the current map's personal savings here for use in the original method as a reference point and reinstate it.
                currentMapPersonalSavings = __instance.Level.PersonalSavings;
                // The captured value is restored by ComputeNextMapPostfix and by
                // MapGameplayStartPatch.
                logger.LogInfo($"ComputeNextMapPrefix: Current map personal savings: {currentMapPersonalSavings}");

                LevelMap currentMap = GlobalAccessor.Level;
                // The list is rewritten only when the family check passes and the current level is
                // a campaign map.
                if (FileManager.IsFamilyValidOrTryToFix() && currentMap.IsCampaignMap)
                {
                    string currentMapMoniker = currentMap.MapName;

                    // Rebuilt from scratch: every step before the current one is added in full,
                    // including both parallel maps. For example, at OldKingdom02-Saqqara the list
                    // gets the ten names before it; Saqqara itself is not added.
                    List<string> orderedAccomplishedMissionList = new List<string>();
                    string completedParallelMap = null;
                    foreach (List<string> parallelMissionList in campaignMapsOrder)
                    {
                        if (parallelMissionList.Contains(currentMapMoniker))
                        {
                            // Parallel maps are stored with "a" appended to the first map and "b" to the second.
                            // Only the other parallel map is added here, if it was already completed.
                            completedParallelMap = parallelMissionList.Find((map) => map != currentMapMoniker);
                            // The other parallel map is added only if the family's campaign list
                            // already records it as completed.
                            if (!string.IsNullOrEmpty(completedParallelMap) && __instance.CurrentFamily.CampaignAccomplishedMissionList.Contains(completedParallelMap))
                            {
                                logger.LogInfo($"Adding other parallel map to completed list: {completedParallelMap}");
                                orderedAccomplishedMissionList.Add(completedParallelMap);
                            }
                            // The walk stops at the current step, so later maps are never
                            // included.
                            break;
                        }
                        else
                        {
                            orderedAccomplishedMissionList.AddRange(parallelMissionList);
                        }
                    }

                    // Move the campaign completed maps into the custom completed list, then rebuild the campaign list in campaign order.
                    List<string> currentCampaignAccomplishedMissionList = __instance.CurrentFamily.CampaignAccomplishedMissionList;
                    // Old campaign entries are copied into the custom list without duplicates
                    // before the campaign list is cleared, so they stay recorded there.
                    List<string> currentCustomAccomplishedMissionList = __instance.CurrentFamily.CustomAccomplishedMissionList;
                    foreach (string mapName in currentCampaignAccomplishedMissionList)
                        if (!currentCustomAccomplishedMissionList.Contains(mapName))
                            currentCustomAccomplishedMissionList.Add(mapName);
                    // Clearing and refilling the same list object leaves the family holding its
                    // rebuilt contents.
                    currentCampaignAccomplishedMissionList.Clear();
                    currentCampaignAccomplishedMissionList.AddRange(orderedAccomplishedMissionList);

                    // Last and highest reached periods should be the same for ordered campaign maps at the time of these patch methods.
                    __instance.CurrentFamily.LastPlayedPeriod = currentMap.CampaignPeriod;
                    // Both the last-played and highest-reached periods are set to the current
                    // map's period.
                    __instance.CurrentFamily.HighestReachedPeriod = currentMap.CampaignPeriod;
                    logger.LogInfo($"Completed campaign maps: {String.Join(", ", currentCampaignAccomplishedMissionList)}");
                    logger.LogInfo($"Last played period: {__instance.CurrentFamily.LastPlayedPeriod}, Highest reached period: {__instance.CurrentFamily.HighestReachedPeriod}");

                    // The rewritten family is saved to disk before the game's ComputeNextMap runs.
                    FileManager.SaveFamily(__instance.CurrentFamily);
                }
            }

            // Always true, so the game's ComputeNextMap runs after these changes.
            return true;
        }

        // At the end of ComputeNextMap, the personal savings for the current map will have been reset, nulling the cashbonus calculation in the MissionManager::Start method.
        // All we want to do here is undo that reset, using the value saved in the prefix method.
        // Otherwise, the cashbonus received will always be the same. This affects the start of a campaign map whose personal savings as defined in the JSON is zero (most maps).
        [HarmonyPatch(typeof(MapGameplay), "ComputeNextMap")]
        [HarmonyPostfix]
        private static void ComputeNextMapPostfix(MapGameplay __instance)
        {
            if (originalCampaignProgression)
            {
                // Restores only when a value was captured and the game lowered it. For example, a
                // captured 500 that is now 0 gives 500 back, while a value the game raised is
                // kept.
                if (currentMapPersonalSavings >= 0 && currentMapPersonalSavings > __instance.Level.PersonalSavings)
                {
                    logger.LogInfo("Reverting idiotic personal savings reset for current map in the original method.");
                    __instance.Level.PersonalSavings = currentMapPersonalSavings;
                }
            }
            // Logged even when progression mode is off.
            logger.LogInfo($"ComputeNextMapPostfix: Current map personal savings: {__instance.Level.PersonalSavings}");
        }

        // This extra override should not be necessary, but in case there might be some other weird path to ComputeNextMap that doesn't use the patched method.
        [HarmonyPatch(typeof(ABaseLevelManager), "Start")]
        [HarmonyPostfix]
        private static void ABaseLevelManagerStartPatch()
        {
            // Captures the level's savings whenever a level manager starts, so the restore checks
            // have a value even if the prefix never ran.
            if (originalCampaignProgression && GlobalAccessor.Level != null)
            {
                currentMapPersonalSavings = GlobalAccessor.Level.PersonalSavings;
                logger.LogInfo($"ABaseLevelManager:Start: Current map personal savings: {currentMapPersonalSavings}");
            }
        }

        // Fix MapGameplay::Start to reset the personal savings for the first campaign maps, which is undone through the patches above.
        [HarmonyPatch(typeof(MapGameplay), "Start")]
        [HarmonyPostfix]
        private static void MapGameplayStartPatch()
        {
            if (originalCampaignProgression && GlobalAccessor.Level != null)
            {
                // A level path without the save extension counts as a new start of the map.
                bool newCampaignStart = !GlobalAccessor.LevelPathToLoad.EndsWith(SerializationSettings.SaveExtension);
                // starting period missions get their personal savings set to zero here and it should be that way
                if (newCampaignStart && startingPeriodMissions.Contains(GlobalAccessor.Level.MapName))
                {
                    logger.LogInfo($"Resetting personal savings for start of period mission: {GlobalAccessor.Level.MapName}");
                    // Period-opening maps start with zero savings on a new start, and the captured
                    // value is not restored.
                    GlobalAccessor.Level.PersonalSavings = 0;
                }
                else if (!newCampaignStart && currentMapPersonalSavings >= 0 && currentMapPersonalSavings > GlobalAccessor.Level.PersonalSavings)
                {
                    logger.LogInfo("Reverting idiotic personal savings reset for current map in the original method.");
                    // On a save load, a captured value higher than the current savings is written
                    // back.
                    GlobalAccessor.Level.PersonalSavings = currentMapPersonalSavings;
                }

                // Logged whenever progression mode is on and a level exists, whichever branch ran.
                logger.LogInfo($"MapGameplayStartPatch: Current map personal savings: {GlobalAccessor.Level.PersonalSavings}");
            }
        }
    }
}
