using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using Achievements;
using I2.Loc;
using I2.Loc.Pharaoh.Scripts.Managers.BattleSystem;
using System.Runtime.CompilerServices;

namespace PANEOverseerFixes
{
    /// <summary>
    /// BepInEx finds and loads the plugin through this attribute; the three constants below give
    /// its identifier, display name and version.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class PANEOverseerFixes : BaseUnityPlugin
    {
        private const string ModGUID = "PANEOverseerFixes";
        private const string ModName = "PANE_OverseerFixes";
        private const string VersionString = "0.0.1";

        /// <summary>
        /// Shared by every static patch method. It is assigned in Awake, so the patches can only
        /// log once Awake has run.
        /// </summary>
        private static BepInEx.Logging.ManualLogSource logger;

        // Entertainment coverage numbers for each building
        // Each building has different coverage values for each entertainment type
        // These values determine how much entertainment coverage each building provides
        private static int JugglerCoverage = 600;
        private static int MusicianCoverage = 1000; // Stronger entertainment coverage than Juggler
        private static int DancerCoverage = 1800;   // Stronger entertainment coverage than Musician
        /// <summary>
        /// Senet house and zoo values are per active building rather than per show;
        /// GetCityEntertainmentBonusPatch and the coverage getters multiply them by building
        /// counts.
        /// </summary>
        private static int SenetHouseCoverage = 7500;
        private static int ZooCoverage = 10000;
        private static int SchoolCoverage = 500; // Number of children each school can educate.
        private static int LibraryCoverage = 1200; // Number of people each library can educate. Library can educate people of all ages.

        // Allows us access to the House GetActiveCountPriestVisit method.
        private static MethodInfo getActiveCountPriestVisitMethod = typeof(House).GetMethod("GetActiveCountPriestVisit", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Flags read by many patches on every call (coverage counting, tribute, debt, difficulty
        /// emulation). It stays null until Awake assigns it.
        /// </summary>
        private static CustomConfigs customConfigs;

        /// <summary>
        /// Runs once when BepInEx loads the plugin. Patching happens before customConfigs is
        /// assigned, so any patched method that reads a config flag depends on not being called
        /// until Awake has finished.
        /// </summary>
        void Awake()
        {
            // Logger belongs to the BaseUnityPlugin instance; copying it into a static field lets
            // the static patch methods use it.
            logger = Logger;
            logger.LogInfo($"Plugin PANEOverseerFixes is loaded!");

            // Scans this class for HarmonyPatch attributes and applies every prefix and postfix it
            // declares.
            Harmony.CreateAndPatchAll(typeof(PANEOverseerFixes));

            // Coverage values are raised by default.
            // To maintain the original values that the game had, we allow users to enable/ disable this behavior.
            string jsonFileLocation = Path.Combine(Application.dataPath, "../ModConfigs.json");
            // A fresh instance is the fallback when the file is absent or cannot be parsed. The
            // file is looked up one folder above the game's data folder.
            customConfigs = new CustomConfigs();

            if (System.IO.File.Exists(jsonFileLocation))
            {
                try 
                {
                    // On success the parsed object replaces the default instance entirely.
                    customConfigs = JsonUtility.FromJson<CustomConfigs>(System.IO.File.ReadAllText(jsonFileLocation));
                }
                catch(Exception e)
                {
                    // A parse failure is only logged, without the exception detail; the default
                    // instance created above stays in effect.
                    logger.LogInfo("Invalid ModConfigs.json file. Ensure that file format is a valid JSON.");
                }
                
            }

            // All seven coverage constants are lowered together. Every coverage patch reads these
            // statics when it runs, so the switch applies to all of them.
            if(customConfigs.UseOriginalCoverageValues)
            {
                JugglerCoverage = 400;
                MusicianCoverage = 700;
                DancerCoverage = 1200;
                SenetHouseCoverage = 5000;
                ZooCoverage = 7500;
                SchoolCoverage = 300;
                LibraryCoverage = 800;
            }

            // Original estimate settings: each consumer building asks 200 instead of 600, every
            // good gets a flat 200 buffer, monument goods get 500 after their cap, and each food
            // asks 1 per person instead of 3.
            if(customConfigs.UseOriginalImportExportOverseerEstimates)
            {
                perBuildingConsumptionNeeds = 200;
                goodsConsumptionBuffer = 200;
                monumentGoodsConsumptionBuffer = 500;
                foodConsumptionMultiplier = 1;
            }

            logger.LogInfo("PANEOverseerFixes applied!");
        }

        // Entertainment bonus is the sum of the coverage of every entertainment type:
        //  - Each building type provides different coverage amounts.
        //  - Each coverage index is between 0 and 1, the sum is scaled by 4 and clamped between 0 and 20.
        [HarmonyPatch(typeof(EntertainmentManager), "GetCityEntertainmentBonus")]
        [HarmonyPrefix]
        private static bool GetCityEntertainmentBonusPatch(
            EntertainmentManager __instance,
            ref ulong ____cityEntertainementBonusLastTime,
            ref int ____cityEntertainementBonus,
            ref int ____jugglerShowCount,
            ref int ____musicianShowCount,
            ref int ____dancerShowCount,
            ref int __result,
            ref IEnumerable<InteractiveBuilding> ____senethHouses,
            ref IEnumerable<InteractiveBuilding> ____zoos)
        {
            // The result is cached per game day in the manager's own private timestamp and bonus
            // fields, so repeated calls on one day return the stored value without recounting.
            if (____cityEntertainementBonusLastTime == TimeManager.Instance.TotalDays)
            {
                __result = ____cityEntertainementBonus;
                return false;
            }
            // The timestamp is stored before computing, so any later call on the same day takes
            // the cache branch above.
            ____cityEntertainementBonusLastTime = TimeManager.Instance.TotalDays;

            // CollectData refreshes the manager's counts. The show-count parameters are refs to
            // the private fields, so the values it updates are the ones read below.
            __instance.CollectData(true);

            // Each of the five terms is a coverage ratio clamped to 0..1, so the sum lies in 0..5
            // and times 4 in 0..20. Example: 2000 people, 2 juggler shows (1200, ratio 0.6) and 1
            // musician show (1000, ratio 0.5): 4 × 1.1 = 4.4, floored to 4. Senet houses and zoos
            // here always go through GetActiveInteractiveBuildingCount, so they must be working
            // and stocked whatever EnforceWorkingBuildingsForCoverage says.
            ____cityEntertainementBonus = Mathf.Clamp(
                Mathf.FloorToInt(4f * (
                    GetCoverageIndex(____jugglerShowCount * JugglerCoverage) +
                    GetCoverageIndex(____musicianShowCount * MusicianCoverage) +
                    GetCoverageIndex(____dancerShowCount * DancerCoverage) +
                    GetCoverageIndex((GetActiveInteractiveBuildingCount(____senethHouses) * SenetHouseCoverage)) +
                    GetCoverageIndex((GetActiveInteractiveBuildingCount(____zoos) * ZooCoverage))
                )),
                0, 20);

            // Returning false skips the game's own method, so this value is the result.
            __result = ____cityEntertainementBonus;
            return false;
        }

        // Culture reworked to factor in juggler, musician and dancer
        [HarmonyPatch(typeof(EntertainmentManager), "GetCultureRating")]
        [HarmonyPrefix]
        private static bool GetCultureRatingPatch(
            EntertainmentManager __instance,
            ref ulong ____cultureRatingLastTime,
            ref int ____cultureRating,
            ref int ____jugglerShowCount,
            ref int ____musicianShowCount,
            ref int ____dancerShowCount,
            ref int __result,
            ref IEnumerable<InteractiveBuilding> ____senethHouses,
            ref IEnumerable<InteractiveBuilding> ____zoos,
            ref Dictionary<EntertainmentManager.CoverageKey, int> ____ratingByCoverage)
        {
            // Same per-day cache as the entertainment bonus, kept in the culture rating's own
            // private fields.
            if (____cultureRatingLastTime == TimeManager.Instance.TotalDays)
            {
                __result = ____cultureRating;
                return false;
            }
            ____cultureRatingLastTime = TimeManager.Instance.TotalDays;

            // Refreshes the per-building data before GetBuildingData is read below.
            __instance.CollectData(false);

            EntertainmentManager instance = EntertainmentManager.Instance;
            // Element 3 of each building type's data is taken as that type's total coverage; the
            // five values together form the lookup key.
            float jugglerTotalCoverage = instance.GetBuildingData(BuildingType.EntertainmentJuggler)[3];
            float musicianTotalCoverage = instance.GetBuildingData(BuildingType.EntertainmentMusician)[3];
            float dancerTotalCoverage = instance.GetBuildingData(BuildingType.EntertainmentDancer)[3];
            float senetHouseTotalCoverage = instance.GetBuildingData(BuildingType.EntertainmentRaSennet)[3];
            float zooTotalCoverage = instance.GetBuildingData(BuildingType.EntertainmentZoo)[3];

            // CoverageKey groups the five coverages so the game's rating table can be searched by
            // them.
            EntertainmentManager.CoverageKey key = new EntertainmentManager.CoverageKey(jugglerTotalCoverage, musicianTotalCoverage, dancerTotalCoverage, senetHouseTotalCoverage, zooTotalCoverage);
            // An exact match in the table is used directly.
            if (____ratingByCoverage.ContainsKey(key))
            {
                ____cultureRating = ____ratingByCoverage[key];
                
            }
            else
            {
                // Fallback of 5 when the city's coverage is over no table entry. Entries are tried
                // from the highest rating down, so the first one exceeded is the best rating
                // reached.
                ____cultureRating = 5;
                foreach (var ratingByCoverage in ____ratingByCoverage.OrderByDescending(p => p.Value))
                {
                    if (key.IsOverCoverage(ratingByCoverage.Key))
                    {
                        ____cultureRating = ratingByCoverage.Value;
                        break;
                    }
                }
            }

            __result = ____cultureRating;
            return false;
        }

        // Juggler coverage has a major factor in accordance with the available building coverage.
        [HarmonyPatch(typeof(EntertainmentManager), "GetJugglerTotalCoverage")]
        [HarmonyPrefix]
        private static bool GetJugglerTotalCoveragePatch(
            EntertainmentManager __instance,
            ref float __result,
            ref IEnumerable<StageBuilding> ____booths,
            ref IEnumerable<StageBuilding> ____bandstands,
            ref IEnumerable<StageBuilding> ____pavilions,
            ref IEnumerable<InteractiveBuilding> ____senethHouses,
            ref IEnumerable<InteractiveBuilding> ____zoos)
        {
            // Jugglers can perform at booths, bandstands and pavilions, so all three stage types
            // are counted for the juggler walker type.
            WalkerType performerType = WalkerType.Juggler;

            int activeBoothCount = GetStageBuildingCount(____booths, performerType);
            int activeBandstandCount = GetStageBuildingCount(____bandstands, performerType);
            int activePavilionCount = GetStageBuildingCount(____pavilions, performerType);

            // Example with default values: 2 booths and 1 pavilion counted gives 3 × 600 = 1800
            // people; with the original values 3 × 400 = 1200.
            __result = (activeBoothCount + activeBandstandCount + activePavilionCount) * JugglerCoverage;

            return false;
        }

        // Musician coverage has a major factor in accordance with the available building coverage.
        [HarmonyPatch(typeof(EntertainmentManager), "GetMusicianTotalCoverage")]
        [HarmonyPrefix]
        private static bool GetMusicianTotalCoveragePatch(
            EntertainmentManager __instance,
            ref float __result,
            ref IEnumerable<StageBuilding> ____booths,
            ref IEnumerable<StageBuilding> ____bandstands,
            ref IEnumerable<StageBuilding> ____pavilions,
            ref IEnumerable<InteractiveBuilding> ____senethHouses,
            ref IEnumerable<InteractiveBuilding> ____zoos)
        {
            // Musicians are counted on bandstands and pavilions only; booths take no part.
            WalkerType performerType = WalkerType.Musician;

            int activeBandstandCount = GetStageBuildingCount(____bandstands, performerType);
            int activePavilionCount = GetStageBuildingCount(____pavilions, performerType);

            // Example: 2 bandstands counted gives 2000 people with default values, 1400 with the
            // original ones.
            __result = (activeBandstandCount + activePavilionCount) * MusicianCoverage;

            return false;
        }

        // Dance coverage has a major factor in accordance with the available building coverage.
        [HarmonyPatch(typeof(EntertainmentManager), "GetDancerTotalCoverage")]
        [HarmonyPrefix]
        private static bool GetDancerTotalCoveragePatch(
            EntertainmentManager __instance,
            ref float __result,
            ref IEnumerable<StageBuilding> ____booths,
            ref IEnumerable<StageBuilding> ____bandstands,
            ref IEnumerable<StageBuilding> ____pavilions,
            ref IEnumerable<InteractiveBuilding> ____senethHouses,
            ref IEnumerable<InteractiveBuilding> ____zoos)
        {
            // Dancers are counted on pavilions only.
            WalkerType performerType = WalkerType.Dancer;

            int activePavilionCount = GetStageBuildingCount(____pavilions, performerType);

            __result = activePavilionCount * DancerCoverage;

            return false;
        }


        // Senet coverage has a major factor in accordance with the available building coverage.
        [HarmonyPatch(typeof(EntertainmentManager), "GetSenethHouseCoverage")]
        [HarmonyPrefix]
        private static bool GetSenetHouseCoveragePatch(
            EntertainmentManager __instance,
            ref float __result,
            ref IEnumerable<StageBuilding> ____booths,
            ref IEnumerable<StageBuilding> ____bandstands,
            ref IEnumerable<StageBuilding> ____pavilions,
            ref IEnumerable<InteractiveBuilding> ____senethHouses,
            ref IEnumerable<InteractiveBuilding> ____zoos)
        {
            // Goes through the config-dependent count, so with EnforceWorkingBuildingsForCoverage
            // off a work-ready senet house counts even when it has no stock.
            int activeSenetHouseCount = GetInteractiveBuildingCount(____senethHouses);

            __result = activeSenetHouseCount * SenetHouseCoverage;

            return false;
        }

        // Zoo coverage has a major factor in accordance with the available building coverage.
        [HarmonyPatch(typeof(EntertainmentManager), "GetZooCoverage")]
        [HarmonyPrefix]
        private static bool GetZooCoveragePatch(
            EntertainmentManager __instance,
            ref float __result,
            ref IEnumerable<StageBuilding> ____booths,
            ref IEnumerable<StageBuilding> ____bandstands,
            ref IEnumerable<StageBuilding> ____pavilions,
            ref IEnumerable<InteractiveBuilding> ____senethHouses,
            ref IEnumerable<InteractiveBuilding> ____zoos)
        {
            // Same rule as senet houses: the count depends on EnforceWorkingBuildingsForCoverage,
            // and each counted zoo covers ZooCoverage people.
            int activeZooCount = GetInteractiveBuildingCount(____zoos);

            __result = activeZooCount * ZooCoverage;

            return false;
        }

        // This function clamps the number between 0 and 1 for cases where there are too many residences as compared to available entertainment stages/ buildings.
        private static float GetCoverageIndex(float populationCoverage)
        {
            // With no population any positive coverage counts as full (1) and none as 0, which
            // keeps the division below from dividing by zero.
            if (PopulationManager.Instance.ZeroPopulation)
            {
                return populationCoverage > 0f ? 1 : 0;
            }
            else
            {
                // Example: 1800 covered over 1200 people gives 1.5, clamped to 1; 600 over 1200
                // gives 0.5.
                return Mathf.Clamp(populationCoverage / PopulationManager.Instance.TotalPopulation, 0.0f, 1.0f);
            }
        }

        /// <summary>
        /// The eight foods used when counting food in stockpiles and when estimating importable
        /// food; goods not listed here are ignored by both.
        /// </summary>
        private static List<Good> foodTypes = new List<Good>
        {
            Good.Chickpeas, Good.Figs, Good.Fish, Good.GameMeat, Good.Grain, Good.Lettuce, Good.Meat, Good.Pomegranates
        };

        /// <summary>
        /// Demand charged per consumer building in the need estimates; Awake lowers it to 200 when
        /// original estimates are selected.
        /// </summary>
        private static int perBuildingConsumptionNeeds = 600;
        /// <summary>
        /// Flat amount added to a good's target stock in UpdateOverseerQuantities whenever the
        /// monument cap does not apply.
        /// </summary>
        private static int goodsConsumptionBuffer = 0;
        /// <summary>
        /// Amount added after the 30000 cap for monument goods with monument demand.
        /// </summary>
        private static int monumentGoodsConsumptionBuffer = 0;

        /// <summary>
        /// Food demand per person, charged in full for each of the eight foods rather than shared
        /// among them.
        /// </summary>
        private static int foodConsumptionMultiplier = 3;

        /// <summary>
        /// Total materials per monument type. GetUnbuiltMonumentNeeds multiplies these by the
        /// number of required monuments not yet placed, and MonumentDemolishPostfix uses the keys
        /// to know which goods to re-estimate. Both index the table directly, so a monument type
        /// missing here throws KeyNotFoundException; the two empty entries add nothing.
        /// </summary>
        private static Dictionary<BuildingType, Dictionary<Good, int>> monumentMaterialRequirements = new Dictionary<BuildingType, Dictionary<Good, int>>
        {
            { BuildingType.MonumentSmallMastabaAsh, new Dictionary<Good, int> { { Good.Bricks, 11000 } } },
            { BuildingType.MonumentSmallMastabaLota, new Dictionary<Good, int> { { Good.Bricks, 24200 } } },
            { BuildingType.MonumentSmallMastabaHakar, new Dictionary<Good, int> { { Good.Bricks, 74600 } } },

            { BuildingType.MonumentMediumMastabaAy, new Dictionary<Good, int> { { Good.Plainstone, 48000 } } },
            { BuildingType.MonumentMediumMastabaAtef, new Dictionary<Good, int> { { Good.Plainstone, 134400 } } },
            { BuildingType.MonumentMediumMastabaUserkaf, new Dictionary<Good, int> { { Good.Plainstone, 288000 } } },
            { BuildingType.MonumentMediumMastabaDjefa, new Dictionary<Good, int> { { Good.Plainstone, 528000 } } },
            { BuildingType.MonumentMediumMastabaDjedi, new Dictionary<Good, int> { { Good.Plainstone, 873600 } } },

            { BuildingType.MonumentSmallPyramidRahotep, new Dictionary<Good, int> { { Good.Granite, 10000 } } },
            { BuildingType.MonumentSmallPyramidIry, new Dictionary<Good, int> { { Good.Granite, 20000 } } },

            { BuildingType.MonumentLargePyramidBah, new Dictionary<Good, int> { { Good.Plainstone, 9600 }, { Good.Limestone, 12000 } } },
            { BuildingType.MonumentLargePyramidKhaf, new Dictionary<Good, int> { { Good.Plainstone, 48000 }, { Good.Limestone, 24000 } } },
            { BuildingType.MonumentLargePyramidTeti, new Dictionary<Good, int> { } },
            { BuildingType.MonumentLargePyramidMenkaure, new Dictionary<Good, int> { { Good.Plainstone, 9600 }, { Good.Limestone, 16800 } } },
            { BuildingType.MonumentLargePyramidPepi, new Dictionary<Good, int> { { Good.Plainstone, 48000 }, { Good.Limestone, 28800 } } },
            { BuildingType.MonumentLargePyramidMerenre, new Dictionary<Good, int> { { Good.Plainstone, 134400 }, { Good.Limestone, 45600 } } },
            { BuildingType.MonumentLargePyramidUserkare, new Dictionary<Good, int> { { Good.Plainstone, 288000 }, { Good.Limestone, 67200 } } },
            { BuildingType.MonumentLargePyramidKharusy, new Dictionary<Good, int> { { Good.Plainstone, 528000 }, { Good.Limestone, 93600 } } },

            { BuildingType.MonumentLargePyramidSenusret, new Dictionary<Good, int> { { Good.Bricks, 9600 }, { Good.Limestone, 16800 } } },
            { BuildingType.MonumentLargePyramidAmenemhet, new Dictionary<Good, int> { { Good.Bricks, 48000 }, { Good.Limestone, 28800 } } },
            { BuildingType.MonumentLargePyramidAmenemhat, new Dictionary<Good, int> { { Good.Bricks, 134400 }, { Good.Limestone, 45600 } } },
            { BuildingType.MonumentLargePyramidAmenemhatAmun, new Dictionary<Good, int> { { Good.Bricks, 288000 }, { Good.Limestone, 67200 } } },
            { BuildingType.MonumentLargePyramidAmenemhetAhmes, new Dictionary<Good, int> { { Good.Bricks, 528000 }, { Good.Limestone, 93600 } } },

            { BuildingType.MonumentLargePyramidSekhemket, new Dictionary<Good, int> { { Good.Sandstone, 39100 } } },
            { BuildingType.MonumentLargePyramidHuni, new Dictionary<Good, int> { { Good.Sandstone, 36800 } } },
            { BuildingType.MonumentLargePyramidSahure, new Dictionary<Good, int> { { Good.Sandstone, 36800 } } },
            { BuildingType.MonumentLargePyramidNeferefere, new Dictionary<Good, int> { { Good.Sandstone, 36800 } } },
            { BuildingType.MonumentLargePyramidNyuserre, new Dictionary<Good, int> { { Good.Lamp, 1600 } } },
            { BuildingType.MonumentLargePyramidMenkhaure, new Dictionary<Good, int> { { Good.Lamp, 1800 } } },
            { BuildingType.MonumentLargePyramidHatchepsaout, new Dictionary<Good, int> { { Good.Lamp, 4200 } } },
            { BuildingType.MonumentLargePyramidAkhenaten, new Dictionary<Good, int> { { Good.Lamp, 6400 } } },

            { BuildingType.MonumentSmallObeliskSesostris, new Dictionary<Good, int> { } },
            { BuildingType.MonumentMediumObeliskPiye, new Dictionary<Good, int> { { Good.Marble, 27200 }, { Good.Copper, 11200 } } },
            { BuildingType.MonumentLargeObeliskHatchepsout, new Dictionary<Good, int> { { Good.Marble, 10800 } } },
            { BuildingType.MonumentLargeObeliskMenkaure, new Dictionary<Good, int> { { Good.Marble, 15200 }, { Good.Granite, 800 } } },
        };

        /// <summary>
        /// Goods to which the 30000 monument cap in UpdateOverseerQuantities can apply.
        /// </summary>
        private static HashSet<Good> monumentGoodTypes = new HashSet<Good>
        {
            Good.Bricks, Good.Copper, Good.Granite, Good.Lamp, Good.Limestone, Good.Plainstone, Good.Sandstone, Good.Marble
        };

        /// <summary>
        /// The position in this list is the advice id stored as LastProsperityRatingAdvice, so
        /// inserting or reordering entries changes what ids already stored in a level refer to.
        /// </summary>
        private static List<LocalizedString> ProsperityAdviceStrings = new List<LocalizedString>()
        {
            "Overseers/#Ratings_Prosperity_YetToEvaluate",
            "Overseers/#Ratings_Prosperity_NegativeIncome",
            "Overseers/#Ratings_Prosperity_HighUnemployment",
            "Overseers/#Ratings_Prosperity_LowWages",
            "Overseers/#Ratings_Prosperity_LowLevelHouses",
            "Overseers/#Ratings_Prosperity_Advice",
            "Overseers/#Ratings_Prosperity_RatingRising",
            "Overseers/#Ratings_Prosperity_100"
        };

        /// <summary>
        /// The position in this list is the id stored as LastKingdomRatingFallCause; index 0 is the
        /// entry that TreasuryYearlyUpdatePatch falls back to when a tribute cause is cleared.
        /// </summary>
        private static List<LocalizedString> KingdomRatingFallCauseStrings = new List<LocalizedString>()
        {
            "Overseers/#Ratings_Kingdom_NoChange",
            "Overseers/#Ratings_Kingdom_NoTribute",
            "Overseers/#Ratings_Kingdom_CanceledRequest",
            "Overseers/#Ratings_Kingdom_RecentChanges",
            "Overseers/#Ratings_Kingdom_UnmeetObjectives",
            "Overseers/#Ratings_Kingdom_HighSalary1",
            "Overseers/#Ratings_Kingdom_VeryHighSalary1",
        };

        [HarmonyPatch(typeof(ChiefOverseer), "UpdateFinanceText")]
        [HarmonyPrefix]
        private static bool UpdateFinanceTextPatch(ref TextMeshProUGUI ____financeText, ref TooltipUser ____financeTooltip)
        {
            // Replaces the chief overseer's finance line. The panel text and the tooltip text are
            // built side by side so the two stay in step.
            StringBuilder financeLines = new StringBuilder();
            StringBuilder tooltipLines = new StringBuilder();
            LevelMap level = GlobalAccessor.Level;
            // Net is this year's running figure, read from ThisYearTreasuryData.
            int net = level.ThisYearTreasuryData.Net;

            // Earnings line
            if (net > 0)
            {
                // Panel line and hover text are formatted with the same net amount; the neutral
                // branch below adds panel text only, no tooltip.
                financeLines.Append(string.Format(LocalizationManager.GetTranslation("Overseers/#Chief_Finances_MadeMoney", true, 0, true, false, null, null, true), TextInfosHelper.FormatWhiteNumbers(net)));
                tooltipLines.Append(string.Format(LocalizationManager.GetTranslation("Overseers/#Chief_Finances_MadeMoney_hover", true, 0, true, false, null, null, true), TextInfosHelper.FormatWhiteNumbers(net)));
            }

            // Loss line
            else if (net < 0)
            {
                financeLines.Append(string.Format(LocalizationManager.GetTranslation("Overseers/#Chief_Finances_LostMoney", true, 0, true, false, null, null, true), TextInfosHelper.FormatWhiteNumbers(net)));
                tooltipLines.Append(string.Format(LocalizationManager.GetTranslation("Overseers/#Chief_Finances_LostMoney_hover", true, 0, true, false, null, null, true), TextInfosHelper.FormatWhiteNumbers(net)));
            }

            // Neutral line
            else
            {
                financeLines.Append(LocalizationManager.GetTranslation("Overseers/#Chief_Finances_EquivalentLastYear", true, 0, true, false, null, null, true));
            }

            // Low taxes line
            if (level.GetStoredBuildings<House>(true).Any() && level.ThisYearTreasuryData.TaxedPopulationPercentage < 50)
            {
                // Reached only when houses exist and under half the population is taxed, so an
                // empty city is not told its tax coverage is low.
                financeLines.AppendLine();
                financeLines.Append(LocalizationManager.GetTranslation("Overseers/#Chief_Finances_LowTaxesCoverage", true, 0, true, false, null, null, true));
                // A newline is added only when an earnings or loss tooltip line already exists, so
                // the tooltip never starts with a blank line.
                if (tooltipLines.Length > 0)
                {
                    tooltipLines.AppendLine();
                }

                tooltipLines.Append(LocalizationManager.GetTranslation("Overseers/#Chief_Finances_LowTaxesCoverage_hover", true, 0, true, false, null, null, true));
            }

            ____financeText.text = financeLines.ToString();
            string tooltipText = tooltipLines.ToString();
            // The tooltip is enabled only when it has text. With zero net and taxes at 50% or more
            // there is nothing to show, so it is disabled.
            if (tooltipText.Length > 0)
            {
                ____financeTooltip.enabled = true;
                ____financeTooltip.TooltipLocale = tooltipText;
                return false;
            }

            ____financeTooltip.enabled = false;
            return false;
        }

        [HarmonyPatch(typeof(TreasuryOverseer), "Refresh")]
        [HarmonyPrefix]
        private static bool RefreshPatch()
        {
            // Runs before the treasury overseer's own Refresh. The private ProjectPayroll and
            // ProjectTaxes are invoked through reflection so the projected figures are current
            // when the original Refresh reads them.
            MapGameplay mapGameplayInstance = MapGameplay.Instance;
            mapGameplayInstance.GetType().GetMethod("ProjectPayroll", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(mapGameplayInstance, new object[] { });
            mapGameplayInstance.GetType().GetMethod("ProjectTaxes", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(mapGameplayInstance, new object[] { });
            // Returning true lets the original Refresh run after the projections;
            // TreasuryOverseerRefreshPatch then adjusts its rows as a postfix.
            return true;
        }

        // Education
        // Schools educate children, libraries educate the whole population.
        [HarmonyPatch(typeof(EducationManager), "GetStats")]
        [HarmonyPrefix]
        private static bool GetStatsPatch(ref EducationData __result)
        {
            // Builds the education figures from scratch; the game's own computation is skipped.
            EducationData stats = new EducationData();
            IEnumerable<InteractiveBuilding> storedBuildings = GlobalAccessor.Level.GetStoredBuildings<InteractiveBuilding>(false);
            IEnumerable<InteractiveBuilding> schools = storedBuildings.Where((InteractiveBuilding i) => i.Type == BuildingType.EducationScribalSchool);
            IEnumerable<InteractiveBuilding> libraries = storedBuildings.Where((InteractiveBuilding i) => i.Type == BuildingType.EducationLibrary);

            // Counts follow EnforceWorkingBuildingsForCoverage through
            // GetInteractiveBuildingCount.
            int scribalWorkingBuildingCount = GetInteractiveBuildingCount(schools);
            int libraryWorkingBuildingCount = GetInteractiveBuildingCount(libraries);

            // Example with default values: 2 schools educate 1000 children and 1 library 1200
            // people.
            stats.ScribalCanEducate = scribalWorkingBuildingCount * SchoolCoverage;
            stats.LibraryCanEducate = libraryWorkingBuildingCount * LibraryCoverage;

            PopulationManager populationManager = PopulationManager.Instance;

            // With no population any counted building means full coverage and none means 0,
            // avoiding a division by zero.
            if (populationManager.ZeroPopulation)
            {
                stats.ScribalCoverage = scribalWorkingBuildingCount > 0 ? 1 : 0;
                stats.LibraryCoverage = libraryWorkingBuildingCount > 0 ? 1 : 0;
            }
            else
            {
                // ChildrenCount is rewritten by PopulationUpdatePatch as the residents aged 0 to
                // 14 in every house.
                int childrenCount = populationManager.ChildrenCount;
                // Ratios are not clamped: 1000 places for 400 children gives 2.5. Schools are
                // measured against children only, libraries against the whole population.
                stats.ScribalCoverage = (float)stats.ScribalCanEducate / (float)childrenCount;

                stats.LibraryCoverage = (float)stats.LibraryCanEducate / populationManager.TotalPopulation;
            }

            __result =  stats;
            return false;
        }

        [HarmonyPatch(typeof(EducationOverseer), "RefreshStats")]
        [HarmonyPrefix]
        private static bool RefreshStatsPatch(ref EducationData stats, ref EducationStatsRow ____scribalSchools, ref EducationStatsRow ____library, ref MapGameplay ____mapGameplay)
        {
            // Both rows are hidden first and shown again only for building types the level makes
            // available.
            ____scribalSchools.gameObject.SetActive(false);
            ____library.gameObject.SetActive(false);
            IEnumerable<BuildingType> availableBuildings = ____mapGameplay.Level.AvailableBuildings;
            IEnumerable<InteractiveBuilding> storedBuildings = ____mapGameplay.Level.GetStoredBuildings<InteractiveBuilding>(false);
            PopulationManager populationManager = PopulationManager.Instance;

            if (availableBuildings.Contains(BuildingType.EducationScribalSchool))
            {
                // Counted the same way as in GetStatsPatch, so the row's building count matches
                // the capacity it shows.
                int scribalSchoolCount = GetInteractiveBuildingCount(storedBuildings.Where((InteractiveBuilding i) => i.Type == BuildingType.EducationScribalSchool));

                // The school row is measured against children, matching the ratio GetStatsPatch
                // divides by ChildrenCount.
                ____scribalSchools.SetValues(scribalSchoolCount, stats.ScribalCanEducate, populationManager.ChildrenCount, TextInfosHelper.GetOverseerRatingDescription(stats.ScribalCoverage));
                ____scribalSchools.gameObject.SetActive(true);
            }

            if (availableBuildings.Contains(BuildingType.EducationLibrary))
            {
                int libraryCount = GetInteractiveBuildingCount(storedBuildings.Where((InteractiveBuilding i) => i.Type == BuildingType.EducationLibrary));
                // The library row is measured against the total population.
                ____library.SetValues(libraryCount, stats.LibraryCanEducate, populationManager.TotalPopulation, TextInfosHelper.GetOverseerRatingDescription(stats.LibraryCoverage));
                ____library.gameObject.SetActive(true);
            }
            // Harmony still runs postfixes when a prefix skips the original, so ApplyRefreshPatch
            // still decorates this panel afterward.
            return false;
        }

        private static int GetWorkingBuildingsCount(IEnumerable<InteractiveBuilding> buildings)
        {
            // A null sequence counts as zero. Otherwise any work-ready building counts, whether or
            // not it has stock or performers.
            if (buildings == null)
                return 0;
            return buildings.Where((InteractiveBuilding i) => i.IsWorkReady).Count();
        }

        [HarmonyPatch(typeof(PublicHealthManager), "GetCultureRating")]
        [HarmonyPostfix]
        private static void GetHealthCultureRatingPatch(PublicHealthManager __instance, ref int __result)
        {
            // Postfix that overrides the game's health culture rating only within the bands below;
            // outside them the original result is kept.
            float physicianCoverage = __instance.GetPhysicianCoverage();
            float dentistCoverage = __instance.GetDentistCoverage();
            float mortuaryCoverage = __instance.GetMortuaryCoverage();

            // All three services at full coverage give 100.
            if(physicianCoverage >= 1f && dentistCoverage >= 1f && mortuaryCoverage >= 1f)
            {
                __result = 100;
                return;
            }
            else if(physicianCoverage >= 0.9f)
            {
                // With physicians at 90% or more: dentists ≥ 90% and mortuaries ≥ 80% gives 95;
                // dentists ≥ 90% and mortuaries ≥ 60% gives 85; dentists ≥ 80% and mortuaries ≥
                // 40% gives 70. Example: 0.95, 0.92, 0.65 fails the first test and passes the
                // second, so 85.
                if(dentistCoverage >= 0.9f && mortuaryCoverage >= 0.8f)
                {
                    __result = 95;
                    return;
                }
                else if(dentistCoverage >= 0.9f && mortuaryCoverage >= 0.6f)
                {
                    __result = 85;
                    return;
                }
                else if(dentistCoverage >= 0.8f && mortuaryCoverage >= 0.4f)
                {
                    __result = 70;
                    return;
                }
            }
        }

        private static int GetActiveInteractiveBuildingCount(IEnumerable<InteractiveBuilding> buildings)
        {
            // Strict count: a building must be work-ready and hold stock. There is no null check,
            // so callers must pass a sequence.
            int count = 0;

            foreach (InteractiveBuilding building in buildings)
                if (building.IsWorkReady && !building.HasEmptyStock)
                    count++;

            return count;
        }

        private static int GetActiveStageBuildingCount(IEnumerable<StageBuilding> buildings, WalkerType walkerType)
        {
            // A stage counts only if work-ready and the given performer type is on stage, so the
            // same pavilion can count separately for jugglers, musicians and dancers.
            int count = 0;

            foreach (StageBuilding building in buildings)
                if (building.IsWorkReady && building.Performers[walkerType].OnStage)
                    count++;

            return count;
        }

        private static int GetInteractiveBuildingCount(IEnumerable<InteractiveBuilding> buildings)
        {
            // With EnforceWorkingBuildingsForCoverage off, any work-ready building counts; with it
            // on, a building also needs stock.
            if (!customConfigs.EnforceWorkingBuildingsForCoverage)
                return GetWorkingBuildingsCount(buildings);
            return GetActiveInteractiveBuildingCount(buildings);
        }

        private static int GetStageBuildingCount(IEnumerable<StageBuilding> buildings, WalkerType walkerType)
        {
            // With the flag off the performer type is not checked, so every work-ready stage
            // passed in counts toward that performer's coverage.
            if (!customConfigs.EnforceWorkingBuildingsForCoverage)
                return GetWorkingBuildingsCount(buildings);
            return GetActiveStageBuildingCount(buildings, walkerType);
        }

        /// <summary>
        /// Replaces the monthly prosperity computation with quarterly step changes to the current
        /// rating plus an advice id; returning false means the game's own computation never runs.
        /// </summary>
        [HarmonyPatch(typeof(MapGameplay), "ComputeMonthlyProsperityRating")]
        [HarmonyPrefix]
        private static bool ComputeMonthlyProsperityRatingPatch(MapGameplay __instance)
        {
            // Prosperity should only be evaluated once every quarter.
            if ((TimeManager.Instance.CurrentMonth + 1) % 3 != 0)
            {
                // With CurrentMonth counted from 0, only months 2, 5, 8 and 11 pass the check
                // above, giving one evaluation per quarter.
                logger.LogInfo("Not evaluating prosperity at month which is not start of a quarter.");
                return false;
            }

            // Don't evaluate prosperity until 1 year has passed.
            if (__instance.Level.GainOnLast12Months.Count < 12)
            {
                // GainOnLast12Months reaching 12 entries is taken as a full year of history.
                logger.LogInfo("Not evaluating prosperity until at least 1 year has passed.");
                return false;
            }

            // The cap comes from the population manager and is limited to 100.
            __instance.Level.ProsperityCap = Mathf.Min(PopulationManager.Instance.GetProsperityCap(), 100);
            // Kept to decide below whether the rating rose, fell or held.
            int previousRating = __instance.MonthlyProsperityRating;
            // adviceIndex 0 is YetToEvaluate in ProsperityAdviceStrings and stays so when no
            // advice rule below matches.
            int adviceIndex = 0;

            // Advice
            int causeAdviceIndex = 0;

            // Starts from the current rating; each factor below adds or removes a few points.
            int rating = __instance.MonthlyProsperityRating;
            float unemploymentRatio = WorkforceManager.Instance.UnemploymentRatio;

            // Unemployment bands: above 25% −3, above 17% −2, above 10% −1, below 5% +1, and 5% to
            // 10% no change.
            if (unemploymentRatio > 0.25f)
            {
                rating -= 3;
            }
            else if (unemploymentRatio > 0.17f)
            {
                rating -= 2;
            }
            else if (unemploymentRatio > 0.1f)
            {
                rating--;
            }
            else if (unemploymentRatio < 0.05f)
            {
                rating++;
            }

            // City salary minus the kingdom salary: below −5 gives −3, −5 and −4 give −2, −3 to −1
            // give −1, 0 nothing, 1 gives +1, 2 to 4 give +2, above 4 gives +3.
            int salaryForPlayer = __instance.CityAnnualSalary - __instance.Level.KingdomAnnualSalary;
            if (salaryForPlayer < -5)
            {
                rating -= 3;
            }
            else if (salaryForPlayer < -3)
            {
                rating -= 2;
            }
            else if (salaryForPlayer < 0)
            {
                rating--;
            }
            else if (salaryForPlayer > 4)
            {
                rating += 3;
            }
            else if (salaryForPlayer > 1)
            {
                rating += 2;
            }
            else if (salaryForPlayer > 0)
            {
                rating++;
            }

            // Retrieve total gain/ loss over the last 12 months
            int totalGain = __instance.Level.GainOnLast12Months.Sum();
            // CalculateAndSetTribute adds the tribute into the latest entry of this loss list, so
            // paying tribute lowers the ratio computed here.
            int totalLoss = __instance.Level.LossOnLast12Months.Sum();
            // Equal totals, including both zero, keep a neutral ratio of 1.
            float gainLossRatio = 1f;
            if (totalGain != totalLoss)
            {
                // totalGain is divided by a float, so this is floating-point division, and Max(1,
                // loss) avoids dividing by zero when nothing was lost. Example: 9000 gained and
                // 6000 lost gives 1.5.
                gainLossRatio = totalGain / Mathf.Max(1f, totalLoss);
            }

            // Ratio bands: below 0.5 −6, up to 0.8 −3, below 1 −1, below 1.5 +1, below 2 +3,
            // otherwise +6. The 1.5 example above falls in the +3 band.
            if (gainLossRatio < 0.5f)
            {
                rating -= 6;
            }
            else if (gainLossRatio <= 0.8f)
            {
                rating -= 3;
            }
            else if (gainLossRatio < 1f)
            {
                rating--;
            }
            else if (gainLossRatio < 1.5f)
            {
                rating++;
            }
            else if (gainLossRatio < 2f)
            {
                rating += 3;
            }
            else
            {
                rating += 6;
            }

            // Only one cause is picked for advice, in priority order: negative income, then
            // unemployment, then low wages. causeAdviceIndex stays 0 when there is none.
            if (gainLossRatio < 1)
            {
                causeAdviceIndex = ProsperityAdviceStrings.IndexOf("Overseers/#Ratings_Prosperity_NegativeIncome");
            }
            else if (unemploymentRatio > 0.1f)
            {
                causeAdviceIndex = ProsperityAdviceStrings.IndexOf("Overseers/#Ratings_Prosperity_HighUnemployment");
            }
            else if (salaryForPlayer < 0)
            {
                causeAdviceIndex = ProsperityAdviceStrings.IndexOf("Overseers/#Ratings_Prosperity_LowWages");
            }


            // Three flat +1 bonuses: a temple complex, at least one zoo and at least one senet
            // house.
            if (__instance.TempleComplex != null)
            {
                rating++;
            }


            // Queried once and reused for both building-type counts below.
            IEnumerable<InteractiveBuilding> interactiveBuildings = __instance.Level.GetStoredBuildings<InteractiveBuilding>(true);

            if (interactiveBuildings.Count((InteractiveBuilding t) => t.Type == BuildingType.EntertainmentZoo) > 0)
            {
                rating++;
            }

            if (interactiveBuildings.Count((InteractiveBuilding t) => t.Type == BuildingType.EntertainmentRaSennet) > 0)
            {
                rating++;
            }

            // Written through the property and read back, so whatever the setter stores is what
            // the advice checks compare.
            __instance.MonthlyProsperityRating = rating;
            rating = __instance.MonthlyProsperityRating;

            // Advice priority: a rating of 100, then a rating at the cap (houses too low), then a
            // fall shows the cause, an unchanged rating shows the cause or the cap advice, and a
            // rise shows RatingRising.
            if (rating == 100)
            {
                adviceIndex = ProsperityAdviceStrings.IndexOf("Overseers/#Ratings_Prosperity_100");
            }
            else if (rating == __instance.Level.ProsperityCap)
            {
                adviceIndex = ProsperityAdviceStrings.IndexOf("Overseers/#Ratings_Prosperity_LowLevelHouses");
            }
            else if (rating < previousRating)
            {
                adviceIndex = causeAdviceIndex;
            }
            else if (rating == previousRating)
            {
                // With no cause found, the cap advice is given only when the rating is at or below
                // the cap; otherwise adviceIndex stays 0.
                if (causeAdviceIndex > 0)
                {
                    adviceIndex = causeAdviceIndex;
                }
                else if (rating <= __instance.Level.ProsperityCap)
                {
                    adviceIndex = ProsperityAdviceStrings.IndexOf("Overseers/#Ratings_Prosperity_LowLevelHouses");
                }
            }
            else if (rating > previousRating)
            {
                adviceIndex = ProsperityAdviceStrings.IndexOf("Overseers/#Ratings_Prosperity_RatingRising");
            }

            // The treasury record is rebuilt from LastTributeYear and only its advice id is
            // changed, so writing it back keeps the tribute and debt values it already held.
            TreasuryAdditionalData treasuryAdditionalData = new TreasuryAdditionalData((uint)GlobalAccessor.Level.LastTributeYear);
            treasuryAdditionalData.LastProsperityRatingAdvice = (uint)adviceIndex;
            logger.LogInfo($"Evaluated prosperity advice: {ProsperityAdviceStrings[Convert.ToInt32(treasuryAdditionalData.LastProsperityRatingAdvice)]}, id: {treasuryAdditionalData.LastProsperityRatingAdvice}");

            GlobalAccessor.Level.LastTributeYear = (int)treasuryAdditionalData.ToInt();

            return false;
        }

        [HarmonyPatch(typeof(ProductionBuilding), nameof(ProductionBuilding.FoodProductionPerYear), MethodType.Getter)]
        [HarmonyPostfix]
        private static void FoodProductionPerYearPatch(ref float __result)
        {
            // Every read of ProductionBuilding.FoodProductionPerYear is divided by 100 and rounded
            // up: 250 becomes 3, 1 becomes 1 and 0 stays 0. The need estimates and
            // GetConditionsPatch all work with this scaled value.
            __result = Mathf.CeilToInt(__result / 100);
        }

        [HarmonyPatch(typeof(PopulationManager), "PopulationUpdate")]
        [HarmonyPostfix]
        private static void PopulationUpdatePatch(PopulationManager __instance)
        {
            // Recounts children after each population update as the residents of ages 0 through 14
            // across all houses; InhabitantsByAge must hold at least 15 entries.
            int childrenCount = 0;
       
            foreach (House house in MapGameplay.Instance.Level.GetStoredBuildings<House>(true))
            {
                int residentCount = 0;
                List<int> inhabitantsByAge = house.InhabitantsByAge;
                for (int i = 0; i <= 14; i++)
                {
                    residentCount += inhabitantsByAge[i];
                }
                childrenCount += residentCount;
            }
            // Overwrites whatever the game stored; GetStatsPatch and RefreshStatsPatch read this
            // value.
            PopulationManager.Instance.ChildrenCount = childrenCount;
        }

        [HarmonyPatch(typeof(WorkforceManager), "FormatChiefComment")]
        [HarmonyPrefix]
        private static bool FormatChiefCommentPrefix(WorkforceManager __instance, string loca_key, ref int number)
        {
            // Only unemployment keys are changed: number becomes the ratio as a whole percent, for
            // example 0.137 becomes 14, and the original method then formats with it.
            if (loca_key.Contains("Unemployment"))
            {
                number = Mathf.RoundToInt(__instance.UnemploymentRatio * 100f);
            }
            return true;
        }

        // Displays the building graphics in the education, health and entertainment overseers.
        [HarmonyPatch(typeof(EducationOverseer), "RefreshStats")]
        [HarmonyPatch(typeof(HealthOverseer), "Refresh")]
        [HarmonyPatch(typeof(EntertainmentOverseer), "OnEnable")]
        [HarmonyPostfix]
        private static void ApplyRefreshPatch()
        {
            // Postfix on three overseer panels. Any exception from the scene lookups is caught and
            // logged so the panel still opens.
            try
            {
                // Maps each building type to the scene path of its stats row. Banner and image
                // objects are found by appending fixed child names, so a row whose objects are
                // missing or renamed is skipped.
                Dictionary<BuildingType, string> targetedBuildingOverseer = new Dictionary<BuildingType, string>()
                {
                    { BuildingType.HealthPhysician, "Canvas/UI/Overseers/HealthOverseer/Background/PanelContent/Stats/PhysiciansStats" },
                    { BuildingType.HealthDentist, "Canvas/UI/Overseers/HealthOverseer/Background/PanelContent/Stats/DentistsStats (1)" },
                    { BuildingType.HealthEmbalmer, "Canvas/UI/Overseers/HealthOverseer/Background/PanelContent/Stats/MortuariesStats (2)" },
                    { BuildingType.EducationScribalSchool, "Canvas/UI/Overseers/EducationOverseer/Background/PanelContent/Stats/SchoolsStats" },
                    { BuildingType.EducationLibrary, "Canvas/UI/Overseers/EducationOverseer/Background/PanelContent/Stats/LibraryStats" },
                    { BuildingType.EntertainmentEstrade, "Canvas/UI/Overseers/EntertainmentOverseer/Background/PanelContent/Stats/StatsRow (1)" },
                    { BuildingType.EntertainmentBandstand, "Canvas/UI/Overseers/EntertainmentOverseer/Background/PanelContent/Stats/EntertainmentStatsRow" },
                    { BuildingType.EntertainmentPavillion, "Canvas/UI/Overseers/EntertainmentOverseer/Background/PanelContent/Stats/EntertainmentStatsRow (1)" },
                    { BuildingType.EntertainmentRaSennet, "Canvas/UI/Overseers/EntertainmentOverseer/Background/PanelContent/Stats/EntertainmentStatsRow (2)" },
                    { BuildingType.EntertainmentZoo, "Canvas/UI/Overseers/EntertainmentOverseer/Background/PanelContent/Stats/EntertainmentStatsRow (3)" },
                };

                foreach (KeyValuePair<BuildingType, string> pair in targetedBuildingOverseer)
                {
                    // Obtain prefab to access sprite
                    GameObject prefab;
                    // Building types without a prefab are skipped.
                    if (GlobalAccessor.GameplaySettings.BuildingPrefabs.TryGetValue(pair.Key, out prefab) && prefab != null)
                    {
                        // Accesses the banner graphical asset
                        GameObject bannerGameObject = GameObject.Find(pair.Value + "/Banner/Banner");
                        // May be null; every use below checks it except the stage branch, which
                        // requires it non-null before reaching those uses.
                        Building buildingScript = prefab.GetComponent<Building>();
                        // The banner is set to 60% opacity on every refresh.
                        if (bannerGameObject != null)
                        {
                            Image bannerImage = bannerGameObject.GetComponent<Image>();
                            if (bannerImage != null)
                            {
                                bannerImage.color = new Color(1, 1, 1, 0.6f);
                            }
                        }

                        GameObject imageGameObject = GameObject.Find(pair.Value + "/Banner/Image (1)");
                        // Skips the image work once a sibling named with the mod_ prefix exists,
                        // so the clones made below are created only on the first refresh of a row.
                        if (imageGameObject != null && !imageGameObject.transform.parent.GetComponentsInChildren<Image>().Any(childImage => childImage.name.StartsWith("mod_")))
                        {
                            Image image = imageGameObject.GetComponent<Image>();
                            if (image != null)
                            {
                                SpriteRenderer spriteRenderer = prefab.GetComponent<SpriteRenderer>();
                                RectTransform rectTransform = imageGameObject.GetComponent<RectTransform>();

                                // Needs both a SpriteRenderer on the prefab root and a
                                // RectTransform on the image.
                                if (spriteRenderer != null && rectTransform != null)
                                {
                                    // Stage buildings are drawn from several preview sprites, so
                                    // each one is cloned into its own Image instead of showing a
                                    // single sprite.
                                    if (pair.Key == BuildingType.EntertainmentEstrade || pair.Key == BuildingType.EntertainmentBandstand || pair.Key == BuildingType.EntertainmentPavillion)
                                    {
                                        if (buildingScript != null && buildingScript.SpriteRendererAllPreview.Count > 0)
                                        {
                                            // previewSibling places each clone right after the
                                            // original image in preview order;
                                            // skippingGardeningJugglerPavilion tells the first
                                            // pavilion garden from the second.
                                            int previewSibling = 1;
                                            int skippingGardeningJugglerPavilion = 1;

                                            foreach (SpriteRenderer sr in buildingScript.SpriteRendererAllPreview)
                                            {
                                                // Sprites with this name are left out of the
                                                // composed picture.
                                                if (sr.sprite.name == "Entertainment_Estrade2x1_2")
                                                {
                                                    continue;
                                                }

                                                // Each clone is a copy of the placeholder image
                                                // under the same parent, so it starts with the
                                                // placeholder's layout.
                                                GameObject newImageGameObject = GameObject.Instantiate(imageGameObject, imageGameObject.transform.parent);
                                                Image newImage = newImageGameObject.GetComponent<Image>();
                                                RectTransform newRectTransform = newImageGameObject.GetComponent<RectTransform>();
                                                if (newImage != null)
                                                {
                                                    // The mod_ prefix is what the check above looks for
                                                    // on later refreshes.
                                                    newImageGameObject.name = "mod_" + sr.sprite.name;
                                                    newImage.sprite = sr.sprite;
                                                    newImage.preserveAspect = true;

                                                    // Scale and position graphical offset for entertainment building types.
                                                    if (newImage.sprite.name == "Booth_Ground" || newImage.sprite.name == "Bandstand_Ground" || newImage.sprite.name == "Pavillion_Ground")
                                                    {
                                                        // Ground sprites of all three stage types are
                                                        // enlarged to 1.4× and lowered by 20 units.
                                                        newRectTransform.localScale = new Vector3(1.4f, 1.4f, 1f);
                                                        newRectTransform.localPosition = new Vector3(0, -20, 0);
                                                    }

                                                    if (buildingScript.Type == BuildingType.EntertainmentEstrade)
                                                    {
                                                        if (newImage.sprite.name == "Entertainment_Estrade1x1")
                                                        {
                                                            newRectTransform.localScale = new Vector3(1.4f, 1.4f, 1f);
                                                            newRectTransform.localPosition = new Vector3(0, -20, 0);
                                                        }
                                                    }
                                                    // Bandstand parts other than the ground shrink to
                                                    // 0.9×, then each part gets its own offset.
                                                    if (buildingScript.Type == BuildingType.EntertainmentBandstand)
                                                    {
                                                        if (newImage.sprite.name != "Bandstand_Ground")
                                                        {
                                                            newRectTransform.localScale = new Vector3(0.9f, 0.9f, 1f);
                                                        }

                                                        if (newImage.sprite.name == "Entertainment_Estrade2x1")
                                                        {
                                                            newRectTransform.localPosition = new Vector3(48f, -21f, 0f);
                                                        }

                                                        if (newImage.sprite.name == "Entertainment_Estrade1x1")
                                                        {
                                                            newRectTransform.localPosition = new Vector3(-25f, -32f, 0f);
                                                        }

                                                        if (newImage.sprite.name == "Entertainment_Garden1x1")
                                                        {
                                                            newRectTransform.localPosition = new Vector3(0f, -43f, 0f);
                                                        }
                                                    }
                                                    // Pavilion parts other than the ground shrink to
                                                    // 0.7×, then each part gets its own offset.
                                                    if (buildingScript.Type == BuildingType.EntertainmentPavillion)
                                                    {
                                                        if (newImage.sprite.name != "Pavillion_Ground")
                                                        {
                                                            newRectTransform.localScale = new Vector3(0.7f, 0.7f, 1f);
                                                        }

                                                        if (newImage.sprite.name == "Entertainment_Estrade2x2")
                                                        {
                                                            newRectTransform.localPosition = new Vector3(0f, -20f, 0f);
                                                        }

                                                        if (newImage.sprite.name == "Entertainment_Estrade2x1")
                                                        {
                                                            newRectTransform.localPosition = new Vector3(-35f, -37f, 0f);
                                                        }

                                                        if (newImage.sprite.name == "Entertainment_Estrade1x1")
                                                        {
                                                            newRectTransform.localPosition = new Vector3(0f, -55f, 0f);
                                                        }

                                                        // The pavilion holds two gardens; the first one is placed differently.
                                                        if (newImage.sprite.name == "Entertainment_Garden1x1" && skippingGardeningJugglerPavilion == 1)
                                                        {
                                                            newRectTransform.localPosition = new Vector3(54f, -27f, 0f);
                                                            skippingGardeningJugglerPavilion++;
                                                        }
                                                        else if (newImage.sprite.name == "Entertainment_Garden1x1")
                                                        {
                                                            newRectTransform.localPosition = new Vector3(35f, -36f, 0f);
                                                        }
                                                    }
                                                    // Example: the first clone goes to the original
                                                    // index + 1, the second to + 2, keeping preview
                                                    // order.
                                                    newImageGameObject.transform.SetSiblingIndex(imageGameObject.transform.GetSiblingIndex() + previewSibling);
                                                    previewSibling++;
                                                }
                                            }
                                            // The original placeholder is hidden once the clones
                                            // exist; the code below still sets its sprite and
                                            // transform.
                                            imageGameObject.SetActive(false);
                                        }
                                        else
                                        {
                                            logger.LogWarning("No SpriteRenderers found in the HashSet.");
                                        }
                                    }

                                    // Every row's main image gets the prefab root's sprite with
                                    // its aspect ratio kept.
                                    image.sprite = spriteRenderer.sprite;
                                    image.preserveAspect = true;

                                    // Buildings wider than one cell are scaled to 1.4× and moved
                                    // down, the mortuary slightly further (−40 against −34).
                                    if (buildingScript != null && buildingScript.Width > 1)
                                    {
                                        rectTransform.localPosition = new Vector3(0f, buildingScript.Type == BuildingType.HealthEmbalmer ? -40 : -34, 0f);
                                        rectTransform.localScale = new Vector3(1.4f, 1.4f, 1f);
                                    }

                                    // Width 3 or more overrides the position set just above; the
                                    // library then overrides both scale (2×) and position.
                                    if (buildingScript != null && buildingScript.Width >= 3)
                                    {
                                        rectTransform.localPosition = new Vector3(0, -30, 0);
                                        
                                        // Specific position tweaks
                                        if (buildingScript.Type == BuildingType.EducationLibrary)
                                        {
                                            rectTransform.localScale = new Vector3(2, 2, 1);
                                            rectTransform.localPosition = new Vector3(0, 0, 0);
                                        }
                                    }

                                    if (buildingScript != null)
                                    {
                                        // Dynamic positioning for those building types whose graphics would be shallowly placed otherwise.
                                        if (buildingScript.Type == BuildingType.EntertainmentZoo || buildingScript.Type == BuildingType.EntertainmentRaSennet)
                                        {
                                            // Subtracting a negative y raises the image by 5 units
                                            // from the position set above.
                                            rectTransform.localPosition -= new Vector3(0, -5, 0);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // MethodBase.GetCurrentMethod().Name puts this method's name in the warning.
                logger.LogWarning($"Unable to load {MethodBase.GetCurrentMethod().Name}\n{e}");
            }
        }


        // The display message is the same as 100% education coverage
        [HarmonyPatch(typeof(EducationManager), "GetCommentFromStats")]
        [HarmonyPostfix]
        private static void GetCommentFromStatsPatch(EducationData data, ref LocalizedString ____commentPerfectAccess, ref List<string> __result)
        {
            // Adds the perfect-access comment only when the original produced no comments and both
            // ratios are at least 1; since GetStatsPatch leaves them unclamped, values above 1
            // also qualify.
            if (__result.Count == 0 && data.LibraryCoverage >= 1 && data.ScribalCoverage >= 1)
            {
                __result.Add(____commentPerfectAccess);
            }
        }

        /// <summary>
        /// These three getters share one rule: a house has N temple accesses when its active priest
        /// visit count is at least N.
        /// </summary>
        [HarmonyPatch(typeof(House), "get_HasTempleAcesses")]
        [HarmonyPrefix]
        private static bool GetHasTempleAcessesPatch(House __instance, ref bool __result)
        {
            return EvalActivePriestVisitCount(__instance, ref __result, 1);
        }

        [HarmonyPatch(typeof(House), "get_Has2TempleAccesses")]
        [HarmonyPrefix]
        private static bool GetHas2TempleAcessesPatch(House __instance, ref bool __result)
        {
            return EvalActivePriestVisitCount(__instance, ref __result, 2);
        }

        [HarmonyPatch(typeof(House), "get_Has3TempleAccesses")]
        [HarmonyPrefix]
        private static bool GetHas3TempleAcessesPatch(House __instance, ref bool __result)
        {
            return EvalActivePriestVisitCount(__instance, ref __result, 3);
        }

        private static bool EvalActivePriestVisitCount(House house, ref bool result, int requiredMinCount)
        {
            // Calls the private GetActiveCountPriestVisit held in the static MethodInfo and
            // unboxes the count. Example: 2 visits make the first two getters true and the third
            // false.
            int activePriestVisitCount = (int) getActiveCountPriestVisitMethod.Invoke(house, new object[] { });
            result = activePriestVisitCount >= requiredMinCount;

            // Returning false keeps the game's own getter from overwriting the result.
            return false;
        }

        [HarmonyPatch(typeof(ReligionManager), "GetChiefComment")]
        [HarmonyPrefix]
        private static bool ReligionManagerGetChiefCommentPatch(
            ReligionManager __instance,
            ref LocalizedString ____lastChiefComment,
            ref Dictionary<DeityName, float> ____deityMood,
            ref string __result
            )
        {
            // Moods below 0.5 count as unhappy and 0.7 or more as happy; moods from 0.5 to under
            // 0.7 count as neither.
            int unhappyGods = ____deityMood.Count((KeyValuePair<DeityName, float> g) => g.Value < 0.5f);
            int happyGods = ____deityMood.Count((KeyValuePair<DeityName, float> g) => g.Value >= 0.7f);

            // Any unhappy god takes precedence over happy ones.
            if (unhappyGods == 0)
            {
                if (happyGods == 0)
                {
                    // No unhappy and no happy gods gives the Appeased key.
                    ____lastChiefComment = "Overseers/#Chief_Religion_Appeased";
                }
                else
                {
                    // Four and five gods share a single comment.
                    string suffix = happyGods <= 3 ? happyGods.ToString() : "4_5";
                    // Example: 2 happy gods give the _Happy_2 key; 4 or 5 give _Happy_4_5.
                    ____lastChiefComment = "Overseers/#Chief_Religion_Happy_" + suffix;
                }
            }
            else
            {
                // Four and five gods share a single comment.
                string suffix = unhappyGods <= 3 ? unhappyGods.ToString() : "4_5";
                // Each unhappy count has two variants: _2 when IsAnyGodAngry is true (any mood
                // below 0.3, per IsAnyGodAngryPatch), otherwise _1.
                string furiousKey = "Overseers/#Chief_Religion_Furious_" + suffix;
                LocalizedString furiousComment = furiousKey + "_1";
                LocalizedString angryComment = furiousKey + "_2";
                if (__instance.IsAnyGodAngry())
                {
                    ____lastChiefComment = angryComment;
                }
                else
                {
                    ____lastChiefComment = furiousComment;
                }
            }

            // The chosen comment is also kept in the manager's last-comment field.
            __result = ____lastChiefComment;
            return false;
        }

        [HarmonyPatch(typeof(ChiefOverseer), "UpdateMilitaryText")]
        [HarmonyPrefix]
        private static bool ChiefOverseerUpdateMilitaryTextPatch(ref TextMeshProUGUI ____militaryText)
        {
            // Builds the chief overseer's military lines from running events and the city's
            // companies.
            IEnumerable<ScriptedEvent> runningEvents = EventManager.Instance.GetRunningEvents();

            IEnumerable<ScriptedEvent> runningAttackEvents = runningEvents.Where((ScriptedEvent e) => e.Type == ScriptedEventType.Blockade || e.Type == ScriptedEventType.Attack);
            IEnumerable<ScriptedEvent> runningStaticMilitaryAssistanceEvent = runningEvents.Where((ScriptedEvent e) => e.Type == ScriptedEventType.Assistance);

            List<string> militaryLines = new List<string>();
            if (runningAttackEvents.Any())
            {
                // The attack with the least time remaining decides: 3 or less gives AttackSoon,
                // more gives AttackComing.
                if (runningAttackEvents.OrderBy((ScriptedEvent i) => i.TimeRemaining).FirstOrDefault().TimeRemaining <= 3)
                {
                    militaryLines.Add(LocalizationManager.GetTranslation("Overseers/#Chief_Military_AttackSoon", true, 0, true, false, null, null, true));
                }
                else
                {
                    militaryLines.Add(LocalizationManager.GetTranslation("Overseers/#Chief_Military_AttackComing", true, 0, true, false, null, null, true));
                }
            }
            else
            {
                militaryLines.Add(LocalizationManager.GetTranslation("Overseers/#Chief_Military_NoAttack", true, 0, true, false, null, null, true));
            }

            // TroopsSent when a triggered assistance event has one of the city's companies
            // assigned to it as DistantBattle.
            if (runningStaticMilitaryAssistanceEvent.Any((ScriptedEvent tr) => tr.State == ScriptedEventState.Triggered && LevelManager.Instance.CityCompanies.Any((CompanyBehavior company) => company.DistantBattle == tr)))
            {
                militaryLines.Add(LocalizationManager.GetTranslation("Overseers/#Chief_Military_TroopsSent", true, 0, true, false, null, null, true));
            }
            // RequestForTroops when a triggered assistance event has no resolution yet; both this
            // and the line above can be added.
            if (runningStaticMilitaryAssistanceEvent.Any((ScriptedEvent tr) => tr.Resolution == ScriptedEventResolution.Unknown && tr.State == ScriptedEventState.Triggered))
            {
                militaryLines.Add(LocalizationManager.GetTranslation("Overseers/#Chief_Military_RequestForTroops", true, 0, true, false, null, null, true));
            }

            IEnumerable<CompanyBehavior> cityCompanies = LevelManager.Instance.CityCompanies;

            // NoTroops when no company has any current capacity, which includes having no
            // companies.
            bool noTroops = true;
            foreach (CompanyBehavior companyBehavior in cityCompanies)
            {
                if (companyBehavior.GetCurrentCapacity() > 0)
                {
                    noTroops = false;
                    break;
                }
            }
            if (noTroops)
            {
                militaryLines.Add(LocalizationManager.GetTranslation("Overseers/#Chief_Military_NoTroops", true, 0, true, false, null, null, true));
            }

            // Only the first two lines, in the order added, are shown, so later lines such as
            // NoTroops drop out when two are already present. Aggregate needs at least one
            // element, which the attack branch always adds.
            ____militaryText.text = militaryLines.Take(2).Aggregate((string a, string b) => a + "\n" + b);
            return false;
        }

        [HarmonyPatch(typeof(WorkforceOverseer), "Init")]
        [HarmonyPostfix]
        private static void WorkforceOverseerInitPostfix(WorkforceOverseer __instance, Dictionary<Sector, WorkforceStatsEntry> ____entryPerSector)
        {
            // Hooks every sector row's priority field once the overseer has built it.
            foreach(var sectorEntryPair in ____entryPerSector)
            {
                AddWorkforcePriorityChangeListener(__instance, sectorEntryPair.Value.PriorityInput);
            }
        }

        [HarmonyPatch(typeof(WorkforceOverseer), "DisplayDetail")]
        [HarmonyPostfix]
        private static void WorkforceOverseerDisplayDetailPostfix(WorkforceOverseer __instance, Dictionary<BuildingType, WorkforceStatsEntry> ____entryPerBuilding)
        {
            // Same hook for the per-building rows shown in the detail view.
            foreach (var buildingTypeEntryPair in ____entryPerBuilding)
            {
                AddWorkforcePriorityChangeListener(__instance, buildingTypeEntryPair.Value.PriorityInput);
            }
        }

        private static void AddWorkforcePriorityChangeListener(WorkforceOverseer overseer, TMP_InputField priorityInput)
        {
            // Fields showing "0" are hidden, and every field is made read-only.
            priorityInput.gameObject.SetActive(priorityInput.text != "0");
            priorityInput.readOnly = true;
            // On a change the field's visibility is re-evaluated, the workforce is redistributed
            // with DailyUpdate and the overseer's private Refresh is invoked.
            priorityInput.onValueChanged.AddListener(delegate (string value)
            {
                priorityInput.gameObject.SetActive(priorityInput.text != "0");
                WorkforceManager.Instance.DailyUpdate();
                overseer.GetType().GetMethod("Refresh", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(overseer, new object[] { });
            });
        }

        [HarmonyPatch(typeof(WorkforceManager), "GetSectorWorkingBuildings")]
        [HarmonyPrefix]
        private static bool GetSectorWorkingBuildingsPatch(Sector sector, ref IEnumerable<InteractiveBuilding> __result)
        {
            // A building counts for a sector when it has workforce access, matches the sector and
            // was not switched off by the player. The query is lazy and is evaluated each time the
            // caller enumerates it.
            __result = (from b in GlobalAccessor.Level.GetStoredBuildings<InteractiveBuilding>(true)
                     where b.HasWorkforceAccess && b.Category == sector && !b.DesactivationByPlayer
                     select b);

            return false;
        }


        [HarmonyPatch(typeof(WorkforceManager), "GetWorkingBuildings")]
        [HarmonyPrefix]
        private static bool GetWorkingBuildingsPatch(BuildingType type, ref IEnumerable<InteractiveBuilding> __result)
        {
            // Same rule as the sector query, filtered by building type instead.
            __result = (from b in GlobalAccessor.Level.GetStoredBuildings<InteractiveBuilding>(true)
                     where b.HasWorkforceAccess && b.Type == type && !b.DesactivationByPlayer
                     select b);

            return false;
        }

        [HarmonyPatch(typeof(ReligionManager), nameof(ReligionManager.GetMonthSinceLastFestival), new Type[] { })]
        [HarmonyPrefix]
        public static bool GetMonthSinceLastFestivalPatch(
            ReligionManager __instance, 
            Dictionary<DeityName, int> ____deityMonthsSinceLastFestival, 
            ref int __result
            )
        {
            // Negative entries mean that deity has had no festival yet.
            List<int> monthsSinceFestival = ____deityMonthsSinceLastFestival.Values.ToList();
            bool noFestivalYet = monthsSinceFestival.All((int months) => months < 0);
            // With no festival at all, or an empty dictionary, the result is −1; otherwise the
            // smallest non-negative count. Example: {−1, 4, 2} gives 2.
            __result = noFestivalYet ? -1 : monthsSinceFestival.FindAll((int months) => months >= 0).Min();
            return false;
        }

        // Records the last held festival when a festival starts.
        [HarmonyPatch(typeof(ReligionManager), "StartFestival")]
        [HarmonyPostfix]
        public static void StartFestivalPatch(ReligionManager __instance, Festival festival)
        {
            logger.LogInfo("Setting last held festival");
            // Invokes the private LastFestival setter so ReligionManagerDailyUpdatePatch has a
            // festival to track.
            __instance.GetType().GetMethod("set_LastFestival", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, new object[] { festival });
        }

        [HarmonyPatch(typeof(ReligionManager), "DailyUpdate")]
        [HarmonyPostfix]
        public static void ReligionManagerDailyUpdatePatch(ReligionManager __instance)
        {
            // Once the last festival is at least a month old, DaysAgo is incremented on every
            // daily update.
            if(__instance.LastFestival != null && __instance.LastFestival.MonthsAgo >= 1) // We shouldn't update until at least 1 month has passed since.
            {
                logger.LogInfo($"Last festival details. MonthsAgo: {__instance.LastFestival.MonthsAgo}, DaysAgo: {__instance.LastFestival.DaysAgo}");

                // From here on we track day wise.
                __instance.LastFestival.DaysAgo++;
            }

        }

        [HarmonyPatch(typeof(Building), "Initialize")]
        [HarmonyPrefix]
        private static bool BuildingInitializePatch(Building __instance)
        {
            // Plainstone quarries are moved into the Miscellaneous sector before the original
            // Initialize runs, so the sector query in GetSectorWorkingBuildingsPatch groups them
            // there.
            if (__instance.Type == BuildingType.ProductionQuarryPlainstone)
            {
                __instance.Category = Sector.Miscellaneous;
            }
            return true;
        }

        [HarmonyPatch(typeof(PopulationManager), "GetConditions")]
        [HarmonyPostfix]
        private static void GetConditionsPatch(
            PopulationManager __instance, 
            ref List<string> __result, 
            ref LocalizedString ____housingCapacityLocale,
            ref LocalizedString ____chiefFoodStockSupply1,
            ref LocalizedString ____foodNothingInStorageLocale,
            ref LocalizedString ____foodStorageCountLocale,
            ref LocalizedString ____foodStorageDurationLocale,
            ref LocalizedString ____chiefFoodStockSupply2,
            ref LocalizedString ____chiefFoodStockSupply3,
            ref LocalizedString ____chiefFoodStockSupply4,
            LocalizedString ____foodProductionLocale,
            LocalizedString ____commentFoodProductionEX2Shrink,
            LocalizedString ____commentFoodProductionEX2Growth,
            LocalizedString ____commentFoodProductionEX2,
            LocalizedString ____commentFoodProductionEX15Shrink,
            LocalizedString ____commentFoodProductionEX15Growth,
            LocalizedString ____commentFoodProductionEX15,
            LocalizedString ____commentFoodProductionEX1Shrink,
            LocalizedString ____commentFoodProductionEX1Growth,
            LocalizedString ____commentFoodProductionEX1,
            LocalizedString ____commentFoodProductionPX2Shrink,
            LocalizedString ____commentFoodProductionPX2Growth,
            LocalizedString ____commentFoodProductionPX2,
            LocalizedString ____commentFoodProductionPX15Shrink,
            LocalizedString ____commentFoodProductionPX15Growth,
            LocalizedString ____commentFoodProductionPX15,
            LocalizedString ____commentFoodProductionPX1Shrink,
            LocalizedString ____commentFoodProductionPX1Growth,
            LocalizedString ____commentFoodProductionPX1,
            ref List<string> ____lastFoodComments,
            bool refreshComments)
        {
            // Result layout: index 0 production, 1 storage, 2 a production comment, 3 housing.
            // Index 3 is rewritten only when the original returned at least four lines; indices 0
            // to 2 are assigned without a length check, so it must return at least three.
            string message = __result.Count >= 4 ? __result[3] : String.Empty;

            bool spreadingAntennas = false;
            if (message != string.Empty)
            {
                // Free space summed over all houses; spreadingAntennas becomes true when any is
                // free and later adds the growth comment.
                var availableHousingCount = MapGameplay.Instance.Level.GetStoredBuildings<House>(true).Sum((House h) => h.SpaceLeft);
                spreadingAntennas = availableHousingCount > 0;
                string mainMessage = string.Format(____housingCapacityLocale, TextInfosHelper.FormatWhiteNumbers(availableHousingCount));
                if (availableHousingCount == 1)
                {
                    // Singular wording is made by replacing the English word, so it only changes
                    // translations that contain it.
                    mainMessage = mainMessage.Replace("people", "person");
                }
                __result[3] = mainMessage;
            }

            string overseerStorageLocale = "";
            string chiefStorageLocale = "";
            // Granaries count in full; food stockpiles count only the foods in foodTypes.
            IEnumerable<StorageBuilding> granaries = from b in MapGameplay.Instance.Level.GetStoredBuildings<StorageBuilding>(true)
                                                     where b.Type == BuildingType.StorageGranary
                                                     select b;
            IEnumerable<StorageBuilding> foodStockpiles =  from b in MapGameplay.Instance.Level.GetStoredBuildings<StorageBuilding>(true)
                                                           where b.Type == BuildingType.StorageFood
                                                           select b;
            // A quarter of the population is used as one month of food. Example: 2000 people eat
            // 500 a month, so 1800 stored lasts 3 months.
            float supThreshold = PopulationManager.Instance.TotalPopulation * 0.25f;
            int granaryCount = granaries.Count();
            int foodStored = Mathf.FloorToInt(granaries.Sum((StorageBuilding g) => g.CurrentCapacity()));
            int stockpileFood = 0;
            int stockedStockpileCount = 0;
            foreach (StorageBuilding storageBuilding in foodStockpiles)
            {
                int stockpileFoodQuantity = foodTypes.Sum((Good food) => storageBuilding.GetGoodQuantity(food));
                // A stockpile adds to the storage count only when it holds some food.
                if (stockpileFoodQuantity > 0)
                {
                    stockedStockpileCount++;
                }
                stockpileFood += stockpileFoodQuantity;
            }
            foodStored += stockpileFood;
            int foodStorageCount = granaryCount + stockedStockpileCount;
            bool foodOK = foodStored > 0;
            // The private FoodOK setter is invoked by reflection with whether any food is stored.
            __instance.GetType().GetMethod("set_FoodOK", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, new object[] { foodOK });
            if (foodStored <= 0)
            {
                // The nothing-stored text is wrapped in an orange colour tag.
                overseerStorageLocale = string.Format("<color=#e38a29>{0}</color>", ____foodNothingInStorageLocale);
                chiefStorageLocale = ____chiefFoodStockSupply1;
            }
            else
            {
                // With zero population the monthly amount is replaced by 0.25 so the division
                // below is defined; the replaced value also feeds the yearly need further down.
                supThreshold = ((supThreshold != 0f) ? supThreshold : 0.25f);
                int monthsOfFood = Mathf.FloorToInt(foodStored / supThreshold);
                string storageCountText = ____foodStorageCountLocale;
                // The template's number parameter is filled, then that digit string is swapped for
                // the formatted number.
                LocalizationManager.ApplyLocalizationParams(ref storageCountText, new Dictionary<string, object>
                {
                    {
                        "number",
                        foodStorageCount.ToString()
                    }
                }, true);
                storageCountText = storageCountText.Replace(foodStorageCount.ToString(), TextInfosHelper.FormatWhiteNumbers(foodStorageCount));
                string storageDurationText = ____foodStorageDurationLocale;
                LocalizationManager.ApplyLocalizationParams(ref storageDurationText, new Dictionary<string, object>
                {
                    {
                        "number",
                        monthsOfFood.ToString()
                    }
                }, true);
                storageDurationText = storageDurationText.Replace(monthsOfFood.ToString(), TextInfosHelper.FormatWhiteNumbers(monthsOfFood));
                overseerStorageLocale = storageCountText + " " + storageDurationText;
                // Chief message: 0 months, 1 month, or a formatted count for 2 or more.
                switch (monthsOfFood)
                {
                    case 0:
                        chiefStorageLocale = ____chiefFoodStockSupply2;
                        break;
                    case 1:
                        chiefStorageLocale = ____chiefFoodStockSupply3;
                        break;
                    default:
                        chiefStorageLocale = string.Format(____chiefFoodStockSupply4, TextInfosHelper.FormatWhiteNumbers(monthsOfFood));
                        break;
                }
            }
            __result[1] = overseerStorageLocale;
            // The private chief message setter is invoked by reflection with the chosen text.
            __instance.GetType().GetMethod("set_FoodStorageChiefMessage", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, new object[] { chiefStorageLocale });

            string overseerProductionLocale = string.Empty;
            // Yearly supply is the scaled production of every food-producing building plus the
            // importable food from estimateFoodImportQuantity.
            float yearlyFoodSupply = MapGameplay.Instance.Level.GetStoredBuildings<Building>(true).Where((Building b) => b is IProduceFood).Cast<IProduceFood>().Sum((IProduceFood p) => p.FoodProductionPerYear) + estimateFoodImportQuantity();
            bool hasFoodProduction = yearlyFoodSupply > 0;
            // The displayed figure is a third of the yearly supply, floored.
            __result[0] = string.Format(____foodProductionLocale, TextInfosHelper.FormatWhiteNumbers(Mathf.FloorToInt(yearlyFoodSupply / 3f)));
            // Comments are rebuilt only when asked; otherwise the previous list is reused for
            // index 2.
            if (refreshComments)
            {
                // A year's need is twelve months of the monthly threshold.
                float yearlyFoodNeed = supThreshold * 12f;
                ____lastFoodComments.Clear();
                // Example: 500 a month makes 6000 a year; 5000 supply gives 0.83, which lands in
                // the 0.75 to 0.9 band.
                float supplyRatio = yearlyFoodSupply / yearlyFoodNeed;
                // Shortage bands are below 0.75, below 0.9 and below 1; surplus bands are above
                // 1.5, above 1.1 and from 1 up. Each band adds the shrink comment when there is no
                // production, the growth comment when housing is free, and its plain comment when
                // neither applies.
                if (supplyRatio < 0.75f)
                {
                    if (!hasFoodProduction)
                    {
                        ____lastFoodComments.Add(____commentFoodProductionEX2Shrink);
                    }
                    if (spreadingAntennas)
                    {
                        ____lastFoodComments.Add(____commentFoodProductionEX2Growth);
                    }
                    if (____lastFoodComments.Count == 0)
                    {
                        ____lastFoodComments.Add(____commentFoodProductionEX2);
                    }
                    overseerProductionLocale = "Overseers/#Chief_FoodProduction_Eat_time_2";
                }
                else if (supplyRatio < 0.9f)
                {
                    if (!hasFoodProduction)
                    {
                        ____lastFoodComments.Add(____commentFoodProductionEX15Shrink);
                    }
                    if (spreadingAntennas)
                    {
                        ____lastFoodComments.Add(____commentFoodProductionEX15Growth);
                    }
                    if (____lastFoodComments.Count == 0)
                    {
                        ____lastFoodComments.Add(____commentFoodProductionEX15);
                    }
                    overseerProductionLocale = "Overseers/#Chief_FoodProduction_Eat_time_1_5";
                }
                else if (supplyRatio < 1f)
                {
                    if (!hasFoodProduction)
                    {
                        ____lastFoodComments.Add(____commentFoodProductionEX1Shrink);
                    }
                    if (spreadingAntennas)
                    {
                        ____lastFoodComments.Add(____commentFoodProductionEX1Growth);
                    }
                    if (____lastFoodComments.Count == 0)
                    {
                        ____lastFoodComments.Add(____commentFoodProductionEX1);
                    }
                    overseerProductionLocale = "Overseers/#Chief_FoodProduction_Eat_time_1";
                }
                else if (supplyRatio > 1.5f)
                {
                    if (!hasFoodProduction)
                    {
                        ____lastFoodComments.Add(____commentFoodProductionPX2Shrink);
                    }
                    if (spreadingAntennas)
                    {
                        ____lastFoodComments.Add(____commentFoodProductionPX2Growth);
                    }
                    if (____lastFoodComments.Count == 0)
                    {
                        ____lastFoodComments.Add(____commentFoodProductionPX2);
                    }
                    overseerProductionLocale = "Overseers/#Chief_FoodProduction_Production_time_2";
                }
                else if (supplyRatio > 1.1f)
                {
                    if (!hasFoodProduction)
                    {
                        ____lastFoodComments.Add(____commentFoodProductionPX15Shrink);
                    }
                    if (spreadingAntennas)
                    {
                        ____lastFoodComments.Add(____commentFoodProductionPX15Growth);
                    }
                    if (____lastFoodComments.Count == 0)
                    {
                        ____lastFoodComments.Add(____commentFoodProductionPX15);
                    }
                    overseerProductionLocale = "Overseers/#Chief_FoodProduction_Production_time_1_5";
                }
                else if (supplyRatio >= 1f)
                {
                    if (!hasFoodProduction)
                    {
                        ____lastFoodComments.Add(____commentFoodProductionPX1Shrink);
                    }
                    if (spreadingAntennas)
                    {
                        ____lastFoodComments.Add(____commentFoodProductionPX1Growth);
                    }
                    if (____lastFoodComments.Count == 0)
                    {
                        ____lastFoodComments.Add(____commentFoodProductionPX1);
                    }
                    overseerProductionLocale = "Overseers/#Chief_FoodProduction_Production_time_1";
                }
            }

            if (____lastFoodComments.Count > 0)
            {
                // An entry chosen by PickOne replaces index 2.
                __result[2] = ____lastFoodComments.PickOne<string>();
            }
            if (overseerProductionLocale != string.Empty)
            {

                // The chief's production message changes only when comments were rebuilt and a
                // band matched.
                __instance.GetType().GetMethod("set_FoodProductionChiefMessage", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, new object[] { overseerProductionLocale });
            }
        }

        private static float estimateFoodImportQuantity()
        {
            CommerceManager commerceManager = CommerceManager.Instance;

            // Reads the private trade-routes dictionary through its getter; only the cities that
            // are keys in it are considered.
            Dictionary<WorldMapCityState, CommerceManager.CityTradeRoute> cityTradeRoutesDict = (Dictionary<WorldMapCityState, CommerceManager.CityTradeRoute>)commerceManager.GetType().GetMethod("get__cityTradeRoutes", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(commerceManager, new object[] { });
            Dictionary<Good, GoodData> goodData = GlobalAccessor.Level.GoodData;

            // Every food starts at 0 so the additions below never hit a missing key.
            Dictionary<Good, int> citySuppliedImportableFood = new Dictionary<Good, int>();
            foreach (Good availableFood in foodTypes)
            {
                citySuppliedImportableFood.Add(availableFood, 0);
            }


            foreach (WorldMapCityState cityState in cityTradeRoutesDict.Keys)
            {
                // Merchandise counts only when it is a food whose level trade rule is
                // UsePriceGradient or AlwaysSell; the filter indexes goodData directly, so each
                // listed food needs an entry there.
                foreach (TradeMerchandise merchandise in cityState.TradeMerchandises.Where(m => foodTypes.Contains(m.Good) && (goodData[m.Good].AppliedRule == TradeRule.UsePriceGradient || goodData[m.Good].AppliedRule == TradeRule.AlwaysSell)))
                {
                    GoodData existingGood;
                    if (goodData.TryGetValue(merchandise.Good, out existingGood))
                    {
                        // Trade volumes from all cities are summed per food.
                        citySuppliedImportableFood[merchandise.Good] += (int)merchandise.TradeVolume;
                    }
                }
            }

            float supplyImportableFoodCapacity = 0;
            foreach (var cityFoodItem in citySuppliedImportableFood)
            {
                GoodData tradeGoodData;
                if (goodData.TryGetValue(cityFoodItem.Key, out tradeGoodData))
                {
                    // Each food contributes at most its GoodData quantity. Example: routes
                    // offering 800 fish with a quantity of 500 count 500.
                    supplyImportableFoodCapacity += Mathf.Min(tradeGoodData.Quantity, cityFoodItem.Value);
                }

            }

            return supplyImportableFoodCapacity;
        }


        // Needs are updated monthly and per good instead.
        [HarmonyPatch(typeof(CommerceManager), "GlobalUpdateNeeds")]
        [HarmonyPrefix]
        private static bool GlobalUpdateNeedsPatch(CommerceManager __instance)
        {
            // The game's global needs pass is skipped; needs are refreshed per good by the monthly
            // postfix below and by targeted calls elsewhere.
            return false;
        }

        [HarmonyPatch(typeof(CommerceManager), "MonthlyUpdate")]
        [HarmonyPostfix]
        private static void CommerceManagerMonthlyUpdatePatch(CommerceManager __instance)
        {
            // Updates goods needs in accordance with the monthly update.
            foreach (Good good in GlobalAccessor.Level.AvailableGoods)
            {
                // UpdateGoodNeeds is itself replaced by UpdateGoodNeedsPatch, so each available
                // good is re-estimated once a month; a good that method does not handle throws
                // ArgumentOutOfRangeException.
                __instance.UpdateGoodNeeds(good);
            }
        }

        [HarmonyPatch(typeof(Building), "UpdateImportExportNeeds")]
        [HarmonyPostfix]
        private static void UpdateImportExportNeedsPostfix(Building __instance)
        {
            // Papyrus needs change with the number of schools.
            if (__instance.Type == BuildingType.EducationScribalSchool)
            {
                // Papyrus demand depends on the school count, so it is recomputed whenever a
                // school updates its import/export needs.
                CommerceManager.Instance.UpdateGoodNeeds(Good.Papyrus);
            }
        }

        private static int roundToNearestHundred(int value)
        {
            // Rounds to the nearest hundred with decimal Math.Round, which rounds halves to even:
            // 250 gives 200, 350 gives 400, 1234 gives 1200.
            return (int)Math.Round((decimal)value / 100, 0) * 100;
        }

        private static Dictionary<Good, int> GetUnbuiltMonumentNeeds()
        {
            // Counts each required monument type, so a type listed twice needs two.
            Dictionary<BuildingType, int> monumentsCount = new Dictionary<BuildingType, int>();
            foreach (BuildingType necessaryMonuments in GlobalAccessor.Level.WinCondition.RequiredMonuments)
            {
                if (!monumentsCount.ContainsKey(necessaryMonuments)) monumentsCount.Add(necessaryMonuments, 0);
                monumentsCount[necessaryMonuments] += 1;
            }

            // Each placed monument of a required type cancels one requirement, and counts reaching
            // 0 are removed, leaving only monuments not yet placed. Placed types that are not
            // required are ignored.
            foreach(Monument storedMonument in GlobalAccessor.Level.GetStoredBuildings<Monument>(true))
            {
                BuildingType storedMonumentType = storedMonument.Type;
                if(monumentsCount.ContainsKey(storedMonumentType))
                {
                    monumentsCount[storedMonumentType] -= 1;
                    if (monumentsCount[storedMonumentType] == 0)
                    {
                        monumentsCount.Remove(storedMonumentType);
                    }
                }
            }

            Dictionary<Good, int> monumentGoodsNeeded = new Dictionary<Good, int>();

            foreach (var countOfNecessaryMonuments in monumentsCount)
            {
                BuildingType monumentType = countOfNecessaryMonuments.Key;
                // Every remaining type is looked up directly in monumentMaterialRequirements.
                Dictionary<Good, int> monumentGoodsMaterialRequirementForSingleMonument = monumentMaterialRequirements[monumentType];

                int monumentQuantity = countOfNecessaryMonuments.Value;

                logger.LogInfo($"Monument: {countOfNecessaryMonuments.Key}, Count: {monumentQuantity}");

                foreach (var materialRequirement in monumentGoodsMaterialRequirementForSingleMonument)
                {
                    if (!monumentGoodsNeeded.ContainsKey(materialRequirement.Key)) monumentGoodsNeeded.Add(materialRequirement.Key, 0);
                    // Needs scale with the count: two unplaced MonumentSmallMastabaAsh need 2 ×
                    // 11000 = 22000 bricks.
                    monumentGoodsNeeded[materialRequirement.Key] += monumentQuantity * materialRequirement.Value;
                }
            }

            return monumentGoodsNeeded;
        }

        // Burial goods not yet sent to the tomb
        private static Dictionary<Good, int> GetPendingBurialProvisions()
        {
            Dictionary<Good, int> burialNeeds = new Dictionary<Good, int>();
            foreach(BurialGood required in GlobalAccessor.Level.WinCondition.BurialGoods)
            {
                // Only goods not yet sent to the tomb are summed; repeated goods add up.
                if (!required.WasSentToTomb)
                {
                    if (!burialNeeds.ContainsKey(required.Good)) burialNeeds.Add(required.Good, 0);
                    burialNeeds[required.Good] += required.Quantity;
                }
            }

            return burialNeeds;
        }

        // Goods requested by running request events, gold excluded
        private static Dictionary<Good, int> GetPendingCityRequests()
        {
            Dictionary<Good, int> pendingCityRequest = new Dictionary<Good, int>();

            foreach (ScriptedEvent runningEvent in EventManager.Instance.GetRunningEvents().Where(e => e.Type == ScriptedEventType.Request))
            {
                // Gold requests are left out; a good requested by several running events adds up
                // across them.
                if (runningEvent.GoodRequested != Good.Gold)
                {
                    if (!pendingCityRequest.ContainsKey(runningEvent.GoodRequested)) pendingCityRequest.Add(runningEvent.GoodRequested, 0);
                    pendingCityRequest[runningEvent.GoodRequested] += runningEvent.Amount;
                }
            }

            return pendingCityRequest;
        }

        // Yields needed text for the first insufficient coverage.
        private static LocalizedString CompareCascade(
            List<CompareContext> contexts
            )
        {
            // Contexts are checked in list order, so the first one below its expected coverage
            // supplies the text; an empty string means all are met or the list is empty.
            foreach(CompareContext context in contexts)
            {
                if(context.Coverage < context.ExpectedCoverage)
                {
                    return context.NeededText;
                }
            }

            return string.Empty;
        }


        // Houses are classified into 2x2 houses (size >= 2) and 1x1 houses (size == 1).
        private static void GetHousesBySize(IEnumerable<House> storedHouses, out int house2x2Count, out int house1x1Count)
        {
            // Houses with any other size, such as 0, are in neither count.
            house2x2Count = storedHouses.Count((House h) => h.Size >= 2);
            house1x1Count = storedHouses.Count((House h) => h.Size == 1);
        }

        // Barley consumption is based on the brewery count.
        private static void UpdateBarleyNeeds(
            int breweryCount,
            IEnumerable<MeadowFarmBuilding> meadowFarmBuildings,
            IEnumerable<NileFarmBuilding> nileFarmBuildings,
            out int consumption,
            out int production)
        {
            // Example with default values: 2 breweries ask 1200 barley.
            consumption = perBuildingConsumptionNeeds * breweryCount;
            float sowedBarleyOnMeadowFarm = meadowFarmBuildings.Where(b => b.ProducedGood == Good.Barley).Sum(f => f.FoodProductionPerYear);
            float sowedBarleyOnNileFarm = nileFarmBuildings.Where(b => b.ProducedGood == Good.Barley).Sum(f => f.FoodProductionPerYear);

            // Production is the scaled yearly output of the farms sowing barley, rounded up.
            production = Mathf.CeilToInt(sowedBarleyOnMeadowFarm + sowedBarleyOnNileFarm);
        }

        // Beer consumption is based on the house counts and their sizes; a senet house uses 300 units of beer.
        // A brewery produces 600 units.
        private static void UpdateBeerNeeds(
            int house2x2Count,
            int house1x1Count,
            int senetHouseCount,
            int breweryCount,
            out int consumption,
            out int production)
        {
            // Example: 10 large houses, 20 small houses and 1 senet house need 120 + 120 + 300 =
            // 540 beer.
            consumption = 12 * house2x2Count + 6 * house1x1Count + 300 * senetHouseCount;
            production = 600 * breweryCount;
        }

        // Considers construction requirements for monuments.
        private static void UpdateBricksNeeds(
            int requiredForMonument,
            int brickworksCount,
            out int consumption,
            out int production)
        {
            // Consumption comes only from monument requirements; production is 600 per brickworks.
            consumption = requiredForMonument;
            production = 600 * brickworksCount;
        }

        // Chariots needed to fill the chariot forts.
        private static void UpdateChariotsNeeds(int chariotMakerCount, out int consumption, out int production)
        {
            // Each chariot fort asks 100 for every point its company's current capacity is below
            // 16. Example: a fort at 10 adds 600.
            consumption = 100 * LevelManager.Instance.CityForts.
                Where(f => f.FortType == CompanyType.Chariot).
                Sum(f => 16 - f.Company.GetCurrentCapacity());

            production = 600 * chariotMakerCount;
        }

        // Food consumption is applied to the total population size.
        // Chickpeas production is computed based on meadow and nile farm production.
        private static void UpdateChickpeasNeeds(
            int totalPopulation,
            IEnumerable<MeadowFarmBuilding> meadowFarms,
            IEnumerable<NileFarmBuilding> nileFarms,
            out int consumption,
            out int production)
        {
            // Example with default values: 1500 people ask 4500 chickpeas, and the same amount is
            // asked separately for every other food.
            consumption = foodConsumptionMultiplier * totalPopulation;

            float produceChickpeasOnMeadowFarm = meadowFarms.Where(b => b.ProducedGood == Good.Chickpeas).Sum(f => f.FoodProductionPerYear);
            float produceChickpeasOnNileFarm = nileFarms.Where(b => b.ProducedGood == Good.Chickpeas).Sum(f => f.FoodProductionPerYear);

            production = Mathf.CeilToInt(produceChickpeasOnMeadowFarm + produceChickpeasOnNileFarm);
        }

        // Clay is consumed by potters and brickworks.
        private static void UpdateClayNeeds(
            int potterCount,
            int brickWorksCount,
            int clayPitCount,
            out int consumption,
            out int production)
        {
            // Example with default values: 2 potters and 1 brickworks ask 1800 clay; each clay pit
            // counts as 800 produced.
            consumption = perBuildingConsumptionNeeds * (potterCount + brickWorksCount);
            
            production = 800 * clayPitCount;
        }

        // Copper is consumed by weaponsmiths and chariot makers.
        private static void UpdateCopperNeeds(
            int weaponSmithCount,
            int chariotMakerCount,
            int mineCopperCount,
            out int consumption,
            out int production)
        {
            // Copper for monuments is added afterward by UpdateGoodNeedsPatch.
            consumption = perBuildingConsumptionNeeds * (weaponSmithCount + chariotMakerCount);
            production = 1000 * mineCopperCount;
        }

        // Food consumption is applied to the total population size.
        // Figs production is computed based on meadow and nile farm production.
        private static void UpdateFigsNeeds(
            int totalPopulation,
            IEnumerable<MeadowFarmBuilding> meadowFarms,
            IEnumerable<NileFarmBuilding> nileFarms,
            out int consumption,
            out int production)
        {
            // Same formula as the other farm foods, filtered to figs.
            consumption = foodConsumptionMultiplier * totalPopulation;

            float produceFigsOnMeadowFarm = meadowFarms.Where(b => b.ProducedGood == Good.Figs).Sum(f => f.FoodProductionPerYear);
            float produceFigsOnNileFarm = nileFarms.Where(b => b.ProducedGood == Good.Figs).Sum(f => f.FoodProductionPerYear);

            production = Mathf.CeilToInt(produceFigsOnMeadowFarm + produceFigsOnNileFarm);
        }

        // Food consumption is applied to the total population size.
        // Fish production is based on the fishing wharves.
        private static void UpdateFishNeeds(
            int totalPopulation,
            IEnumerable<Building> storedBuildings,
            out int consumption,
            out int production)
        {
            consumption = foodConsumptionMultiplier * totalPopulation;

            // Jetties are read through WharfBuilding's FoodProductionPerYear, rounded up.
            production = Mathf.CeilToInt(storedBuildings.Where(b => b.Type == BuildingType.ProductionJetty).Sum(b => (b as WharfBuilding).FoodProductionPerYear));
        }

        // Flax is consumed by weavers.
        private static void UpdateFlaxNeeds(
            int weaverCount,
            IEnumerable<MeadowFarmBuilding> meadowFarms,
            IEnumerable<NileFarmBuilding> nileFarms,
            out int consumption,
            out int production)
        {
            // Example with default values: 2 weavers ask 1200 flax.
            consumption = perBuildingConsumptionNeeds * weaverCount;

            float producedFlaxOnMeadowFarm = meadowFarms.Where(b => b.ProducedGood == Good.Flax).Sum(f => f.FoodProductionPerYear);
            float producedFlaxOnNileFarm = nileFarms.Where(b => b.ProducedGood == Good.Flax).Sum(f => f.FoodProductionPerYear);

            production = Mathf.CeilToInt(producedFlaxOnMeadowFarm + producedFlaxOnNileFarm);
        }

        // Food consumption is applied to the total population size.
        // Game meat production is based on the hunting lodges.
        private static void UpdateGameMeatNeeds(
            int totalPopulation,
            IEnumerable<Building> storedBuildings,
            out int consumption,
            out int production)
        {
            consumption = foodConsumptionMultiplier * totalPopulation;

            // Hunting lodges are read through GathererBuilding's FoodProductionPerYear, rounded
            // up.
            production = Mathf.CeilToInt(storedBuildings.Where(b => b.Type == BuildingType.ProductionHuntingLodge).Sum(b => (b as GathererBuilding).FoodProductionPerYear));
        }

        // Gems are consumed by jewelers.
        private static void UpdateGemsNeeds(int jewelerCount, int mineGemCount, out int consumption, out int production)
        {
            // Example: 1 jeweler and 1 gem mine give 600 asked against 800 produced with default
            // values.
            consumption = perBuildingConsumptionNeeds * jewelerCount;
            production = 800 * mineGemCount;
        }

        // Food consumption is applied to the total population size.
        // Grain production is computed based on meadow and nile farm production.
        private static void UpdateGrainNeeds(
            int totalPopulation,
            IEnumerable<MeadowFarmBuilding> meadowFarms,
            IEnumerable<NileFarmBuilding> nileFarms,
            out int consumption,
            out int production)
        {
            // Same formula as the other farm foods, filtered to grain.
            consumption = foodConsumptionMultiplier * totalPopulation;

            float produceGrainOnMeadowFarm = meadowFarms.Where(b => b.ProducedGood == Good.Grain).Sum(f => f.FoodProductionPerYear);
            float produceGrainOnNileFarm = nileFarms.Where(b => b.ProducedGood == Good.Grain).Sum(f => f.FoodProductionPerYear);

            production = Mathf.CeilToInt(produceGrainOnMeadowFarm + produceGrainOnNileFarm);
        }

        // Consider construction requirements and quarries at the same time.
        private static void UpdateGraniteNeeds
            (
            int requiredForMonuments,
            int quarryGraniteCount,
            out int consumption,
            out int production
            )
        {
            // Consumption comes only from monument requirements; each granite quarry counts as
            // 1100.
            consumption = requiredForMonuments;
            production = 1100 * quarryGraniteCount;
        }

        // Henna is consumed by paint makers.
        private static void UpdateHennaNeeds(
            int paintMakerCount,
            IEnumerable<MeadowFarmBuilding> meadowFarms,
            IEnumerable<NileFarmBuilding> nileFarms,
            out int consumption,
            out int production)
        {
            // Example with default values: 1 paint maker asks 600 henna.
            consumption = perBuildingConsumptionNeeds * paintMakerCount;

            float producedHennaOnMeadowFarm = meadowFarms.Where(b => b.ProducedGood == Good.Henna).Sum(f => f.FoodProductionPerYear);
            float producedHennaOnNileFarm = nileFarms.Where(b => b.ProducedGood == Good.Henna).Sum(f => f.FoodProductionPerYear);

            production = Mathf.CeilToInt(producedHennaOnMeadowFarm + producedHennaOnNileFarm);
        }

        // Lamps are required for monuments.
        private static void UpdateLampNeeds(int requirementsForMonuments, int lampMakerCount, out int consumption, out int production)
        {
            // Consumption comes only from the lamp amounts GetMonumentsRequirements adds for
            // certain monuments.
            consumption = requirementsForMonuments;

            production = 600 * lampMakerCount;
        }

        // Food consumption is applied to the total population size.
        // Lettuce production is computed based on meadow and nile farm production.
        private static void UpdateLettuceNeeds(
            int totalPopulation,
            IEnumerable<MeadowFarmBuilding> meadowFarms,
            IEnumerable<NileFarmBuilding> nileFarms,
            out int consumption,
            out int production)
        {
            // Same formula as the other farm foods, filtered to lettuce.
            consumption = foodConsumptionMultiplier * totalPopulation;

            float produceLettuceOnMeadowFarm = meadowFarms.Where(b => b.ProducedGood == Good.Lettuce).Sum(f => f.FoodProductionPerYear);
            float produceLettuceOnNileFarm = nileFarms.Where(b => b.ProducedGood == Good.Lettuce).Sum(f => f.FoodProductionPerYear);

            production = Mathf.CeilToInt(produceLettuceOnMeadowFarm + produceLettuceOnNileFarm);
        }

        // Consider construction requirements and quarries at the same time.
        private static void UpdateLimestoneNeeds(
            int requiredForMonuments,
            int quarryLimestoneCount,
            out int consumption,
            out int production)
        {
            // Consumption comes only from monument requirements; each limestone quarry counts as
            // 1100.
            consumption = requiredForMonuments;
            production = 1100 * quarryLimestoneCount;
        }

        // 2x2 houses consume 12 units of linen; mortuaries consume 300 units.
        private static void UpdateLinenNeeds(
            int house2x2Count,
            int mortuaryCount,
            int weaverCount,
            out int consumption,
            out int production)
        {
            // Small houses add no linen demand. Example: 10 large houses and 1 mortuary need 120 +
            // 300 = 420.
            consumption = 12 * house2x2Count + 300 * mortuaryCount;
            production = 600 * weaverCount;
        }

        // Food consumption is applied to the total population size.
        // Meat production is based on the cattle ranches.
        private static void UpdateMeatNeeds(
            int totalPopulation,
            IEnumerable<Building> storedBuildings,
            out int consumption,
            out int production)
        {
            consumption = foodConsumptionMultiplier * totalPopulation;

            // Cattle ranches are read through ProductionBuilding's FoodProductionPerYear, the
            // getter that FoodProductionPerYearPatch scales.
            production = Mathf.CeilToInt(storedBuildings.Where(b => b.Type == BuildingType.ProductionCattleRanch).Sum(b => (b as ProductionBuilding).FoodProductionPerYear));
        }

        // Oil is consumed by lamp makers.
        private static void UpdateOilNeeds(int lampMakerCount, out int consumption)
        {
            // No production is reported; the caller leaves production at 0.
            consumption = perBuildingConsumptionNeeds * lampMakerCount;
        }

        // Paint production of the paint makers.
        private static void UpdatePaintNeeds(int paintMakerCount, out int production)
        {
            // Only production is set and consumption stays 0, so stock beyond the buffer is
            // counted as exportable.
            production = perBuildingConsumptionNeeds * paintMakerCount;
        }

        // Papyrus is consumed by libraries and schools.
        private static void UpdatePapyrusNeeds(
            int libraryCount,
            int schoolCount,
            int papyrusMakerCount,
            out int consumption,
            out int production)
        {
            // Example: 1 library and 2 schools need 300 + 400 = 700 papyrus.
            consumption = 300 * libraryCount + 200 * schoolCount;

            production = 600 * papyrusMakerCount;
        }

        // Consider construction requirements and quarries at the same time.
        private static void UpdatePlainstoneNeeds(
            int requirementForMonuments,
            int quarryPlainstoneCount,
            out int consumption,
            out int production)
        {
            // Consumption comes only from monument requirements; each plainstone quarry counts as
            // 1100.
            consumption = requirementForMonuments;
            production = 1100 * quarryPlainstoneCount;
        }

        // Food consumption is applied to the total population size.
        // Pomegranate production is computed based on meadow and nile farm production.
        private static void UpdatePomegranateNeeds(
            int totalPopulation,
            IEnumerable<MeadowFarmBuilding> meadowFarms,
            IEnumerable<NileFarmBuilding> nileFarms,
            out int consumption,
            out int production)
        {
            // Same formula as the other farm foods, filtered to pomegranates.
            consumption = foodConsumptionMultiplier * totalPopulation;

            float producePomegranateOnMeadowFarm = meadowFarms.Where(b => b.ProducedGood == Good.Pomegranates).Sum(f => f.FoodProductionPerYear);
            float producePomegranateOnNileFarm = nileFarms.Where(b => b.ProducedGood == Good.Pomegranates).Sum(f => f.FoodProductionPerYear);

            production = Mathf.CeilToInt(producePomegranateOnMeadowFarm + producePomegranateOnNileFarm);
        }

        // 2x2 houses consume 12 units of pottery and 1x1 houses 6 units; lamp makers consume 600 units.
        private static void UpdatePotteryNeeds(
            int house2x2Count,
            int house1x1Count,
            int lampMakerCount,
            int potterCount,
            out int consumption,
            out int production)
        {
            // Example: 10 large houses, 20 small houses and 1 lamp maker need 120 + 120 + 600 =
            // 840 pottery.
            consumption = 12 * house2x2Count + 6 * house1x1Count + 600 * lampMakerCount;
            production = 600 * potterCount;
        }

        // Reeds are consumed by papyrus makers.
        private static void UpdateReedsNeeds(int papyrusMaker, out int consumption)
        {
            // Example with default values: 2 papyrus makers ask 1200 reeds.
            consumption = perBuildingConsumptionNeeds * papyrusMaker;
        }

        // Consider construction requirements and quarries at the same time.
        private static void UpdateSandstoneNeeds(
            int requiredForMonuments,
            int quarrySandstoneCount,
            out int consumption,
            out int production)
        {
            // Consumption comes only from monument requirements; each sandstone quarry counts as
            // 1100.
            consumption = requiredForMonuments;
            production = 1100 * quarrySandstoneCount;
        }

        // Straw is consumed by cattle ranches and brickworks.
        private static void UpdateStrawNeeds(
            int cattleRanchCount,
            int brickworksCount,
            IEnumerable<MeadowFarmBuilding> meadowFarms,
            IEnumerable<NileFarmBuilding> nileFarms,
            out int consumption,
            out int production)
        {
            // Example with default values: 1 cattle ranch and 1 brickworks ask 1200 straw.
            consumption = perBuildingConsumptionNeeds * (cattleRanchCount + brickworksCount);

            float producedStrawOnMeadowFarm = meadowFarms.Where(b => b.ProducedGood == Good.Straw).Sum(f => f.FoodProductionPerYear);
            float producedStrawOnNileFarm = nileFarms.Where(b => b.ProducedGood == Good.Straw).Sum(f => f.FoodProductionPerYear);

            production = Mathf.CeilToInt(producedStrawOnMeadowFarm + producedStrawOnNileFarm);
        }

        // Weapons needed to fill the infantry forts.
        private static void UpdateWeaponsNeeds(int weaponsmithCount, out int consumption, out int production)
        {
            // Same rule as chariots, applied to infantry forts and their current capacity.
            consumption = 100 * LevelManager.Instance.CityForts.
                Where(f => f.FortType == CompanyType.Infantry).
                Sum(f => 16 - f.Company.GetCurrentCapacity());

            production = 600 * weaponsmithCount;
        }

        // Consider construction requirements for monuments.
        private static void UpdateMarbleNeeds(int requirementsForMonuments, out int consumption)
        {
            // Consumption comes only from monument requirements; no marble production is counted.
            consumption = requirementsForMonuments;
        }

        // Reserve luxury goods for all patrician manors and above.
        private static void UpdateLuxuryNeeds(out int consumption)
        {
            // Each house at PatricianManor level or above asks 12; the same figure is used for
            // every luxury good.
            int patricianHouseCount = GlobalAccessor.Level.GetStoredBuildings<House>(true).Count((House h) => h.CurrentHouseLevel >= HouseLevel.PatricianManor);
            consumption = patricianHouseCount * 12;
        }

        // apply same logic as for chariot and weapon factories
        private static void UpdateCompositeBowsNeeds(int bowMakerCount, out int consumption, out int production)
        {
            // Archer forts are measured by GetUpgradedSoldierCount rather than current capacity.
            consumption = 100 * LevelManager.Instance.CityForts.
                Where(f => f.FortType == CompanyType.Archer).
                Sum(f => 16 - f.GetUpgradedSoldierCount());

            production = 600 * bowMakerCount;
        }

        // apply same logic as for chariot and weapon factories
        private static void UpdateShieldNeeds(int shieldMakerCount, out int consumption, out int production)
        {
            // Infantry forts again, but measured by upgraded soldiers, while weapons for the same
            // forts use current capacity.
            consumption = 100 * LevelManager.Instance.CityForts.
                Where(f => f.FortType == CompanyType.Infantry).
                Sum(f => 16 - f.GetUpgradedSoldierCount());

            production = 600 * shieldMakerCount;
        }

        // Hides are consumed by shield makers.
        // Herds are factored into the production when the map prey is herds.
        private static void UpdateHidesNeeds(
            int shieldMakerCount,
            IEnumerable<Building> storedBuildings,
            out int consumption,
            out int production)
        {
            // Example with default values: 1 shield maker asks 600 hides.
            consumption = perBuildingConsumptionNeeds * shieldMakerCount;

            production = 0;
            
            // Cattle ranches yield hides only on herd maps, a quarter of their scaled output
            // rounded up. Example: ranches totalling 10 give 3.
            if(GlobalAccessor.Level.PreyType == MapPrey.Herds)
                production = Mathf.CeilToInt(storedBuildings.Where(b => b.Type == BuildingType.ProductionCattleRanch).Sum(b => (b as ProductionBuilding).FoodProductionPerYear) / 4);
        }

        private static Dictionary<Good, int> GetMonumentsRequirements()
        {
            Dictionary<Good, int> monumentsRequirements = new Dictionary<Good, int>();
            // Lamp is seeded at 0 so the lamp additions below can index it.
            monumentsRequirements.Add(Good.Lamp, 0);
            // Sums what each placed monument still needs through GetGoodsRemainingForFullMonument,
            // which GetGoodsRemainingForFullMonumentPatch computes over the current and later
            // steps.
            foreach (Monument monument in LevelManager.Instance.Monuments)
            {
                foreach(KeyValuePair<Good, int> goodRequirement in monument.GetGoodsRemainingForFullMonument())
                {
                    if (monumentsRequirements.ContainsKey(goodRequirement.Key))
                    {
                        Good key = goodRequirement.Key;
                        monumentsRequirements[key] += goodRequirement.Value;
                    }
                    else
                    {
                        monumentsRequirements.Add(goodRequirement.Key, goodRequirement.Value);
                    }
                }

                // Monuments that need lamps.
                if (monument.Type == BuildingType.MonumentLargePyramidNyuserre)
                {
                    // These four monument types add their full lamp amount whatever their
                    // progress, with the same figures as monumentMaterialRequirements.
                    monumentsRequirements[Good.Lamp] = monumentsRequirements[Good.Lamp] + 1600;
                }
                else if (monument.Type == BuildingType.MonumentLargePyramidMenkhaure)
                {
                    monumentsRequirements[Good.Lamp] = monumentsRequirements[Good.Lamp] + 1800;
                }
                else if (monument.Type == BuildingType.MonumentLargePyramidHatchepsaout)
                {
                    monumentsRequirements[Good.Lamp] = monumentsRequirements[Good.Lamp] + 4200;
                }
                else if (monument.Type == BuildingType.MonumentLargePyramidAkhenaten)
                {
                    monumentsRequirements[Good.Lamp] = monumentsRequirements[Good.Lamp] + 6400;
                }
            }
         
            return monumentsRequirements;
        }

        private static IEnumerable<NileFarmBuilding> GetNileFarms(IEnumerable<Building> storedBuildings)
        {
            // Filters by runtime type and casts, so any building sequence can be passed.
            return storedBuildings.Where(b => b is NileFarmBuilding).Cast<NileFarmBuilding>();
        }

        private static IEnumerable<MeadowFarmBuilding> GetMeadowFarms(IEnumerable<Building> storedBuildings)
        {
            return storedBuildings.Where(b => b is MeadowFarmBuilding).Cast<MeadowFarmBuilding>();
        }

        [HarmonyPatch(typeof(CommerceManager), "UpdateHouseNeeds")]
        [HarmonyPrefix]
        private static bool UpdateHouseNeedsPatch(
            CommerceManager __instance,
            Dictionary<Good, int> ____overseerImportQuantity,
            Dictionary<Good, int> ____overseerExportQuantity
            )
        {
            // Replaces the house-driven needs update for beer, linen, pottery and luxury goods
            // using the same helpers as UpdateGoodNeedsPatch. Unlike that method, these values are
            // not rounded to the nearest hundred before UpdateOverseerQuantities.
            int consumption = 0;
            int production = 0;

            LevelMap level = GlobalAccessor.Level;
            IEnumerable<InteractiveBuilding> storedBuildings = level.GetStoredBuildings<InteractiveBuilding>(true);
           
            GetHousesBySize(level.GetStoredBuildings<House>(false), out int house2x2Count, out int house1x1Count);

            // Beer
            UpdateBeerNeeds(
                house2x2Count,
                house1x1Count,
                GetBuildingCount(storedBuildings, BuildingType.EntertainmentRaSennet),
                GetBuildingCount(storedBuildings, BuildingType.ProductionBrewery),
                out consumption,
                out production);
            UpdateOverseerQuantities(__instance, Good.Beer, consumption, production, ____overseerImportQuantity, ____overseerExportQuantity, false);

            // Linen
            UpdateLinenNeeds(
                house2x2Count,
                GetBuildingCount(storedBuildings, BuildingType.HealthEmbalmer),
                GetBuildingCount(storedBuildings, BuildingType.ProductionWeavery),
                out consumption,
                out production);
            UpdateOverseerQuantities(__instance, Good.Linen, consumption, production, ____overseerImportQuantity, ____overseerExportQuantity, false);

            // Pottery
            UpdatePotteryNeeds(
                house2x2Count,
                house1x1Count,
                GetBuildingCount(storedBuildings, BuildingType.ProductionLampMaker),
                GetBuildingCount(storedBuildings, BuildingType.ProductionPotterWorkshop),
                out consumption,
                out production);
            UpdateOverseerQuantities(__instance, Good.Pottery, consumption, production, ____overseerImportQuantity, ____overseerExportQuantity, false);

            // Luxury goods are the level's available goods that Merchandise.IsLuxuryGood accepts;
            // each gets the same 12-per-manor demand and no production.
            IEnumerable<Good> availableLuxuryGoods = level.AvailableGoods.Where(g => Merchandise.IsLuxuryGood(g));
            foreach (Good good in availableLuxuryGoods)
            {
                UpdateLuxuryNeeds(out consumption);
                UpdateOverseerQuantities(__instance, good, consumption, 0, ____overseerImportQuantity, ____overseerExportQuantity, false);
            }

            return false;
        }

        // Estimates the import/ export needs of a single good.
        [HarmonyPatch(typeof(CommerceManager), "UpdateGoodNeeds")]
        [HarmonyPrefix]
        private static bool UpdateGoodNeedsPatch(
            CommerceManager __instance,
            Good good,
            Dictionary<Good, int> ____overseerImportQuantity,
            Dictionary<Good, int> ____overseerExportQuantity
            )
        {
            // Each case fills consumption and production for one good; goods with no producer in
            // the estimate leave production at 0.
            int consumption = 0;
            int production = 0;
            // Set for goods whose demand here comes from monuments, so UpdateOverseerQuantities
            // applies the monument cap.
            bool hasMonumentRequirement = false;

            // storedBuildings holds InteractiveBuilding, so farms and wharves are found by type
            // tests inside the helpers.
            IEnumerable <InteractiveBuilding> storedBuildings = GlobalAccessor.Level.GetStoredBuildings<InteractiveBuilding>(true);
            LevelMap level = GlobalAccessor.Level;

            switch (good)
            {
                case Good.Barley:
                    UpdateBarleyNeeds(
                        GetBuildingCount(storedBuildings, BuildingType.ProductionBrewery),
                        storedBuildings.Where(b => b is MeadowFarmBuilding).Cast<MeadowFarmBuilding>(),
                        storedBuildings.Where(b => b is NileFarmBuilding).Cast<NileFarmBuilding>(),
                        out consumption,
                        out production);
                    break;

                case Good.Beer:
                    // 2x2 houses consume 12, 1x1 houses consume 6.
                    GetHousesBySize(level.GetStoredBuildings<House>(false), out int house2x2Count, out int house1x1Count);
                    UpdateBeerNeeds(
                        house2x2Count, 
                        house1x1Count,
                        GetBuildingCount(storedBuildings, BuildingType.EntertainmentRaSennet),
                        GetBuildingCount(storedBuildings, BuildingType.ProductionBrewery), 
                        out consumption,
                        out production);
                    break;

                case Good.Bricks:
                    UpdateBricksNeeds(
                        GetMonumentsRequirements().TryGetValue(Good.Bricks, out int requiredForMonument) ? requiredForMonument : 0,
                        GetBuildingCount(storedBuildings, BuildingType.ProductionBrickworks),
                        out consumption,
                        out production);
                    // Brick demand counts as monument demand only when monuments ask for any.
                    hasMonumentRequirement = consumption > 0;
                    break;

                case Good.Chariots:
                    UpdateChariotsNeeds(
                        GetBuildingCount(storedBuildings, BuildingType.ProductionChariotWorkshop),
                        out consumption,
                        out production);
                    break;

                case Good.Chickpeas:
                    UpdateChickpeasNeeds(
                        PopulationManager.Instance.TotalPopulation,
                        GetMeadowFarms(storedBuildings),
                        GetNileFarms(storedBuildings),
                        out consumption,
                        out production);
                    break;

                case Good.Clay:
                    UpdateClayNeeds(
                        GetBuildingCount(storedBuildings, BuildingType.ProductionPotterWorkshop), 
                        GetBuildingCount(storedBuildings, BuildingType.ProductionBrickworks),
                        GetBuildingCount(storedBuildings, BuildingType.ProductionClayPit),
                        out consumption,
                        out production);
                    break;

                case Good.Copper:
                    UpdateCopperNeeds(
                        GetBuildingCount(storedBuildings, BuildingType.ProductionWeaponsmith),
                        GetBuildingCount(storedBuildings, BuildingType.ProductionChariotWorkshop),                       
                        GetBuildingCount(storedBuildings, BuildingType.ProductionMineCopper),
                        out consumption,
                        out production);
                    // Copper still needed by monuments is added on top of workshop demand and
                    // marks copper as a monument good.
                    Dictionary<Good, int> unbuiltMonumentGoods = GetMonumentsRequirements();

                    if (unbuiltMonumentGoods.ContainsKey(Good.Copper))
                    {
                        consumption += unbuiltMonumentGoods[Good.Copper];
                        hasMonumentRequirement = true;
                    }
                    break;

                case Good.Figs:
                    UpdateFigsNeeds(
                        PopulationManager.Instance.TotalPopulation,
                        GetMeadowFarms(storedBuildings),
                        GetNileFarms(storedBuildings),
                        out consumption,
                        out production);
                    break;

                case Good.Fish:
                    UpdateFishNeeds(
                        PopulationManager.Instance.TotalPopulation,
                        storedBuildings,
                        out consumption,
                        out production);
                    break;

                case Good.Flax:
                    UpdateFlaxNeeds(
                        GetBuildingCount(storedBuildings, BuildingType.ProductionWeavery),
                        GetMeadowFarms(storedBuildings),
                        GetNileFarms(storedBuildings),
                        out consumption,
                        out production);
                    break;

                case Good.GameMeat:
                    UpdateGameMeatNeeds(
                        PopulationManager.Instance.TotalPopulation,
                        storedBuildings,
                        out consumption,
                        out production);
                    break;

                case Good.Gems:
                    UpdateGemsNeeds(
                        GetBuildingCount(storedBuildings, BuildingType.ProductionGemcutter),
                        GetBuildingCount(storedBuildings, BuildingType.ProductionMineGems),
                        out consumption,
                        out production);
                    break;

                case Good.Grain:
                    UpdateGrainNeeds(
                        PopulationManager.Instance.TotalPopulation,
                        GetMeadowFarms(storedBuildings),
                        GetNileFarms(storedBuildings),
                        out consumption,
                        out production);
                    break;

                case Good.Granite:
                    UpdateGraniteNeeds(
                        GetMonumentsRequirements().TryGetValue(Good.Granite, out int requiredGranite) ? requiredGranite : 0,
                        GetBuildingCount(storedBuildings, BuildingType.ProductionQuarryGranite),
                        out consumption,
                        out production);
                    hasMonumentRequirement = consumption > 0;
                    break;
     
                case Good.Henna:
                    UpdateHennaNeeds(
                        GetBuildingCount(storedBuildings, BuildingType.ProductionPaintMaker),
                        GetMeadowFarms(storedBuildings),
                        GetNileFarms(storedBuildings),
                        out consumption,
                        out production);
                    break;

                case Good.Lamp:
                    UpdateLampNeeds(
                        GetMonumentsRequirements().TryGetValue(Good.Lamp, out int requiredLamp) ? requiredLamp : 0,
                        GetBuildingCount(storedBuildings, BuildingType.ProductionLampMaker),
                        out consumption,
                        out production);
                    hasMonumentRequirement = consumption > 0;
                    break;

                case Good.Lettuce:
                    UpdateLettuceNeeds(
                        PopulationManager.Instance.TotalPopulation,
                        GetMeadowFarms(storedBuildings),
                        GetNileFarms(storedBuildings),
                        out consumption,
                        out production);
                    break;

                case Good.Limestone:
                    UpdateLimestoneNeeds(
                        GetMonumentsRequirements().TryGetValue(Good.Limestone, out int requiredLimestone) ? requiredLimestone : 0,
                        GetBuildingCount(storedBuildings, BuildingType.ProductionQuarryLimestone),
                        out consumption,
                        out production);
                    hasMonumentRequirement = consumption > 0;
                    break;

                case Good.Linen:
                    GetHousesBySize(level.GetStoredBuildings<House>(false), out int linenHouse2x2Count, out int linenHouse1x1Count);
                    UpdateLinenNeeds(
                        linenHouse2x2Count, 
                        GetBuildingCount(storedBuildings, BuildingType.HealthEmbalmer),
                        GetBuildingCount(storedBuildings, BuildingType.ProductionWeavery),
                        out consumption,
                        out production);
                    break;

                case Good.Meat:
                    UpdateMeatNeeds(
                        PopulationManager.Instance.TotalPopulation,
                        storedBuildings,
                        out consumption,
                        out production);
                    break;

                case Good.Oil:
                    UpdateOilNeeds(
                        GetBuildingCount(storedBuildings, BuildingType.ProductionLampMaker),
                        out consumption);
                    break;

                case Good.Paint:
                    // Only for production since its optimized for producing trade goods.
                    UpdatePaintNeeds(GetBuildingCount(storedBuildings, BuildingType.ProductionPaintMaker), out production);
                    break;

                case Good.Papyrus:
                    UpdatePapyrusNeeds(
                        GetBuildingCount(storedBuildings, BuildingType.EducationLibrary),
                        GetBuildingCount(storedBuildings, BuildingType.EducationScribalSchool),
                        GetBuildingCount(storedBuildings, BuildingType.ProductionPapyrusMakerWorkshop),
                        out consumption,
                        out production);
                    break;

                case Good.Plainstone:
                    UpdatePlainstoneNeeds(
                        GetMonumentsRequirements().TryGetValue(Good.Plainstone, out int requiredPlainstone) ? requiredPlainstone : 0,
                        GetBuildingCount(storedBuildings, BuildingType.ProductionQuarryPlainstone),
                        out consumption,
                        out production);
                    hasMonumentRequirement = consumption > 0;
                    break;

                case Good.Pomegranates:
                    UpdatePomegranateNeeds(
                        PopulationManager.Instance.TotalPopulation,
                        GetMeadowFarms(storedBuildings),
                        GetNileFarms(storedBuildings),
                        out consumption,
                        out production);
                    break;

                case Good.Pottery:
                    GetHousesBySize(level.GetStoredBuildings<House>(false), out int house2x2Count2, out int house1x1Count2);
                    UpdatePotteryNeeds(
                        house2x2Count2,
                        house1x1Count2,
                        GetBuildingCount(storedBuildings, BuildingType.ProductionLampMaker), 
                        GetBuildingCount(storedBuildings, BuildingType.ProductionPotterWorkshop),
                        out consumption,
                        out production);
                    break;

                case Good.Reeds:
                    UpdateReedsNeeds(
                        GetBuildingCount(storedBuildings, BuildingType.ProductionPapyrusMakerWorkshop),
                        out consumption);
                    break;

                case Good.Sandstone:
                    UpdateSandstoneNeeds(
                        GetMonumentsRequirements().TryGetValue(Good.Sandstone, out int requiredSandstone) ? requiredSandstone : 0,
                        GetBuildingCount(storedBuildings, BuildingType.ProductionQuarrySandstone),
                        out consumption,
                        out production);
                    hasMonumentRequirement = consumption > 0;
                    break;

                case Good.Straw:
                    UpdateStrawNeeds(
                        GetBuildingCount(storedBuildings, BuildingType.ProductionCattleRanch),
                        GetBuildingCount(storedBuildings, BuildingType.ProductionBrickworks),
                        GetMeadowFarms(storedBuildings),
                        GetNileFarms(storedBuildings),
                        out consumption,
                        out production);
                    break;

                case Good.Weapons:
                    UpdateWeaponsNeeds(GetBuildingCount(storedBuildings, BuildingType.ProductionWeaponsmith), out consumption, out production);
                    break;

                case Good.Marble:
                    UpdateMarbleNeeds(
                        GetMonumentsRequirements().TryGetValue(Good.Marble, out int requiredMarble) ? requiredMarble : 0,
                        out consumption);
                    hasMonumentRequirement = consumption > 0;
                    break;

                case Good.Wood:
                    UpdateWoodNeeds(
                        GetBuildingCount(storedBuildings, BuildingType.ProductionChariotWorkshop),
                        GetBuildingCount(storedBuildings, BuildingType.ProductionBowmaker),
                        GetBuildingCount(storedBuildings, BuildingType.ProductionCarpentersGuild),
                        out consumption);
                    break;

                // Luxury goods
                case Good.SyringeSalve:
                // All eight luxury goods share the patrician-manor demand from UpdateLuxuryNeeds.
                case Good.Sandals:
                case Good.FaceMask:
                case Good.Mummification:
                case Good.Honey:
                case Good.Bronze:
                case Good.Incense:
                case Good.RoundMirror:
                    UpdateLuxuryNeeds(out consumption);
                    break;

                case Good.CompositeBow:
                    UpdateCompositeBowsNeeds(
                        GetBuildingCount(storedBuildings, BuildingType.ProductionBowmaker),
                        out consumption,
                        out production);
                    break;

                case Good.Shields:
                    UpdateShieldNeeds(
                        GetBuildingCount(storedBuildings, BuildingType.ProductionShieldmaker),
                        out consumption,
                        out production);
                    break;

                case Good.Hides:
                    UpdateHidesNeeds(
                        GetBuildingCount(storedBuildings, BuildingType.ProductionShieldmaker),
                        storedBuildings,
                        out consumption,
                        out production);
                    break;

                // Gold falls through with zeros; pending requests exclude gold, so only monument
                // needs, burial goods and the buffer can raise its target.
                case Good.Gold:
                    break;

                default:
                    // Goods not listed throw ArgumentOutOfRangeException to the caller.
                    throw new ArgumentOutOfRangeException();
            }

            // Rounded to the nearest hundred before UpdateOverseerQuantities adds the other needs
            // and buffers.
            consumption = roundToNearestHundred(consumption);
            UpdateOverseerQuantities(__instance, good, consumption, production, ____overseerImportQuantity, ____overseerExportQuantity, hasMonumentRequirement);
            return false;
        }

        private static bool UpdateOverseerQuantities
        (
            CommerceManager __instance, 
            Good good, 
            int consumption, 
            int production, 
            Dictionary<Good, int> ____overseerImportQuantity, 
            Dictionary<Good, int> ____overseerExportQuantity,
            bool hasMonumentFromNeeds
        )
        {
            logger.LogInfo($"UpdateOverseerQuantities: Good: {good}, consumption: {consumption}, production: {production}, hasMonumentFromNeeds: {hasMonumentFromNeeds}");
            // Goods without GoodData on this level are left unchanged and get no overseer
            // quantity.
            if (GlobalAccessor.Level.GoodData.ContainsKey(good))
            {
                // All three lookups are rebuilt on every call, that is once per good per update.
                Dictionary<Good, int> unbuiltMonumentGoods = GetUnbuiltMonumentNeeds();
                Dictionary<Good, int> pendingCityRequests = GetPendingCityRequests();
                Dictionary<Good, int> pendingBurialEquipment = GetPendingBurialProvisions();


                // inflationMultipler holds the target stock: consumption plus unplaced monument
                // materials, pending burial goods and pending city requests.
                int inflationMultipler = consumption;

                bool hasRegularMonumentsNeeds = false;

                if (unbuiltMonumentGoods.ContainsKey(good))
                {
                    inflationMultipler += unbuiltMonumentGoods[good];
                    hasRegularMonumentsNeeds = true;
                }

                if (pendingBurialEquipment.ContainsKey(good))
                {
                    inflationMultipler += pendingBurialEquipment[good];
                }

                if (pendingCityRequests.ContainsKey(good))
                {
                    inflationMultipler += pendingCityRequests[good];
                }

                // For monument goods with monument demand the target is capped at 30000 and then
                // gets the monument buffer; otherwise the general buffer is added with no cap.
                // Example: 48000 plainstone becomes 30000 with default values, 30500 with original
                // estimates.
                if ((hasRegularMonumentsNeeds || hasMonumentFromNeeds) && monumentGoodTypes.Contains(good))
                    inflationMultipler = Mathf.Min(inflationMultipler, 30000) + monumentGoodsConsumptionBuffer;
                else
                    inflationMultipler += goodsConsumptionBuffer;
                    
                // Import fills the gap below the target and export the surplus above it, so at
                // most one of the two is non-zero. Example: target 1200 and 500 stored give import
                // 700, export 0.
                int quantity = __instance.GetTotalStoredGoods(good);
                if (!____overseerImportQuantity.ContainsKey(good)) ____overseerImportQuantity.Add(good, 0);
                ____overseerImportQuantity[good] = Mathf.Max(0, inflationMultipler - quantity);

                if (!____overseerExportQuantity.ContainsKey(good)) ____overseerExportQuantity.Add(good, 0);
                ____overseerExportQuantity[good] = Mathf.Max(0, quantity - inflationMultipler);

                GoodData goodData = GlobalAccessor.Level.GoodData[good];
                TradeRule tradeRule = goodData.AppliedRule;
                
                // For overseer-managed rules the target also becomes the good's trade quantity;
                // other rules keep the player's quantity.
                if (tradeRule == TradeRule.UsePriceGradient)
                {
                    logger.LogInfo($"Trade rule: {tradeRule}, quantity: {inflationMultipler}, overseerImportQty: {____overseerImportQuantity[good]}");
                    goodData.Quantity = inflationMultipler;
                }
                else if (tradeRule == TradeRule.OnlyExchange)
                {
                    logger.LogInfo($"Trade rule: {tradeRule}, quantity: {inflationMultipler}, overseerExportQty: {____overseerExportQuantity[good]}");
                    goodData.Quantity = inflationMultipler;
                }
            }
            return false;
        }

        // Sums the goods still required by the current and all following monument steps.
        [HarmonyPatch(typeof(Monument), "GetGoodsRemainingForFullMonument")]
        [HarmonyPrefix]
        private static bool GetGoodsRemainingForFullMonumentPatch(
            Monument __instance, 
            ref Dictionary<Good, int> __result,
            int ____currentStepIndex,
            List<IMonumentStep> ____steps
            )
        {
            // Steps before the current index are skipped as done; the current and later steps are
            // counted through GetRemainingGoodsForStep.
            Dictionary<Good, int> goodsRequired = new Dictionary<Good, int>();
            for (int i = ____currentStepIndex; i < ____steps.Count; i++)
            {
                GetRemainingGoodsForStep(____steps[i], goodsRequired);
            }

            __result = goodsRequired;
            return false;
        }

        // Shows only the goods remaining for the current monument step.
        [HarmonyPatch(typeof(MonumentInfos), "GetContentText")]
        [HarmonyPrefix]
        private static bool GetContentTextPrefix(MonumentInfos __instance, ref Dictionary<Good, int> a_goodsRemaining)
        {
            // The panel's private Monument getter is invoked by reflection.
            Monument monument = (Monument)(__instance.GetType().GetMethod("get_Monument", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, new object[] { }));

            Dictionary<Good, int> goodsRequired = new Dictionary<Good, int>();
            GetRemainingGoodsForStep(monument.CurrentStep, goodsRequired);

            // The argument is replaced before the original runs, so the panel lists only the goods
            // of the current step.
            a_goodsRemaining = goodsRequired;
            return true;
        }

        private static void GetRemainingGoodsForStep(IMonumentStep monumentStep, Dictionary<Good, int> dictionary)
        {
            // Only floor steps contribute; other step kinds add nothing.
            if (monumentStep is MonumentStepFloor monumentStepFloor)
            {
                foreach (MonumentCellArea monumentCellArea in monumentStepFloor.GetCellAreaContainer())
                {
                    // Finished cell areas are skipped; quantities are cast to int and summed into
                    // the caller's dictionary.
                    if (!monumentCellArea.IsFinished)
                    {
                        foreach (MonumentDeliveryData monumentDeliveryData in monumentCellArea.GoodRequirement)
                        {
                            Good good = monumentDeliveryData.GoodType;
                            if (!dictionary.ContainsKey(monumentDeliveryData.GoodType)) dictionary.Add(good, 0);
                            dictionary[good] += (int)monumentDeliveryData.Quantity;
                        }
                    }
                }
            }
        }

        // Yearly treasury update with reworked kingdom rating, tribute and export achievement logic.
        [HarmonyPatch(typeof(MapGameplay), "TreasuryYearlyUpdate")]
        [HarmonyPrefix]
        private static bool TreasuryYearlyUpdatePatch(MapGameplay __instance, ref LevelMap ____level)
        {
            // Negative deltas are treated as overpaying: they set a high-salary fall cause and
            // register the overpaid achievement below.
            int rankChange = __instance.GetSalaryDelta();

            // Rework achievement logic
            if (____level.ThisYearTreasuryData.Exports >= 10000)
            {
                // Exports of 10000 or more this year trigger the achievement through the core
                // scene manager's private AchievementService field.
                logger.LogInfo("Triggering export above 10000 achievement");
                AchievementsService service = (AchievementsService)CoreSceneManager.Instance.GetType().GetField("AchievementService", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(CoreSceneManager.Instance);
                service.SetValueIfBigger(EAchievement.city_stone_officials_demanding_porters, 1);
            }

            // Year rollover: this year's data becomes last year's and a fresh record starts from
            // the current treasury. The projections at the end then run on the new record.
            ____level.LastYearTreasuryData = ____level.ThisYearTreasuryData;
            ____level.ThisYearTreasuryData = new TreasuryData();
            ____level.ThisYearTreasuryData.Balance = __instance.Treasury;
            ____level.LastYearKingdomRating = __instance.KingdomRating;
            ____level.PersonalSalaryAnnualTotal = 0;
            ____level.TheftThisYear = 0;

            // Holds the tribute state set by CalculateAndSetTribute in the last month of the year.
            TreasuryAdditionalData treasuryAdditionalData = new TreasuryAdditionalData((uint)____level.LastTributeYear);

            // Starts at −1, so a year with no mansion and no unpaid tribute still costs one
            // kingdom point. Example with a mansion: delta +1 gives 0 and no change, delta −2
            // gives −3.
            int totalRatingDelta = -1;
            if (__instance.Mansion != null)
            {
                logger.LogInfo($"Current player rank: {____level.PharaohRank}, Current salary rank: {____level.CurrentSalaryRank}, Calculated delta: {rankChange}");

                // Below −2 gives VeryHighSalary and −2 or −1 HighSalary; non-negative deltas leave
                // the previous cause.
                if (rankChange < -2)
                {
                    treasuryAdditionalData.LastKingdomRatingFallCause = (uint)KingdomRatingFallCauseStrings.IndexOf("Overseers/#Ratings_Kingdom_VeryHighSalary1");
                }
                else if(rankChange < 0)
                {
                    treasuryAdditionalData.LastKingdomRatingFallCause = (uint)KingdomRatingFallCauseStrings.IndexOf("Overseers/#Ratings_Kingdom_HighSalary1");
                }

                // With EmulateVeryHardDifficulty on a very hard level, gains are limited to +1 a
                // year while losses apply in full.
                bool customDifficultyLevel = customConfigs.EmulateVeryHardDifficulty && GlobalAccessor.Level.CurrentDifficulty == DifficultyLevel.VeryHard;
                totalRatingDelta += customDifficultyLevel ? Mathf.Min(1, rankChange) : rankChange;
            }

            if (rankChange < 0f)
            {
                Achievements.AchievementsUtils.RegisterOverpaid(TimeManager.Instance.CurrentYear);
            }

            // Debt removes 10 prosperity points and sets the general advice id.
            if (__instance.HasDebt)
            {
                __instance.MonthlyProsperityRating -= 10;
                treasuryAdditionalData.LastProsperityRatingAdvice = (uint)ProsperityAdviceStrings.IndexOf("Overseers/#Ratings_Prosperity_Advice");
                logger.LogInfo($"Debt based prosperity advice: {ProsperityAdviceStrings[Convert.ToInt32(treasuryAdditionalData.LastProsperityRatingAdvice)]}");
            }

            // Penalty grows with consecutive unpaid years: 1 gives −3, 2 gives −5, 3 gives −8;
            // CalculateAndSetTribute caps that count at 3.
            if (treasuryAdditionalData.TributeNotPaidLastYear)
            {
                logger.LogInfo($"TributeNotPaidLastYear: {treasuryAdditionalData.TributeNotPaidLastYear}, TributeNotPaidTotalYears: {treasuryAdditionalData.TributeNotPaidTotalYears}");

                if (treasuryAdditionalData.TributeNotPaidTotalYears <= 1)
                {
                    totalRatingDelta -= 3;
                }
                else if (treasuryAdditionalData.TributeNotPaidTotalYears <= 2)
                {
                    totalRatingDelta -= 5;
                }
                else
                {
                    totalRatingDelta -= 8;
                }

                treasuryAdditionalData.LastKingdomRatingFallCause = (uint)KingdomRatingFallCauseStrings.IndexOf("Overseers/#Ratings_Kingdom_NoTribute");
            }
            else if(treasuryAdditionalData.LastKingdomRatingFallCause == (uint)KingdomRatingFallCauseStrings.IndexOf("Overseers/#Ratings_Kingdom_NoTribute"))
            {
                // A NoTribute cause from an earlier year is reset to index 0 once tribute is paid;
                // other causes are kept.
                treasuryAdditionalData.LastKingdomRatingFallCause = 0;
            }

            // Written back so the fall cause and the advice id set above are kept in the level.
            ____level.LastTributeYear = (int)treasuryAdditionalData.ToInt();

            if(totalRatingDelta != 0)
            {
                __instance.KingdomRating += totalRatingDelta;
            }

            // Last year's taxed percentage is carried into the new record.
            ____level.ThisYearTreasuryData.TaxedPopulationPercentage = ____level.LastYearTreasuryData.TaxedPopulationPercentage;
            
            // Project this year's payroll and taxes so the overseers can show an estimate to the player
            __instance.GetType().GetMethod("ProjectPayroll", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, new object[] { });
                 
            __instance.GetType().GetMethod("ProjectTaxes", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, new object[] { });

            return false;
        }

        // Records the kingdom rating fall cause when a request event is triggered.
        [HarmonyPatch(typeof(ScriptedEvent), "TriggerEvent", new Type[] { typeof(NotificationContext), typeof(bool) })]
        [HarmonyPostfix]
        private static void TriggerEventPostfix(
            ScriptedEvent __instance
            )
        {
            // Failed requests set the kingdom fall cause by Amount: below 5 UnmeetObjectives, 5 to
            // 9 RecentChanges, 10 or more CanceledRequest.
            if(__instance.Type == ScriptedEventType.RequestFailed)
            {
                TreasuryAdditionalData treasuryAdditionalData = new TreasuryAdditionalData((uint)GlobalAccessor.Level.LastTributeYear);

                if(__instance.Amount < 5)
                {
                    treasuryAdditionalData.LastKingdomRatingFallCause = (uint)KingdomRatingFallCauseStrings.IndexOf("Overseers/#Ratings_Kingdom_UnmeetObjectives");
                }
                else if(__instance.Amount < 10)
                {
                    treasuryAdditionalData.LastKingdomRatingFallCause = (uint)KingdomRatingFallCauseStrings.IndexOf("Overseers/#Ratings_Kingdom_RecentChanges");
                }
                else
                {
                    treasuryAdditionalData.LastKingdomRatingFallCause = (uint)KingdomRatingFallCauseStrings.IndexOf("Overseers/#Ratings_Kingdom_CanceledRequest");
                }
                GlobalAccessor.Level.LastTributeYear = (int)treasuryAdditionalData.ToInt();
            }
        }

        [HarmonyPatch(typeof(LevelMap), "LoadMap")]
        [HarmonyPostfix]
        private static void LoadMapInitTributeData(LevelMap __result)
        {
            if(__result != null)
            {
                // Clears the invalid tribute data stored by saves made before this mod was applied.
                logger.LogInfo($"Current LastTributeYear value: {__result.LastTributeYear}");
                // Only this exact value is cleared; any other stored value is kept as treasury
                // data.
                if(__result.LastTributeYear == -99999999)
                {
                    logger.LogInfo("Clearing previously invalid tribute data prior to applying this mod.");
                    __result.LastTributeYear = 0;
                }
            }
        }

        private static void CalculateAndSetTribute(MapGameplay mapGameplay, TreasuryAdditionalData data)
        {
            // Reset first so every path below starts as paid. The method changes data only;
            // TreasuryMonthlyUpdatePatch writes it back afterward.
            data.TributeNotPaidLastYear = false;

            // The Pharaoh should not have to pay tribute to themselves :P
            if (mapGameplay.Level.PharaohRank == PharaohRank.Pharaoh || !customConfigs.EnableTributeSystem)
            {
                // A tribute of 0 means nothing is deducted and the treasury overseer shows 0.
                data.LastYearTribute = 0;
                return;
            }

            TreasuryData treasuryData = mapGameplay.Level.ThisYearTreasuryData;
            int populationCount = PopulationManager.Instance.TotalPopulation;
            int income = treasuryData.TotalIncome;
            int outcome = treasuryData.TotalOutcome;
            
            // An empty or negative treasury means no tribute this year: the unpaid count rises,
            // capped at 3.
            if (mapGameplay.Treasury <= 0)
            {
                data.TributeNotPaidLastYear = true;
                data.TributeNotPaidTotalYears = Math.Min(data.TributeNotPaidTotalYears + 1, 3);
                data.LastYearTribute = 0;
            }
            else if (income <= outcome) //Something is better than nothing
            {
                // Income not above outcome still pays 200 above 2000 people or 100 above 1000, and
                // resets the unpaid count.
                data.TributeNotPaidTotalYears = 0;
                if (populationCount > 2000)
                {
                    data.LastYearTribute = 200;
                }
                else if (populationCount > 1000)
                {
                    data.LastYearTribute = 100;
                }
                else
                {
                    data.LastYearTribute = 0;
                }

            }
            else
            {
                data.TributeNotPaidTotalYears = 0;
                // Profitable years pay by population: above 5000 500, above 3000 400, above 2000
                // 300, above 1000 225, above 500 150, otherwise 50.
                if (populationCount > 5000)
                {
                    data.LastYearTribute = 500;
                }
                else if (populationCount > 3000)
                {
                    data.LastYearTribute = 400;
                }
                else if (populationCount > 2000)
                {
                    data.LastYearTribute = 300;
                }
                else if (populationCount > 1000)
                {
                    data.LastYearTribute = 225;
                }
                else if (populationCount > 500)
                {
                    data.LastYearTribute = 150;
                }
                else
                {
                    data.LastYearTribute = 50;
                }

                //Profit-based tribute override
                int profit = (income - outcome) * 25 / 100;
                // A quarter of the profit replaces the flat tribute when larger, capped at 60000.
                // Example: income 12000 and outcome 8000 give 1000, which beats a flat 300.
                if (profit > data.LastYearTribute)
                {
                    data.LastYearTribute = (uint)Math.Min(profit, 60000);
                }
            }

            logger.LogInfo($"Evaluated tribute: {data.LastYearTribute}");

            if (data.LastYearTribute > 0)
            {
                int tribute = (int)data.LastYearTribute;
                // The tribute leaves the treasury at once.
                mapGameplay.ChangeTreasury(-tribute);

                // The tribute is added to the losses of the last month.
                int lastIndex = mapGameplay.Level.LossOnLast12Months.Count - 1;
                // Added into the last loss entry, which lowers the gain/loss ratio used by the
                // prosperity patch; skipped when the loss history is empty.
                if (lastIndex >= 0)
                {
                    logger.LogInfo($"Previous loss: {mapGameplay.Level.LossOnLast12Months[lastIndex]}");
                    int updatedLoss = (int)mapGameplay.Level.LossOnLast12Months[lastIndex] + tribute;
                    mapGameplay.Level.LossOnLast12Months[lastIndex] = updatedLoss;
                    logger.LogInfo($"Loss with tribute: {mapGameplay.Level.LossOnLast12Months[lastIndex]}");
                }
            }
        }

        [HarmonyPatch(typeof(MapGameplay), "set_KingdomRating")]
        [HarmonyPrefix]
        private static bool SetKingdomRatingPatch(LevelMap ____level, int value)
        {
            _ = ____level.KingdomRating;

            // Replaces the game's setter: the rating is clamped to 0..100.
            ____level.KingdomRating = Mathf.Clamp(value, 0, 100);

            // At 0 the first waiting attack triggers at once; against a player at Pharaoh rank it
            // comes from the first independent city in MapCityStates, otherwise from the first
            // neutral one.
            if (____level.KingdomRating <= 0)
            {
                // Attack
                ScriptedEvent scriptedEvent = EventManager.Instance.GetWaitingEvents().FirstOrDefault((ScriptedEvent e) => e.Type == ScriptedEventType.Attack);
                if (scriptedEvent != null)
                {
                    scriptedEvent.MonthsElapsed = -1;
                    scriptedEvent.State = ScriptedEventState.Triggered;
                    bool pharoahRank = ____level.PharaohRank == PharaohRank.Pharaoh;
                    CityStatus targetStatus = pharoahRank ? CityStatus.Independant : CityStatus.Neutral;
                    scriptedEvent.Reason = pharoahRank ? EventReason.KingdomAgainstHimself : EventReason.AttackFromFarNorth;
                    foreach (WorldMapCityState item in ____level.MapCityStates.Values)
                    {
                        if (item.Status == targetStatus)
                        {
                            scriptedEvent.RelatedCityId = item.CityId;
                            break;
                        }
                    }
                }
            }

            // Threshold for calling off a running attack: 15 with EnableDebtConsequences,
            // otherwise 1, so without it any rating above 0 cancels.
            int cancelAttackKingdomRatingVal = customConfigs.EnableDebtConsequences ? 15 : 1;
            if (____level.KingdomRating >= cancelAttackKingdomRatingVal)
            {
                // Cancel attack
                ScriptedEvent runningAttackEvent = EventManager.Instance.GetRunningEvents().FirstOrDefault((ScriptedEvent e) => e.Type == ScriptedEventType.Attack);
                // The running attack is marked resolved and the player is notified.
                if (runningAttackEvent != null)
                {
                    runningAttackEvent.State = ScriptedEventState.Resolved;
                    runningAttackEvent.MonthsElapsed = -1;
                    UIManager.Instance.DisplayNotification(new NotificationContext
                    {
                        Title = "Events/#Notif_AttackCancelled_Title",
                        NotificationLocale = "Events/#Notif_AttackCancelled_Content",
                        SourceType = SourceType.MilitaryAttackCancelled,
                        OverseerLink = Overseer.Overseer_Military
                    });
                }
            }

            return false;
        }

        // The debens lost in battle shouldn't be negative.
        [HarmonyPatch(typeof(BattleManager), "ComputeDebensLostAfterDefeat")]
        [HarmonyPostfix]
        private static void ComputeDebensLostAfterDefeatPatch(ref int __result)
        {
            // A negative loss becomes 0, for example −300; positive values pass through.
            __result = Math.Max(0, __result);
        }

        // Player deactivation of production buildings depends on the produced good.
        [HarmonyPatch(typeof(Building), "DeactivateBuilding")]
        [HarmonyPrefix]
        private static bool ProductionBuildingDeactivatePatch(Building __instance, bool byPlayer)
        {
            // Only player deactivation of production buildings is filtered: it is allowed only
            // when ProducedGood differs from the enum default, and returning false skips the
            // original so nothing happens.
            bool canBeDeactivated = true;
            if (__instance is ProductionBuilding && byPlayer)
                canBeDeactivated = ((ProductionBuilding)__instance).ProducedGood != default(Good);
            return canBeDeactivated;
        }

        // Re-estimates the monument materials needs on demolition.
        [HarmonyPatch(typeof(Monument), "Demolish")]
        [HarmonyPostfix]
        private static void MonumentDemolishPostfix(Monument __instance)
        {
            // Re-estimates each material of the demolished monument's type; a type without an
            // entry in monumentMaterialRequirements throws.
            foreach (Good good in monumentMaterialRequirements[__instance.Type].Keys)
            {
                CommerceManager.Instance.UpdateGoodNeeds(good);
            }
        }

        [HarmonyPatch(typeof(ShipOverseer), "Init")]
        [HarmonyPrefix]
        public static bool ShipOverseerInitPatch(
            ShipOverseer __instance,
            GameObject ____activationWrapper,
            TextMeshProUGUI ____shipName,
            TextMeshProUGUI ____status,
            TextMeshProUGUI ____location,
            BattleSettings ____battleSettings,
            ref WharfBuilding ____wharfBuilding,
            WharfBuilding wharf)
        {
            // Stored in the private field first, since the click handler below reads the wharf
            // back from there.
            ____wharfBuilding = wharf;
            ____activationWrapper.GetComponent<Image>().sprite = ____wharfBuilding.TransportWharf ? ____battleSettings.TransportBkg : ____battleSettings.WarshipBkg;
            string key = "Walkers/#" + (____wharfBuilding.TransportWharf ? "transportship" : "warship");
            ____shipName.text = LocalizationManager.GetTranslation(key, true, 0, true, false, null, null, true);
            ____activationWrapper.SetActive(true);
            ____status.gameObject.SetActive(false);
            ____location.gameObject.SetActive(false);
            if (wharf.TransportWharf)
            {
                // Transport wharves have two slots: one free slot shows 1/2 with the singular
                // company label.
                int companiesAboard = 2 - wharf.CountTransportSlot();
                string companyLabel = (companiesAboard > 1) ? LocalizationManager.GetTranslation("#Companies", true, 0, true, false, null, null, true) : LocalizationManager.GetTranslation("#Company", true, 0, true, false, null, null, true);
                ____status.text = companiesAboard.ToString() + "/2 " + companyLabel;
                WorldMapCityState worldMapCityState = wharf.TransportShipLocation();
                // Location text is empty when the ship has no location.
                ____location.text = ((worldMapCityState != null) ? LocalizationManager.GetTranslation(worldMapCityState.CityTermName, true, 0, true, false, null, null, true) : "");
                ____status.gameObject.SetActive(true);
                ____location.gameObject.SetActive(true);
            }
            // Adds the button only once, so repeated Init calls do not stack focus listeners; the
            // listener focuses the wharf of the overseer's latest Init.
            if (____activationWrapper.GetComponent<Button>() == null)
            {
                // Added only when the wrapper has no Button yet, per the comment above.
                Button button = ____activationWrapper.AddComponent<Button>();
                button.transform.SetParent(____activationWrapper.transform);
                button.onClick.AddListener(delegate ()
                {
                    // The field is read at click time, so the focus follows the wharf of the
                    // latest Init.
                    CameraManager.Instance.FocusOnCell(((WharfBuilding)__instance.GetType().GetField("_wharfBuilding", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(__instance)).DockPoint);
                });
            }
            return false;
        }

        // Only wharves that require wood and have a ship are shown.
        [HarmonyPatch(typeof(MilitaryOverseer), "UpdateShipsView")]
        [HarmonyPrefix]
        public static bool UpdateShipsViewPatch(
            MilitaryOverseer __instance,
            ShipOverseer[] ____shipsOverseers
            )
        {
            // Clears the slots through the private ClearShipsView, then fills them in order.
            __instance.GetType().GetMethod("ClearShipsView", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, new object[] { });
            var wharfBuildings = LevelManager.Instance.CityWharf.Where((WharfBuilding w) => w.RequireWood && w.HasShip);
            int slotIndex = 0;
            foreach (WharfBuilding wharfBuilding in wharfBuildings)
            {
                ____shipsOverseers[slotIndex].Init(wharfBuilding);
                slotIndex++;
                // Stops when every slot is used; further wharves are not shown.
                if (slotIndex >= ____shipsOverseers.Length)
                {
                    break;
                }
            }
            return false;
        }

        // A ship coming out of the shipwright is no longer away.
        [HarmonyPatch(typeof(BoatBehavior), "OnDestinationReached")]
        [HarmonyPrefix]
        public static bool BoatBehaviorOnDestinationReachedPatch(
            BoatBehavior __instance
            )
        {
            // The original still runs afterward, since this returns true.
            if (__instance.OutputFromShipwright)
            {
                __instance.Wharf.ShipAway = false;
            }
            return true;
        }

        // Opening a trade route counts as construction expense.
        [HarmonyPatch(typeof(CommerceManager), "OpenTradeRouteForCity")]
        [HarmonyPostfix]
        private static void OpenTradeRouteForCityPatch(
            WorldMapCityState city,
            bool __result)
        {
            // Only a successful opening is charged, at the city's route price.
            if(__result)
                GlobalAccessor.Level.ThisYearTreasuryData.Construction += city.OpenTradeRoutePrice;
        }

        // Undoing a construction refunds the construction expense.
        [HarmonyPatch(typeof(MapGameplay), "ProcessUndoCommand")]
        [HarmonyPrefix]
        private static bool ProcessUndoCommandPatch(MapGameplay __instance)
        {
            // The undo's deben amount is taken off construction before the original undo runs.
            if(__instance.Undo.Deben != 0)
                GlobalAccessor.Level.ThisYearTreasuryData.Construction -= __instance.Undo.Deben;
            return true;
        }

        // Money added through the cheat menu is booked as gifts.
        [HarmonyPatch(typeof(MiscCheats), "ChangeTreasury")]
        [HarmonyPostfix]
        private static void CheatChangeTreasuryPatch(int ____amountOfMoneyWon) =>
            GlobalAccessor.Level.ThisYearTreasuryData.Gifts += ____amountOfMoneyWon;

        [HarmonyPatch(typeof(ReligionManager), "IsAnyGodAngry")]
        [HarmonyPrefix]
        public static bool IsAnyGodAngryPatch(Dictionary<DeityName, float> ____deityMood, ref bool __result)
        {
            // No deities means no anger; otherwise any mood below 0.3 counts, a stricter line than
            // the 0.5 unhappy line in ReligionManagerGetChiefCommentPatch.
            __result = false;
            if (____deityMood.Count != 0)
            {
                __result = ____deityMood.Values.Any((float m) => m < 0.3f);
            }
            return false;
        }


        // Refreshes the political overseer after a request has been complied with.
        [HarmonyPatch(typeof(ScriptedEvent), "ProcessComply")]
        [HarmonyPostfix]
        private static void ScriptedEventProcessComplyPostfix(ScriptedEvent __instance)
        {
            // Found by scene path; only an active, enabled overseer is refreshed through its
            // DailyUpdate.
            GameObject polticalOverseerGameObject = GameObject.Find("Canvas/UI/Overseers/PoliticalOverseer");
            if (polticalOverseerGameObject != null)
            {
                PoliticalOverseer polticalOverseerScript = polticalOverseerGameObject.GetComponent<PoliticalOverseer>();
                if(polticalOverseerScript != null && polticalOverseerScript.isActiveAndEnabled)
                {
                    logger.LogInfo("Political overseer is active. Invoking refresh through daily update after process comply.");
                    polticalOverseerScript.DailyUpdate();
                }
            }
        }

        [HarmonyPatch(typeof(ChiefOverseer), "UpdateCrimeText")]
        [HarmonyPrefix]
        public static bool UpdateCrimeTextPatch(MapGameplay ____mapGameplay, TextMeshProUGUI ____crimeText, TooltipUser ____crimeTooltip)
        {
            int theftInTheYear = ____mapGameplay.TheftInTheYear;
            int theftThisYear = ____mapGameplay.Level.TheftThisYear;
            string crimeKey = "Overseers/#Chief_Crime_";
            // TheftInTheYear picks the band: 1 to 3 gives 40, 4 to 6 gives 60, more gives 80; at 0
            // the band is 40 if anything was stolen this year, otherwise 0.
            if (theftInTheYear <= 0)
            {
                crimeKey += ((theftThisYear > 0) ? "40" : "0");
            }
            else if (theftInTheYear <= 3)
            {
                crimeKey += "40";
            }
            else if (theftInTheYear <= 6)
            {
                crimeKey += "60";
            }
            else
            {
                crimeKey += "80";
            }
            string translation = LocalizationManager.GetTranslation(crimeKey, true, 0, true, false, null, null, true);
            string extraDebenText = "";
            if (theftThisYear > 0)
            {
                extraDebenText = string.Format(LocalizationManager.GetTranslation("Overseers/#Chief_Crime_StolenDebens", true, 0, true, false, null, null, true), theftThisYear);
            }
            // Trim drops the trailing newline when there is no stolen-deben text.
            ____crimeText.text = (translation + "\n" + extraDebenText).Trim();
            ____crimeTooltip.TooltipLocale = LocalizationManager.GetTranslation(crimeKey + "_hover", true, 0, true, false, null, null, true);
            return false;
        }

        [HarmonyPatch(typeof(PopulationOverseer), "RefreshComment")]
        [HarmonyPrefix]
        public static bool PopulationOverseerRefreshCommentPrefix(TextMeshProUGUI ____commentText)
        {
            // Auto-sizing is switched off before the original comment refresh runs.
            ____commentText.enableAutoSizing = false;
            return true;
        }

        private static int GetBuildingCount(IEnumerable<InteractiveBuilding> storedBuildings, BuildingType type)
        {
            // Counts only work-ready buildings of the type; used by all the need estimates,
            // independent of the coverage config.
            return storedBuildings.Count((InteractiveBuilding b) => b.Type == type && b.IsWorkReady);
        }

        private static void UpdateWoodNeeds(
            int chariotMakerCount,
            int bowMakerCount,
            int carpentersGuildCount,
            out int consumption)
        {
            int totalConsumers = chariotMakerCount + bowMakerCount + carpentersGuildCount;
            // Warship and transport docks count when they need a ship.
            int shipwrightCount = GlobalAccessor.Level.GetStoredBuildings<WharfBuilding>(false).Count((WharfBuilding w) => ((w.Type == BuildingType.DockWarships) && w.NeedShip) || ((w.Type == BuildingType.DockTransport) && w.NeedShip));
            // Docks count as half a building, with integer division. Example with default values:
            // 1 chariot maker, 1 bow maker and 3 docks give 1200 + 1800 / 2 = 2100.
            consumption = perBuildingConsumptionNeeds * totalConsumers + perBuildingConsumptionNeeds * shipwrightCount / 2;
        }

        [HarmonyPatch(typeof(MapGameplay), "MakeGiftToEgypt")]
        [HarmonyPrefix]
        private static bool MakeGiftToEgyptPatch(
            MapGameplay __instance,
            GiftRank rank,
            LevelMap ____level,
            MapGameplaySettings ____settings,
            TimeManager ____timeManager)
        {
            // Gift rank None, or one above the highest affordable gift, does nothing.
            if (rank == GiftRank.None || __instance.GetHighestAffordableGift() < rank)
            {
                return false;
            }
            // A rank with no configured amount also stops.
            GiftAmountByRank giftAmountByRank = ____settings.GiftAmountByRank.FirstOrDefault(c => c.Rank == rank);
            if (giftAmountByRank == null)
            {
                return false;
            }
            int giftCost = __instance.GetGiftCost(giftAmountByRank);
            // The cost comes from personal savings.
            ____level.PersonalSavings -= giftCost;
            // Bonus by order within the year: the first gift uses entry 0, the second entry 1;
            // once the array is used up, gifts give no bonus.
            if (____level.GiftMadeThisYear < giftAmountByRank.BonusPerGiftInYear.Length)
            {
                __instance.KingdomRating += giftAmountByRank.BonusPerGiftInYear[____level.GiftMadeThisYear];
            }
            // Year and month are stored for the 12-month reset in TreasuryMonthlyUpdatePatch.
            ____level.LastGiftMadeYear = ____timeManager.CurrentYear;
            ____level.LastGiftMadeMonth = ____timeManager.CurrentMonth;
            int giftMadeThisYear = ____level.GiftMadeThisYear;
            ____level.GiftMadeThisYear = giftMadeThisYear + 1;
            
            return false;
        }

        [HarmonyPatch(typeof(TimeManager), "IncrementMonth")]
        [HarmonyPostfix]
        private static void TimeManagerIncrementMonthPatch(TimeManager __instance)
        {
            // Only read here; the months-in-debt count is kept by TreasuryMonthlyUpdatePatch and
            // ResetMonthsInDebtPatch.
            TreasuryAdditionalData treasuryAdditionalData = new TreasuryAdditionalData((uint)GlobalAccessor.Level.LastTributeYear);
            // Full years spent in debt. An anniversary is a month whose count is an exact multiple
            // of 12. For example, 24 months gives 2 years, which applies -35; 12 months gives 1 year,
            // which applies -15.
            int yearsInDebt = (int)treasuryAdditionalData.MonthsInDebt / 12;

            // Because the count drops from 48 back to 36, the 36-month anniversary recurs, each
            // time with yearsInDebt 3 and a −35 penalty.
            bool debtAnniversaryReached = yearsInDebt > 0 && treasuryAdditionalData.MonthsInDebt % 12 == 0;
            if (debtAnniversaryReached && customConfigs.EnableDebtConsequences)
                MapGameplay.Instance.KingdomRating -= yearsInDebt == 1 ? 15 : 35;

            // The notification appears on each anniversary even when the penalty is switched off.
            if(debtAnniversaryReached) UIManager.Instance.DisplayNotification(new NotificationContext()
            {
                Title = "Events/#Notif_DebtAnniversary_Title",
                NotificationLocale = "Events/#Notif_DebtAnniversary_Content",
                SourceType = SourceType.Overlord,
                OverseerLink = Overseer.Overseer_Politics
            });
        }

        [HarmonyPatch(typeof(TimeManager), nameof(TimeManager.CurrentDay), MethodType.Setter)]
        [HarmonyPostfix]
        private static void ResetMonthsInDebtPatch(LevelMap __instance)
        {
            // Skipped while a save file is being deserialized
            if (!GlobalAccessor.DeserializationStep && MapGameplay.Instance.Treasury >= 0)
            {
                // On each day set outside loading with a non-negative treasury, a non-zero debt
                // count is cleared and written back.
                LevelMap level = GlobalAccessor.Level;
                TreasuryAdditionalData treasuryAdditionalData = new TreasuryAdditionalData((uint)level.LastTributeYear);
                if (treasuryAdditionalData.MonthsInDebt > 0)
                {
                    logger.LogInfo($"Resetting months in debt as treasury is not negative.");
                    treasuryAdditionalData.MonthsInDebt = 0;
                    level.LastTributeYear = (int)treasuryAdditionalData.ToInt();
                }
            }
        }

        [HarmonyPatch(typeof(TreasuryOverseer), "Refresh")]
        [HarmonyPostfix]
        private static void TreasuryOverseerRefreshPatch(
            TreasuryOverseer __instance,
            TreasuryStatsRow ____theftRow,
            TreasuryStatsRow ____tributeRow,
            TreasuryStatsRow ____netRow,
            TreasuryStatsRow ____totalOutcomesRow
            )
        {
            // Runs after the original refresh; the tribute appears in last year's column only.
            LevelMap level = GlobalAccessor.Level;
            TreasuryAdditionalData treasuryAdditionalData = new TreasuryAdditionalData((uint)level.LastTributeYear);
            int tribute = (int)treasuryAdditionalData.LastYearTribute;
            TreasuryData lastYearTreasuryData = level.LastYearTreasuryData;
            TreasuryData thisYearTreasuryData = level.ThisYearTreasuryData;
            // The theft row includes military losses in both columns.
            ____theftRow.SetData(lastYearTreasuryData.Theft + lastYearTreasuryData.MilitaryLosses, thisYearTreasuryData.Theft + thisYearTreasuryData.MilitaryLosses);
            ____tributeRow.SetData(tribute, 0);
            // Last year's totals include the tribute: outcome rises and net falls by it. Example:
            // net 5000 and tribute 300 show 4700.
            ____totalOutcomesRow.SetData(lastYearTreasuryData.TotalOutcome + tribute, thisYearTreasuryData.TotalOutcome);
            ____netRow.SetData(lastYearTreasuryData.Net - tribute, thisYearTreasuryData.Net);
        }


        [HarmonyPatch(typeof(MapGameplay), "TreasuryMonthlyUpdate")]
        [HarmonyPostfix]
        private static void TreasuryMonthlyUpdatePatch(MapGameplay __instance, ref LevelMap ____level, TimeManager ____timeManager)
        {
            // One record is read, updated and written back once at the end. Tribute is evaluated
            // in month 11, the last month counted from 0.
            TreasuryAdditionalData treasuryAdditionalData = new TreasuryAdditionalData((uint)____level.LastTributeYear);
            // Evaluate tribute to be paid in the last month of the year
            if (TimeManager.Instance.CurrentMonth == 11)
                CalculateAndSetTribute(__instance, treasuryAdditionalData);
                
            // Maintain months in debt count for debt level and debt anniversary assessments
            if (__instance.Treasury < 0)
            {
                // The debt count rises while the treasury is negative; reaching 48 drops it back
                // to 36, so it stays within 0..47.
                treasuryAdditionalData.MonthsInDebt += 1;
                logger.LogInfo($"MonthsInDebt: {treasuryAdditionalData.MonthsInDebt}");
                if (treasuryAdditionalData.MonthsInDebt >= 48)
                    treasuryAdditionalData.MonthsInDebt = 36;
            }
            else
            {
                // Any non-negative month resets the count.
                treasuryAdditionalData.MonthsInDebt = 0;
            }

            ____level.LastTributeYear = (int)treasuryAdditionalData.ToInt();

            // Patch MakeGift field expire
            int currYear = ____timeManager.CurrentYear * 12 + ____timeManager.CurrentMonth + 1;
            // Months are compared on one scale, year × 12 + month. Example: a gift in year 3 month
            // 4 is 40; at year 4 month 3 the current value is 48 + 3 + 1 = 52, and 52 − 40 = 12
            // resets the counter.
            if (____level.GiftMadeThisYear > 0 && currYear - ____level.LastGiftMadeYear * 12 - ____level.LastGiftMadeMonth >= 12)
            {
                ____level.GiftMadeThisYear = 0;
            }
        }

        // Shows the request reason as the title of request entries in the political overseer.
        [HarmonyPatch(typeof(PoliticalOverseer), "CreateEntry")]
        [HarmonyPostfix]
        private static void PoliticalOverseerCreateEntryPostfix(ScriptedEvent ev, Dictionary<ScriptedEvent, PoliticalRequestEntry> ____entryPerEvent)
        {
            // Only request entries already in the dictionary are retitled.
            if (____entryPerEvent != null && ev.Type == ScriptedEventType.Request && ____entryPerEvent.ContainsKey(ev))
            {
                PoliticalRequestEntry entry = ____entryPerEvent[ev];
                // The title text comes from the entry's private _requestName field; the key is
                // Overseers/#Request_ followed by the reason's enum name.
                TextMeshProUGUI titlePart = (TextMeshProUGUI) entry.GetType().GetField("_requestName", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(entry);
                string reasonStr = ev.Reason.ToString();
                titlePart.text = LocalizationManager.GetTranslation("Overseers/#Request_" + reasonStr, true, 0, true, false, null, null, true);
            }

        }

        /// <summary>
        /// Classifies a good by what tradeable cities offer. An Import merchandise marks the good as
        /// importable and an Export merchandise marks it as exportable. NotAvailable is returned when
        /// no tradeable city lists the good at all.
        /// </summary>
        private static GoodAvailability DetermineGoodAvailability(CommerceManager __instance, Good good)
        {
            GoodAvailability availability = GoodAvailability.None;
            logger.LogInfo($"Checking availability for good: {good}");

            // Only cities that can trade and list the good are considered.
            List<WorldMapCityState> tradeCities = GlobalAccessor.Level.MapCityStates.Values.Where(
                c => c.CanTrade && c.TradeMerchandises.Any(m => m.Good == good)).ToList();
            logger.LogInfo($"Trade cities count: {tradeCities.Count}");
            
            bool isImportable = tradeCities.Any(c => c.TradeMerchandises.Any(m => m.Good == good && m.TradeMode == TradeMode.Import));
            bool isExportable = tradeCities.Any(c => c.TradeMerchandises.Any(m => m.Good == good && m.TradeMode == TradeMode.Export));
            // Each branch replaces the None set at the start; both flags together give
            // ImportExport.
            if (isImportable && isExportable)
                availability = GoodAvailability.ImportExport;
            else if (isImportable)
                availability = GoodAvailability.Import;
            else if (isExportable)
                availability = GoodAvailability.Export;
            else availability = GoodAvailability.NotAvailable;

            logger.LogInfo($"Good availability: {availability}, importable: {isImportable}, exportable: {isExportable}");
            return availability;
        }

        // Trade button text shows whether the good can be imported, exported or both.
        [HarmonyPatch(typeof(CommerceRow), "UpdateData")]
        [HarmonyPostfix]
        private static void CommerceRowUpdateDataPostfix(
            CommerceRow __instance, 
            Good good,
            GoodAvailability availability,
            TextMeshProUGUI ____tradeButtonText,
            TMP_Dropdown ____dropdownStatus,
            GameObject ____quantityPart,
            Button ____openTradeButton
            )
        {
            // Only rows whose open-trade button is visible are changed; availability is recomputed
            // here instead of using the availability argument.
            if (____openTradeButton.gameObject.activeSelf)
            {
                GoodAvailability availibility = DetermineGoodAvailability(CommerceManager.Instance, good);
                // With no city listing the good, the dropdown, quantity part and button are
                // hidden.
                if(availibility == GoodAvailability.NotAvailable)  // Not available for this good, hide menu
                {
                    ____dropdownStatus.gameObject.SetActive(false);
                    ____quantityPart.SetActive(false);
                    ____openTradeButton.gameObject.SetActive(false);
                }
                else
                {
                    LocalizedString tradeButtonLocale;
                    // ImportExport and any other value get the both-ways text.
                    switch (availibility)
                    {
                        case GoodAvailability.Export:
                            tradeButtonLocale = "Overseers/#Commerce_OpenTradeRouteExport";
                            break;
                        case GoodAvailability.Import:
                            tradeButtonLocale = "Overseers/#Commerce_OpenTradeRouteImport";
                            break;
                        default:
                            tradeButtonLocale = "Overseers/#Commerce_OpenTradeRouteBoth";
                            break;
                    }

                    ____tradeButtonText.text = tradeButtonLocale;
                }
                // Font size limits are set whenever the button was visible on entry, even if it
                // was hidden just above.
                ____tradeButtonText.fontSizeMin = 12;
                ____tradeButtonText.fontSizeMax = 13.5f;
            }
        }


        [HarmonyPatch(typeof(CommerceManager), "HasAvailabilityFor")]
        [HarmonyPostfix]
        private static void HasAvailabilityForPostfix(
            ref GoodAvailability __result)
        {
            // None results are reported as NotAvailable.
            if (__result == GoodAvailability.None)
                __result = GoodAvailability.NotAvailable;
        }

        // Lists every health facility that is still needed, in order of house levels.
        [HarmonyPatch(typeof(PublicHealthManager), "GetAdditionalCondition")]
        [HarmonyPrefix]
        private static bool GetAdditionalConditionPatch(
            PublicHealthManager __instance,
            ref string __result,
            MapGameplay ____mapGameplay,
            LocalizedString ____commentPhysiciansNeeded,
            LocalizedString ____commentMorePhysiciansNeeded,
            LocalizedString ____commentDentistsNeeded,
            LocalizedString ____commentMoreDentistsNeeded,
            LocalizedString ____commentApothecariesNeeded,
            LocalizedString ____commentMoreApothecariesNeeded,
            LocalizedString ____commentMortuariesNeeded,
            LocalizedString ____commentMoreMortuariesNeeded,
            LocalizedString ____commentNoFacilitiesNeeded,
            LocalizedString ____commentNoProblem
            )
        {
            // One line is collected per need; the lines are joined with newlines, which
            // HealthOverseerRefreshCommentPatch splits back into rows.
            var comments = new List<string>();
            IEnumerable<House> storedHouses = ____mapGameplay.Level.GetStoredBuildings<House>(true);
            // Physicians: unvisited LowerMiddleClass houses give the needed line when no house is
            // UpperMiddleClass or above, and the more-needed line when one is. Dentists use
            // Patrician and UpperClass, mortuaries Noble and PatricianManor, in the same way.
            if (!storedHouses.Any((House h) => h.CurrentHouseLevel >= HouseLevel.UpperMiddleClass))
            {
                if (storedHouses.Any((House h) => h.CurrentHouseLevel == HouseLevel.LowerMiddleClass && !h.WasRecentlyVisitedByDoctor))
                {
                    comments.Add(____commentPhysiciansNeeded);
                }
            }
            if (storedHouses.Any((House h) => h.CurrentHouseLevel >= HouseLevel.UpperMiddleClass))
            {
                if (storedHouses.Any((House h) => h.CurrentHouseLevel == HouseLevel.LowerMiddleClass && !h.WasRecentlyVisitedByDoctor))
                {
                    comments.Add(____commentMorePhysiciansNeeded);
                }
            }
            if (!storedHouses.Any((House h) => h.CurrentHouseLevel >= HouseLevel.Patrician))
            {
                if (storedHouses.Any((House h) => h.CurrentHouseLevel == HouseLevel.UpperClass && !h.WasRecentlyVisitedByDentist))
                {
                    comments.Add(____commentDentistsNeeded);
                }
            }
            if (storedHouses.Any((House h) => h.CurrentHouseLevel >= HouseLevel.Patrician))
            {
                if (storedHouses.Any((House h) => h.CurrentHouseLevel == HouseLevel.UpperClass && !h.WasRecentlyVisitedByDentist))
                {
                    comments.Add(____commentMoreDentistsNeeded);
                }
            }
            // Apothecary lines need marsh on the map and a buildable herbalist: no visited house
            // gives the needed line, some visited and some not gives the more-needed line.
            bool marshOnMap = ____mapGameplay.Level.Cells.Any((Cell c) => c.Terrain == TerrainType.Marsh);
            bool canBuildApothecaries = ____mapGameplay.Level.AvailableBuildings.Contains(BuildingType.HealthHerbalist);
            if (marshOnMap && canBuildApothecaries)
            {
                if (!storedHouses.Any((House h) => h.WasRecentlyVisitedByHerbalist))
                {
                    comments.Add(____commentApothecariesNeeded);
                }
            }
            if (marshOnMap && canBuildApothecaries)
            {
                if (storedHouses.Any((House h) => h.WasRecentlyVisitedByHerbalist) && storedHouses.Any((House h) => !h.WasRecentlyVisitedByHerbalist))
                {
                    comments.Add(____commentMoreApothecariesNeeded);
                }
            }
            if (!storedHouses.Any((House h) => h.CurrentHouseLevel >= HouseLevel.Noble))
            {
                if (storedHouses.Any((House h) => h.CurrentHouseLevel == HouseLevel.PatricianManor && !h.WasRecentlyVisitedByEmbalmer))
                {
                    comments.Add(____commentMortuariesNeeded);
                }
            }
            if (storedHouses.Any((House h) => h.CurrentHouseLevel >= HouseLevel.Noble))
            {
                if (storedHouses.Any((House h) => h.CurrentHouseLevel == HouseLevel.PatricianManor && !h.WasRecentlyVisitedByEmbalmer))
                {
                    comments.Add(____commentMoreMortuariesNeeded);
                }
            }
            // With no comments and no house above CommonerGreekHouse, the no-facilities line is
            // used.
            if (comments.Count == 0)
            {
                if (!storedHouses.Any((House h) => h.CurrentHouseLevel > HouseLevel.CommonerGreekHouse))
                {
                    comments.Add(____commentNoFacilitiesNeeded);
                }
            }
            if (comments.Count == 0)
            {
                if (storedHouses.Any((House h) => h.CurrentHouseLevel >= HouseLevel.UpperMiddleClass) && !storedHouses.Any((House h) => !h.WasRecentlyVisitedByDentist || !h.WasRecentlyVisitedByDoctor || !h.WasRecentlyVisitedByEmbalmer || (marshOnMap && canBuildApothecaries) && !h.WasRecentlyVisitedByHerbalist))
                {
                    comments.Add(____commentNoProblem);
                }
            }
            // Any remaining case falls back to the no-problem line, so the result always has at
            // least one line.
            if (comments.Count == 0)
            {
                comments.Add(____commentNoProblem);
            }
            __result = string.Join("\n", comments);
            return false;
        }

        [HarmonyPatch(typeof(HealthOverseer), "RefreshComment")]
        [HarmonyPrefix]
        private static bool HealthOverseerRefreshCommentPatch(
            Transform ____bottomCommentContainer,
            TextMeshProUGUI ____linePrefab,
            GameObject ____separatorPrefab,
            PublicHealthManager ____publicHealthManager
            )
        {
            // Old lines are destroyed; Unity defers Destroy to the end of the frame.
            foreach (Transform child in ____bottomCommentContainer)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }
            // Nutrition comes first, then a separator and a line for each additional condition.
            UnityEngine.Object.Instantiate(____linePrefab, ____bottomCommentContainer).text = ____publicHealthManager.GetNutritionCondition();
            string additionalCondition = ____publicHealthManager.GetAdditionalCondition();
            if (!string.IsNullOrEmpty(additionalCondition))
            {
                string[] conditionLines = additionalCondition.Trim().Split('\n');
                for (int i = 0; i < conditionLines.Length; i++)
                {
                    UnityEngine.Object.Instantiate(____separatorPrefab, ____bottomCommentContainer);
                    UnityEngine.Object.Instantiate(____linePrefab, ____bottomCommentContainer).text = conditionLines[i];
                }
            }
            return false;
        }

        // Shows the remaining months of requests and gifts.
        [HarmonyPatch(typeof(PoliticalRequestEntry), "UpdateRequestData")]
        [HarmonyPatch(typeof(PoliticalRequestEntry), "UpdateGiftData")]
        [HarmonyPatch(typeof(PoliticalRequestEntry), "SetupRequest")]
        [HarmonyPatch(typeof(PoliticalRequestEntry), "SetupGift")]
        [HarmonyPostfix]
        private static void UpdateRequestTimingTextPatch(
            TextMeshProUGUI ____timingText,
            int remainingMonths)
        {
            // Singular key for exactly 1; plural otherwise, including 0.
            string plurality = remainingMonths == 1 ? "Singular" : "Plural";
            string timeRemainingLocale = LocalizationManager.GetTranslation("Overseers/#Request_TimeRemaining_" + plurality, true, 0, true, false, null, null, true);
            // Also called directly by the troop request postfix with the event's TimeRemaining.
            ____timingText.text = string.Format(timeRemainingLocale, TextInfosHelper.FormatWhiteNumbers(remainingMonths));
        }

        [HarmonyPatch(typeof(PoliticalRequestEntry), "SetupTroopRequest")]
        [HarmonyPostfix]
        private static void PoliticalRequestEntrySetupTroopRequestPostfix(
            ScriptedEvent ev,
            TextMeshProUGUI ____requestName,
            TextMeshProUGUI ____troopRequestLocationText,
            TextMeshProUGUI ____troopRequestRouteText,
            TextMeshProUGUI ____timingText)
        {
            // Both city-attacked reasons share one title; any other reason gets the distant battle
            // title.
            ____requestName.text = ev.Reason == EventReason.EgyptianCityAttacked || ev.Reason == EventReason.DistantCityAttacked ?
                LocalizationManager.GetTranslation("Events/#EgyptianCityAttacked_City_Title", true, 0, true, false, null, null, true) :
                LocalizationManager.GetTranslation("Events/#DistantBattle_City_Title", true, 0, true, false, null, null, true);
            // Font is fixed at 15 with word wrapping off.
            ____requestName.fontSize = 15f;
            ____requestName.fontSizeMin = ____requestName.fontSize;
            ____requestName.fontSizeMax = ____requestName.fontSize;
            ____requestName.enableWordWrapping = false;

            // RelatedCityId must be a key of MapCityStates.
            WorldMapCityState worldMapCityState = GlobalAccessor.Level.MapCityStates[ev.RelatedCityId];
            ____troopRequestLocationText.text = "<color=white><b>" + LocalizationManager.GetTranslation(worldMapCityState.CityTermName, true, 0, true, false, null, null, true) + "</b></color>";
            string locale = worldMapCityState.TradeFromLand ? LocalizationManager.GetTranslation("Worldmap/#TradeRouteInfoLand", true, 0, true, false, null, null, true) : LocalizationManager.GetTranslation("Worldmap/#TradeRouteInfoWater", true, 0, true, false, null, null, true);
            int militaryAmount = ev.MilitaryAmount;
            // Size: up to 45 is Small, up to 90 Average, above that Large; the text is filled with
            // the route type and the amount.
            string opportunity = militaryAmount <= 45 ? "Small" : (militaryAmount <= 90 ? "Average" : "Large");
            ____troopRequestRouteText.text = string.Format(LocalizationManager.GetTranslation("Overseers/#TroopRequest_" + opportunity, true, 0, true, false, null, null, true), locale, militaryAmount);
            UpdateRequestTimingTextPatch(____timingText, ev.TimeRemaining);
        }

        // Quantity inputs are locked while the overseer estimates the import/ export quantity,
        // and hidden for goods that are not available on a trade route.
        [HarmonyPatch(typeof(CommerceOverseer), "Refresh")]
        [HarmonyPostfix]
        private static void CommerceOverseerRefreshPatch(CommerceOverseer __instance, MapGameplay ____mapGameplay, Dictionary<Good, CommerceRow> ____rowByGood)
        {
            HashSet<Good> availableGoods = new HashSet<Good>(____mapGameplay.Level.AvailableGoods);
            foreach (KeyValuePair<Good, CommerceRow> keyValuePair in ____rowByGood)
            {
                Good good = keyValuePair.Key;
                CommerceRow row = keyValuePair.Value;
                // Goods not available on the level hide their row.
                if (!availableGoods.Contains(good))
                {
                    row.gameObject.SetActive(false);
                }
                else
                {
                    GoodData goodData;
                    // goodData stays null when the good has no entry; the callback checks for
                    // that.
                    GlobalAccessor.Level.GoodData.TryGetValue(good, out goodData);
                    // Listeners are removed before one is added, so repeated refreshes leave a
                    // single callback per row.
                    row.TradeRuleSelector.onValueChanged.RemoveAllListeners();
                    UnityAction<int> onValueChangedCallBack = delegate (int value)
                    {
                        // Overseer rules (UsePriceGradient, OnlyExchange) re-estimate the good at
                        // once and lock the quantity controls; AlwaysSell and CannotTrade unlock
                        // them.
                        TradeRule tradeRule = row.AvailableChoices[value].Rule;
                        if (goodData != null)
                        {
                            goodData.AppliedRule = tradeRule;
                        }
                        if (tradeRule == TradeRule.UsePriceGradient || tradeRule == TradeRule.OnlyExchange)
                        {
                            logger.LogInfo($"Action: Import or export by overseer for good: {good}");
                            CommerceManager.Instance.UpdateGoodNeeds(good);
                            row.QuantityInput.interactable = false;
                            row.QuantityMinus.interactable = false;
                            row.QuantityMinus.gameObject.SetActive(false);
                            row.QuantityPlus.interactable = false;
                            row.QuantityPlus.gameObject.SetActive(false);
                        }
                        else if (tradeRule == TradeRule.AlwaysSell || tradeRule == TradeRule.CannotTrade)
                        {
                            row.QuantityInput.interactable = true;
                            row.QuantityMinus.interactable = true;
                            row.QuantityMinus.gameObject.SetActive(true);
                            row.QuantityPlus.interactable = true;
                            row.QuantityPlus.gameObject.SetActive(true);
                        }
                        // Private fields read by reflection; an unavailable route state hides the
                        // selector and quantity controls whatever the rule.
                        GameObject quantityPart = (GameObject)row.GetType().GetField("_quantityPart", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(row);
                        GoodAvailability lastRoadState = (GoodAvailability)row.GetType().GetField("_lastRoadState", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(row);
                        if (lastRoadState == GoodAvailability.None || lastRoadState == GoodAvailability.NotAvailable)
                        {
                            row.TradeRuleSelector.gameObject.SetActive(false);
                            row.QuantityInput.interactable = false;
                            row.QuantityMinus.interactable = false;
                            row.QuantityMinus.gameObject.SetActive(false);
                            row.QuantityPlus.interactable = false;
                            row.QuantityPlus.gameObject.SetActive(false);
                            quantityPart.SetActive(false);
                        }

                        // The private Refresh runs the patched method, so this postfix runs again
                        // and rebinds the callbacks.
                        __instance.GetType().GetMethod("Refresh", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, new object[] { });
                    };
                    row.TradeRuleSelector.onValueChanged.AddListener(onValueChangedCallBack);
                    GameObject rowQuantityPart = (GameObject)row.GetType().GetField("_quantityPart", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(row);
                    // The initial state mirrors the callback for the selected rule; the quantity
                    // part is shown for any rule other than None.
                    if (row.AvailableChoices != null)
                    {
                        TradeRule rule = row.AvailableChoices[row.TradeRuleSelector.value].Rule;
                        rowQuantityPart.SetActive(rule != TradeRule.None);
                        if (rule == TradeRule.UsePriceGradient || rule == TradeRule.OnlyExchange)
                        {
                            logger.LogInfo($"Refresh: Import or export by overseer for good: {good}");
                            row.QuantityInput.interactable = false;
                            row.QuantityMinus.interactable = false;
                            row.QuantityMinus.gameObject.SetActive(false);
                            row.QuantityPlus.interactable = false;
                            row.QuantityPlus.gameObject.SetActive(false);
                        }
                        else if (rule == TradeRule.AlwaysSell || rule == TradeRule.CannotTrade)
                        {
                            row.QuantityInput.interactable = true;
                            row.QuantityMinus.interactable = true;
                            row.QuantityMinus.gameObject.SetActive(true);
                            row.QuantityPlus.interactable = true;
                            row.QuantityPlus.gameObject.SetActive(true);
                        }

                        GoodAvailability roadState = (GoodAvailability)row.GetType().GetField("_lastRoadState", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(row);

                        if (roadState == GoodAvailability.None || roadState == GoodAvailability.NotAvailable)
                        {
                            row.TradeRuleSelector.gameObject.SetActive(false);
                            row.QuantityInput.interactable = false;
                            row.QuantityMinus.interactable = false;
                            row.QuantityMinus.gameObject.SetActive(false);
                            row.QuantityPlus.interactable = false;
                            row.QuantityPlus.gameObject.SetActive(false);
                            rowQuantityPart.SetActive(false);
                        }
                    }
                }
            }
        }
    }
}
