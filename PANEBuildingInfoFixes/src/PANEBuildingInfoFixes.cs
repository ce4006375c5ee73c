/*
 * Reads an optional JSON settings file at startup, then uses Harmony to patch game methods behind
 * building and monument info panels, overlay colours and hover tooltips, house goods lists, temple
 * upgrade buttons and big-statue placement. Awake fills every static setting and lookup list
 * before calling CreateAndPatchAll, because the patches read them whenever the game runs a patched
 * method. Most patches are postfixes that rewrite a result or panel text after the game's method
 * has run; prefixes returning false replace the game's method entirely. Private game members are
 * reached through cached or per-call reflection and through Harmony's triple-underscore field
 * injection. An optional Shift plus middle-click handler cycles the variation or rotation sprite
 * of the clicked building.
 */
using BepInEx;
using BepInEx.Logging;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using System.Reflection;
using TMPro;
using System;
using System.IO;
using I2.Loc;
using I2.Loc.SimpleJSON;
using System.Linq;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace PANEBuildingInfoFixes
{
    /// <summary>
    /// Plugin identity registered with BepInEx; the GUID constant is also printed in the startup
    /// log line.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class PANEBuildingInfoFixes : BaseUnityPlugin
    {
        private const string ModGUID = "PANEBuildingInfoFixes";
        private const string ModName = "PANE_BuildingInfoFixes";
        private const string VersionString = "0.0.1";

        /// <summary>
        /// Set from the plugin's Logger in Awake and kept static so the static Harmony patch
        /// methods can log through it.
        /// </summary>
        private static ManualLogSource logger;
        /// <summary>
        /// Holds "_workers_0" and "_workers_0_alt" once Awake runs; the zoo comment switches
        /// between the two every eight in-game days.
        /// </summary>
        private static List<string> noWorkersSuffixes;
        /// <summary>
        /// The three option flags default to false and are overwritten only when ModConfigs.json
        /// exists and parses.
        /// </summary>
        private static bool enableGoodGroupNamesFlavor = false;
        private static bool showEmptyHouseGoods = false;
        private static bool alwaysAllowBuildingRotation = false;

        /// <summary>
        /// Goods whose stock line switches to a singular name key when exactly one unit is shown;
        /// read by SetStockEntries.
        /// </summary>
        private static HashSet<Good> singularNonStoneGoods;
        /// <summary>
        /// Reflection handles are resolved once when the class is first used, so patches don't
        /// search for them on every call. Invoking GetOverlaysHoverInfosLocale through its handle
        /// still runs this class's own prefix and postfix on that method.
        /// </summary>
        private static readonly MethodInfo buildingMouseHoverInMethod
            = typeof(Building).GetMethod("MouseHoverIn", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo overlayManagerField
            = typeof(Building).GetField("_overlayManager", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly MethodInfo getOverlaysHoverInfosLocaleMethod
            = typeof(Building).GetMethod("GetOverlaysHoverInfosLocale", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly MethodInfo getWellAccessMethod
            = typeof(House).GetMethod("get_WellAccess", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Palace and mansion types whose vault text is forced to zero while the treasury is
        /// negative.
        /// </summary>
        private static List<BuildingType> vaultBuildingTypes;

        /// <summary>
        /// Local position of the big-statue build preview right after the offset was last added.
        /// Each preview recompute compares against it so the offset is applied once per new
        /// position; it resets to zero when the statue preview uses rotation 0 or 3.
        /// </summary>
        private static Vector3 previousStatuePosition = Vector3.zero;
        /// <summary>
        /// Shift applied to big statues at rotation index 1 or 2. Their FlatMode_3x3 child gets the
        /// negated shift, so the child's net position stays put while the statue moves.
        /// </summary>
        private static Vector3 statueOffsetPosition = new Vector3(0.225f, 0.175f, 0);

        /// <summary>
        /// Only these KeyCode names are accepted for FlatModeKeyModifier; any other config value
        /// becomes "None", which leaves the flat-mode check unchanged.
        /// </summary>
        private static readonly List<string> validFlatModeKeyModifiers = new List<string>{"LeftControl", "RightControl", "LeftAlt", "RightAlt"};
        /// <summary>
        /// KeyCode.None means no modifier is required; see MapGameplayIsFlatModeCompatiblePatch.
        /// </summary>
        private static KeyCode flatModeKeyCode = KeyCode.None;

        /// <summary>
        /// Fixed display orders for rebuilding the house food, goods and luxury lists. Goods
        /// missing from these lists are never returned by the patched getters.
        /// </summary>
        private static List<Good> foodTypesOrder;
        private static List<Good> goodTypesOrder;
        private static List<Good> luxuryTypesOrder;

        /// <summary>
        /// Private string field holding a house's variation name such as "v2". The rotate handler
        /// parses its last character and writes back the next variation.
        /// </summary>
        private static readonly FieldInfo houseVariationField = typeof(House).GetField("_variation", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Types the Shift plus middle-click handler will not rotate by sprite. Garden, Plaza and
        /// DwellingPart1x1 appear here too, but their own variation-cycling branches catch them
        /// before this set is checked.
        /// </summary>
        private static HashSet<BuildingType> disallowedBuildingRotations = new HashSet<BuildingType>
        {
            BuildingType.Water,
            BuildingType.Road,
            BuildingType.Garden,
            BuildingType.Plaza,
            BuildingType.Booth,
            BuildingType.Bandstand,
            BuildingType.Pavilion,
            BuildingType.Clinic,
            BuildingType.Observatory,
            BuildingType.School,
            BuildingType.Junction,
            BuildingType.Quarry,
            BuildingType.Beach,
            BuildingType.SubstractTool,
            BuildingType.Exportable,
            BuildingType.Importable,
            BuildingType.Tribunal,
            BuildingType.Colonnade,
            BuildingType.ScrollCabinet,
            BuildingType.Temple,
            BuildingType.Oracle,
            BuildingType.Chapel,
            BuildingType.Palisade,
            BuildingType.GardenPath,

            BuildingType.Pyramid,
            BuildingType.Library,
            BuildingType.Caesareum,
            BuildingType.Mausoleum,
            BuildingType.Pharos,
            BuildingType.BrickCorePyramid,
            BuildingType.SunDisk,
            BuildingType.Mastaba,
            BuildingType.Mastaba_C1,
            BuildingType.Mastaba_C2,
            BuildingType.BentPyramid,
            BuildingType.SteppedPyramid,
            BuildingType.BentPyramid_C1,
            BuildingType.BentPyramid_C2,
            BuildingType.BrickCorePyramid_C1,
            BuildingType.BrickCorePyramid_C2,
            BuildingType.BrickCorePyramid_C3,
            BuildingType.BrickCorePyramid_C4,
            BuildingType.BrickCorePyramid_C5,
            BuildingType.SteppedPyramid_C1,
            BuildingType.SteppedPyramid_C2,
            BuildingType.SteppedPyramid_C3,
            BuildingType.SteppedPyramid_C4,
            BuildingType.SteppedPyramid_C5,
            BuildingType.Pyramid_C1,
            BuildingType.Pyramid_C2,
            BuildingType.Pyramid_C3,
            BuildingType.Pyramid_C4,
            BuildingType.Pyramid_C5,
            BuildingType.Obelisk,
            BuildingType.Sphinx,
            BuildingType.TombKings,
            BuildingType.CollapsedMonumentFoundation,

            BuildingType.Fort,
            BuildingType.FortArchers,
            BuildingType.FortCavalry,
            BuildingType.FortInfantry,

            BuildingType.FlaxFarm,
            BuildingType.Shrine,
            BuildingType.Altar,
            BuildingType.Peristyle,
            BuildingType.Gymnasium,
            BuildingType.Onager,
            BuildingType.FestivalSquare,
            BuildingType.DwellingPart1x1,
            BuildingType.Rubble,
            BuildingType.Ferry,
            BuildingType.Bazaar,
            BuildingType.Wharf,
            BuildingType.DistributionCenter,
            BuildingType.Raft,
            BuildingType.Market,
            BuildingType.GuildCarpenters,
            BuildingType.GuildMasons,
            BuildingType.GuildConstructors,
            BuildingType.Mausoleum_C1,
            BuildingType.Mausoleum_C2,
            BuildingType.Bridge,
        };
        /// <summary>
        /// ToggleAnimation is called off and then on to restart a building's active animation after
        /// a rotation. The Spine field gives access to the fort animation, whose name is switched
        /// per rotation.
        /// </summary>
        private static readonly MethodInfo toggleAnimationMethod
            = typeof(InteractiveBuilding).GetMethod("ToggleAnimation", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo buildingSpineAnimationField = typeof(Building).GetField("_buildingSpineAnimation", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// BepInEx calls Awake once when the plugin loads. Every setting and list must be ready
        /// before the Harmony patching at the end, since any patched method can run right after it.
        /// </summary>
        void Awake()
        {
            logger = Logger;

            // The config file sits one directory above the Unity data folder. A missing file is
            // not an error and leaves all defaults in effect.
            string modConfigPath = Path.Combine(Application.dataPath, @"../ModConfigs.json");
            if (File.Exists(modConfigPath)) {
                // If parsing or any read fails, the catch logs a message and keeps whatever values
                // were already assigned before the failing line.
                try {
                    JSONNode modConfig = JSON.Parse(File.ReadAllText(modConfigPath));
                    enableGoodGroupNamesFlavor = modConfig["EnableGoodGroupNamesFlavor"].AsBool;
                    showEmptyHouseGoods = modConfig["ShowEmptyHouseGoods"].AsBool;
                    alwaysAllowBuildingRotation = modConfig["AlwaysAllowBuildingRotation"].AsBool;

                    string flatModeKeyModifier = modConfig["FlatModeKeyModifier"].Value;
                    // Enum.Parse only ever receives a whitelisted name or "None", so any unlisted
                    // value ends up as KeyCode.None.
                    flatModeKeyModifier = validFlatModeKeyModifiers.Contains(flatModeKeyModifier) ? flatModeKeyModifier : "None";
                    flatModeKeyCode = (KeyCode)Enum.Parse(typeof(KeyCode), flatModeKeyModifier);
                
                } catch (Exception) {
                    logger.LogInfo($"Invalid ModConfigs.json file. Ensure that file format is a valid JSON.");
                }
            }

            logger.LogInfo($"Plugin {ModGUID} is loaded! EnableGoodGroupNamesFlavor: {enableGoodGroupNamesFlavor}");

            // Interpolating {0} yields the literal digit 0, giving "_workers_0" and
            // "_workers_0_alt".
            noWorkersSuffixes = new List<string> { $"_workers_{0}", $"_workers_{0}_alt" };
            vaultBuildingTypes = new List<BuildingType> { BuildingType.VillagePalace, BuildingType.TownPalace, BuildingType.CityPalace, BuildingType.FamilyMansion, BuildingType.DynastyMansion };
            singularNonStoneGoods = new HashSet<Good>()
            {
                Good.Clay,
                Good.Reeds,
                Good.PapyrusScrolls,
                Good.GreekStatue,
                Good.Chariots,
            };

            foodTypesOrder = new List<Good>() { Good.Emmer, Good.Barley, Good.Lentils, Good.GameMeat, Good.Milk, Good.Lettuce, Good.Pomegranate, Good.Onion};
            goodTypesOrder = new List<Good>() { Good.Beer, Good.Linen, Good.Pottery};
            luxuryTypesOrder = new List<Good>() { Good.Beads, Good.GlazedBeads, Good.GlassBeads, Good.LuxuryMaterials, Good.GreekStatue, Good.EgyptianStatue, Good.Silver, Good.Jewelry };

            // Applies every HarmonyPatch-attributed method in this class. It runs last so the
            // static lists above already exist when a patch first reads them.
            Harmony.CreateAndPatchAll(typeof(PANEBuildingInfoFixes));
            logger.LogInfo("PANEBuildingInfoFixes applied!");
        }

        /************************************************* HACKS & FIXES *****************************************************/

        [HarmonyPatch(typeof(MonumentInfos), "GetFinishedText")]
        [HarmonyPostfix]
        private static void GetFinishedTextPatch(MonumentInfos __instance, ref string __result)
        {
            // Rewrites the finished text for stepped, bent, brick-core and plain pyramid courses;
            // other monument types keep the game's text. The monument comes from the non-public
            // get_Monument getter, looked up by reflection on each call.
            Monument monument = (Monument)__instance.GetType().GetMethod("get_Monument", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(__instance, new object[] {});
            Dictionary<Good, int> goodsRequired = monument.GetGoodsRequiredForFullMonument();

            // TryGetValue leaves 0 for goods that aren't required. Treasury tablets and granite
            // blocks are divided by 100 with integer division, so 2,550 granite blocks becomes 25;
            // mud bricks are used as stored.
            goodsRequired.TryGetValue(Good.MudBricks, out int mudBricksRequired);
            goodsRequired.TryGetValue(Good.TreasuryTablet, out int treasuryTabletsRequired);
            treasuryTabletsRequired /= 100;
            goodsRequired.TryGetValue(Good.GraniteBlocks, out int graniteBlocksRequired);
            graniteBlocksRequired /= 100;

            // Each case picks a locale template and fills its placeholders with the counts. The
            // stepped pyramid template takes only the granite block count.
            switch (monument.Type)
            {
                case BuildingType.BentPyramid_C1:
                case BuildingType.BentPyramid_C2:
                    __result = string.Format(LocalizationManager.GetTranslation("Monuments/#BentPyramid_Done"), graniteBlocksRequired, treasuryTabletsRequired);
                    break;
                case BuildingType.BrickCorePyramid_C1:
                case BuildingType.BrickCorePyramid_C2:
                case BuildingType.BrickCorePyramid_C3:
                case BuildingType.BrickCorePyramid_C4:
                case BuildingType.BrickCorePyramid_C5:
                    __result = string.Format(LocalizationManager.GetTranslation("Monuments/#BrickCorePyramid_Done"), mudBricksRequired, treasuryTabletsRequired);
                    break;
                case BuildingType.SteppedPyramid_C1:
                case BuildingType.SteppedPyramid_C2:
                case BuildingType.SteppedPyramid_C3:
                case BuildingType.SteppedPyramid_C4:
                case BuildingType.SteppedPyramid_C5:
                    __result = string.Format(LocalizationManager.GetTranslation("Monuments/#SteppedPyramid_Done"), graniteBlocksRequired);
                    break;
                case BuildingType.Pyramid_C1:
                case BuildingType.Pyramid_C2:
                case BuildingType.Pyramid_C3:
                case BuildingType.Pyramid_C4:
                case BuildingType.Pyramid_C5:
                    __result = string.Format(LocalizationManager.GetTranslation("Monuments/#Pyramid_Done"), graniteBlocksRequired, treasuryTabletsRequired);
                    break;
            }
        }

        /// <summary>
        /// Returns the required amount of one good, or 0 when it is absent. Goods for which
        /// Merchandise.IsIndividualUnit returns true are divided by 100 with truncation, so 350
        /// becomes 3 and 99 becomes 0.
        /// </summary>
        private static int GetQuantityIndividualize(Dictionary<Good, int> a_goodRequired, Good good)
        {
            a_goodRequired.TryGetValue(good, out int quantity);
            if (Merchandise.IsIndividualUnit(good)) {
                quantity /= 100;
            }
            return quantity;
        }

        [HarmonyPatch(typeof(TradeGoodEntry), nameof(TradeGoodEntry.UpdateData))]
        [HarmonyPrefix]
        public static bool TradeGoodEntryUpdateDataPatch(TextMeshProUGUI ____values)
        {
            // Turning wrapping off and pinning the minimum font size to the maximum stops
            // auto-sizing from shrinking the values text. Returning true lets the game's
            // UpdateData still run.
            ____values.enableWordWrapping = false;
            ____values.fontSizeMin = ____values.fontSizeMax;
            return true;
        }

        [HarmonyPatch(typeof(BuildingInfos), "DisplayFortUi")]
        [HarmonyPostfix]
        public static void BuildingInfosFortsPatch(Fort fort, TextMeshProUGUI ____workerInOutCommentText)
        {
            // The troops-sent text is always written, but the line is visible only while the
            // fort's company has a distant battle.
            ____workerInOutCommentText.text = LocalizationManager.GetTranslation("Overseers/#Chief_Military_TroopsSent");
            ____workerInOutCommentText.gameObject.SetActive(fort.Company.DistantBattle != null);
        }

        [HarmonyPatch(typeof(BuildingInfos), "Refresh")]
        [HarmonyPostfix]
        public static void BuildingInfosFestivalSquarePatch(Building building, ref ReligionManager ____religionManager, ref TextMeshProUGUI ____timeSinceLastFestivalText)
        {
            // Festival square only: shows the no-festival-yet text when the religion manager has
            // no last festival, then copies the temple overseer's festival button sprite onto this
            // panel's button.
            if (building.Type == BuildingType.FestivalSquare) {
                if (____religionManager.LastFestival == null) {
                    ____timeSinceLastFestivalText.text = LocalizationManager.GetTranslation("Overseers/#Temples_NoFestivalYet");
                }

                // Fix festival button sprite
                Image virtualFestivalButtonImage = GameObject.Find("Canvas/UI/Overseers/TempleOverseer/Background/Description/NewFestivalSection/FestivalButton").GetComponent<Image>();
                // Both images are found by their full scene hierarchy path, so these strings must
                // match the UI hierarchy exactly.
                Image festivalButtonImage = GameObject.Find("Canvas/UI/Infos/BuildingInfo/Background/PanelContent/MainPart/Comms/FestivalPart/ButtonContainer/FestivalButton").GetComponent<Image>();
                festivalButtonImage.sprite = virtualFestivalButtonImage.sprite;
            }
        }

        [HarmonyPatch(typeof(MonumentInfos), "GetWoodForCarpenters")]
        [HarmonyPostfix]
        private static void ApplyGetWoodForCarpentersPatch(Dictionary<EGuildType, int> a_workersRequired, ref string __result)
        {
            // Foreman messages are added only when the step needs carpenters and the game produced
            // no text of its own.
            if (!a_workersRequired.ContainsKey(EGuildType.Carpenter)) {
                return;
            }

            try {
                if (string.IsNullOrEmpty(__result)) {
                    // Stored guild buildings are filtered to carpenter guilds. HasEnoughGoods is
                    // non-public, so it is looked up and invoked per building by reflection.
                    var carpenterGuildBuildings = GlobalAccessor.Level.GetStoredBuildings<GuildBuilding>(true).Where((GuildBuilding s) => s.GuildType == EGuildType.Carpenter).ToList();
                    bool hasWood = carpenterGuildBuildings.Any((GuildBuilding building) => (bool)AccessTools.Method(typeof(GuildBuilding), "HasEnoughGoods").Invoke(building, null));
                    // No carpenter guild gives the no-carpenters text. Guilds present but none
                    // with enough goods gives the no-wood text. Otherwise the result stays empty.
                    // Any on an empty list is false, so the count check must come first to pick
                    // the right message.
                    if (carpenterGuildBuildings.Count == 0) {
                        __result = LocalizationManager.GetTranslation("Monuments/#Foreman_NoCarpenters");
                    } else if (!hasWood) {
                        __result = LocalizationManager.GetTranslation("Monuments/#Foreman_NoWood");
                    }
                }
            } catch (Exception e) {
                // Any failure is logged as a warning naming this method, and the result keeps the
                // value it had.
                logger.LogWarning($"Unable to load {MethodBase.GetCurrentMethod().Name}\n{e}");
            }
        }

        [HarmonyPatch(typeof(StoredResourceEntry), "Initialize")]
        [HarmonyPrefix]
        public static bool StoredResourceEntryInitPatch(StoredResourceEntry __instance, TextMeshProUGUI ____iconText, TextMeshProUGUI ____quantityText, ref int ____maxQuantity, ref int ____currentQuantity, Good good, int currentQuantity, int maxQuantity)
        {
            // Replaces Initialize entirely by returning false. Both quantity fields are written
            // before RefreshDisplay is invoked, so the refresh sees the new values.
            ____currentQuantity = currentQuantity;
            ____maxQuantity = maxQuantity;
            string goodName = LocalizationManager.GetTranslation($"Names/#{good}");
            // TextMeshPro sprite tag named after the good, followed by the name translated from
            // Names/#<good>. Fixed font size and no wrapping keep the label on one line.
            ____iconText.text = $"<sprite name=\"{good}\"> {goodName}";
            ____iconText.fontSizeMin = ____iconText.fontSizeMax;
            ____iconText.enableWordWrapping = false;

            ____quantityText.fontSizeMin = ____quantityText.fontSizeMax;
            ____quantityText.enableWordWrapping = false;

            // RefreshDisplay is non-public and is found by reflection on every call.
            __instance.GetType().GetMethod("RefreshDisplay", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(__instance, new object[] {});

            return false;
        }

        
        [HarmonyPatch(typeof(MonumentInfos), "GetContentText")]
        [HarmonyPostfix]
        private static void GetContentTextPostfix(MonumentInfos __instance, Dictionary<Good, int> a_goodsRemaining, ref List<List<string>> __result)
        {
            // Builds at most one replacement line describing the materials still missing. It then
            // strips the game's copy of that line and the carpenter-needed row, and appends the
            // new line as its own list at the end.
            string remainingText = string.Empty;
            string alsoRemainingText = string.Empty;

            Monument monument = (Monument)__instance.GetType().GetMethod("get_Monument", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(__instance, new object[] {});

            switch (monument.Type)
            {
                case BuildingType.Library: {
                    a_goodsRemaining.TryGetValue(Good.Marble, out var marbleRemaining);
                    // Marble is divided by 100 and rounded up, so any fraction still counts as a
                    // whole unit: 250 gives 3 and 1 gives 1. The pyramid cases use the truncating
                    // GetQuantityIndividualize instead.
                    marbleRemaining = Mathf.CeilToInt((float)marbleRemaining / 100f);
                
                    a_goodsRemaining.TryGetValue(Good.Copper, out var copperRemaining);
                    // The combined template is used when both materials remain, otherwise the
                    // single-material one. When neither remains, remainingText stays empty and no
                    // line is added.
                    if (marbleRemaining > 0 && copperRemaining > 0) {
                        remainingText = string.Format(LocalizationManager.GetTranslation("Monuments/#Library_RemainingMaterials"), marbleRemaining, copperRemaining);
                    } else if (marbleRemaining > 0) {
                        remainingText = string.Format(LocalizationManager.GetTranslation("Monuments/#Library_Marble"), marbleRemaining);
                    } else if (copperRemaining > 0) {
                        remainingText = string.Format(LocalizationManager.GetTranslation("Monuments/#Library_Copper"), copperRemaining);
                    }
                    break;
                }
                case BuildingType.Caesareum: {
                    a_goodsRemaining.TryGetValue(Good.Marble, out var marbleRemaining);
                    marbleRemaining = Mathf.CeilToInt((float)marbleRemaining / 100f);
                
                    a_goodsRemaining.TryGetValue(Good.Granite, out var graniteRemaining);
                    graniteRemaining = Mathf.CeilToInt((float)graniteRemaining / 100f);
                    
                    if (marbleRemaining > 0 && graniteRemaining > 0) {
                        remainingText = string.Format(LocalizationManager.GetTranslation("Monuments/#Caesareum_RemainingMaterials"), marbleRemaining, graniteRemaining);
                    } else if (marbleRemaining > 0) {
                        remainingText = string.Format(LocalizationManager.GetTranslation("Monuments/#Caesareum_Marble"), marbleRemaining);
                    } else if (graniteRemaining > 0) {
                        remainingText = string.Format(LocalizationManager.GetTranslation("Monuments/#Caesareum_Granite"), graniteRemaining);
                    }
                    break;
                }
                case BuildingType.Pharos: {
                    a_goodsRemaining.TryGetValue(Good.Marble, out var marbleRemaining);
                    marbleRemaining = Mathf.CeilToInt((float)marbleRemaining / 100f);
                    if (marbleRemaining > 0) {
                        remainingText = string.Format(LocalizationManager.GetTranslation("Monuments/#Pharos_Marble"), marbleRemaining);
                    }
                    break;
                }
                case BuildingType.SunDisk: {
                    a_goodsRemaining.TryGetValue(Good.MarbleBlocks, out var marbleBlocksRemaining);
                    marbleBlocksRemaining = Mathf.CeilToInt((float)marbleBlocksRemaining / 100f);

                    if (marbleBlocksRemaining > 0) {
                        remainingText = string.Format(LocalizationManager.GetTranslation("Monuments/#SunTemple_BlocksNeeded"), marbleBlocksRemaining);
                        // The sun disk fills both texts with the same count. alsoRemainingText
                        // takes priority when the line is appended at the end.
                        alsoRemainingText = string.Format(LocalizationManager.GetTranslation("Monuments/#SunTemple_Remainder"), marbleBlocksRemaining);
                    }

                    break;
                }
                case BuildingType.Mastaba:
                case BuildingType.Mastaba_C1:
                case BuildingType.Mastaba_C2: {
                    // Mastaba mud bricks go into the text as the raw remaining quantity, with no
                    // division.
                    int remainingMudBricks = 0;
                    a_goodsRemaining.TryGetValue(Good.MudBricks, out remainingMudBricks);
                    if (remainingMudBricks > 0) {
                        remainingText = string.Format(LocalizationManager.GetTranslation("Monuments/#Mastaba_CourseLeft"), remainingMudBricks);
                    }
                    break;
                }
                case BuildingType.BentPyramid_C1:
                case BuildingType.BentPyramid_C2: {
                    // Individual-unit goods here use truncating division. The text appears if
                    // either count is above zero, so one of the two numbers may show 0.
                    var remainingGraniteBlocks = GetQuantityIndividualize(a_goodsRemaining, Good.GraniteBlocks);
                    var remainingTreasuryTablets = GetQuantityIndividualize(a_goodsRemaining, Good.TreasuryTablet);
                    if (remainingGraniteBlocks > 0 || remainingTreasuryTablets > 0) {
                        remainingText = string.Format(LocalizationManager.GetTranslation("Monuments/#BentPyramid_CourseLeft"), remainingGraniteBlocks, remainingTreasuryTablets);
                    }
                    break;
                }
                case BuildingType.BrickCorePyramid_C1:
                case BuildingType.BrickCorePyramid_C2:
                case BuildingType.BrickCorePyramid_C3:
                case BuildingType.BrickCorePyramid_C4:
                case BuildingType.BrickCorePyramid_C5: {
                    var remainingMudBricks = GetQuantityIndividualize(a_goodsRemaining, Good.MudBricks);
                    var remainingTreasuryTablets = GetQuantityIndividualize(a_goodsRemaining, Good.TreasuryTablet);
                    if (remainingMudBricks > 0 || remainingTreasuryTablets > 0) {
                        remainingText = string.Format(LocalizationManager.GetTranslation("Monuments/#BrickCorePyramid_CourseLeft"), remainingMudBricks, remainingTreasuryTablets);
                    }
                    break;
                }
                case BuildingType.SteppedPyramid_C1:
                case BuildingType.SteppedPyramid_C2:
                case BuildingType.SteppedPyramid_C3:
                case BuildingType.SteppedPyramid_C4:
                case BuildingType.SteppedPyramid_C5: {
                    var remainingGraniteBlocks = GetQuantityIndividualize(a_goodsRemaining, Good.GraniteBlocks);
                    if (remainingGraniteBlocks > 0) {
                        remainingText = string.Format(LocalizationManager.GetTranslation("Monuments/#SteppedPyramid_CourseLeft"), remainingGraniteBlocks);
                    }
                    break;
                }
                case BuildingType.Mausoleum:
                case BuildingType.Mausoleum_C1:
                case BuildingType.Mausoleum_C2: {
                    a_goodsRemaining.TryGetValue(Good.MarbleBlocks, out var remainingMarbleBlocks);
                    remainingMarbleBlocks = Mathf.CeilToInt((float)remainingMarbleBlocks / 100f);

                    if (remainingMarbleBlocks > 0) {
                        remainingText = string.Format(LocalizationManager.GetTranslation("Monuments/#Mausoleum_BlocksNeeded"), remainingMarbleBlocks);
                        alsoRemainingText = string.Format(LocalizationManager.GetTranslation("Monuments/#Mausoleum_RemainingMaterials"), remainingMarbleBlocks);
                    }
                    break;
                }
                case BuildingType.Pyramid_C1:
                case BuildingType.Pyramid_C2:
                case BuildingType.Pyramid_C3:
                case BuildingType.Pyramid_C4:
                case BuildingType.Pyramid_C5: {
                    var remainingGraniteBlocks = GetQuantityIndividualize(a_goodsRemaining, Good.GraniteBlocks);
                    var remainingTreasuryTablets = GetQuantityIndividualize(a_goodsRemaining, Good.TreasuryTablet);
                    if (remainingGraniteBlocks > 0 || remainingTreasuryTablets > 0) {
                        remainingText = string.Format(LocalizationManager.GetTranslation("Monuments/#Pyramid_CourseLeft"), remainingGraniteBlocks, remainingTreasuryTablets);
                    }
                    break;
                }
            }

            // The outer loop keeps scanning after a match. contentToRemove therefore ends up as
            // the last list holding a row that occurs inside remainingText.
            List<string> contentToRemove = null;
            foreach (List<string> content in __result) {
                foreach (string contentRow in content) {
                    if (remainingText.Contains(contentRow)) {
                        contentToRemove = content;
                        break;
                    }
                }
            }
            // Only the exact remainingText string is removed. The empty-text check stops any
            // removal when no replacement line was built.
            if (contentToRemove != null && remainingText != string.Empty) {
                contentToRemove.Remove(remainingText);
            }

            // For every monument type, the first list containing the localized carpenter-needed
            // row loses that row.
            string carpenterRow = LocalizationManager.GetTranslation("Monuments/#Mausoleum_Carpenter needed");
            List<string> carpenterRowElement = null;
            foreach (List<string> content in __result) {
                if (content.Contains(carpenterRow)) {
                    carpenterRowElement = content;
                    break;
                }
            }
            if (carpenterRowElement != null) {
                carpenterRowElement.Remove(carpenterRow);
            }

            // alsoRemainingText wins over remainingText, and at most one new single-row list is
            // appended.
            if (alsoRemainingText != string.Empty) {
                __result.Add(new List<string>() {alsoRemainingText});
            } else if (remainingText != string.Empty) {
                __result.Add(new List<string>() {remainingText});
            }
        }

        [HarmonyPatch(typeof(AMonumentStep<MonumentStepFloorData>), nameof(AMonumentStep<MonumentStepFloorData>.GetWorkersRequired))]
        [HarmonyPostfix]
        private static void GetWorkersRequiredPatch(AMonumentStep<MonumentStepFloorData> __instance, Dictionary<EGuildType, int> __result)
        {
            // Patches the closed generic method for floor-step data and edits the returned
            // dictionary in place. Floor steps get a mason entry of 1 when none exists, and
            // pyramid floors also get a carpenter entry of 1. Existing counts are never
            // overwritten.
            if (__instance is MonumentStepFloor && ((MonumentStepFloor)__instance).IsPyramid && !__result.ContainsKey(EGuildType.Carpenter)) {
                __result[EGuildType.Carpenter] = 1;
            }

            if (__instance is MonumentStepFloor && !__result.ContainsKey(EGuildType.Mason)) {
                __result[EGuildType.Mason] = 1;
            }
        }

        // Fix building infos stock and animations after deserialization
        [HarmonyPatch(typeof(BuildingInfos), "Refresh")]
        [HarmonyPostfix]
        private static void BuildingInfosInteractiveBuildingsRefreshPatch(Building building, ref TextMeshProUGUI[] ____stockEntries, ref GameObject ____stockPart, ref GameObject ____productionPart)
        {
            // Interactive buildings list all their stocks in the first stock entry.
            if (building is InteractiveBuilding) {
                InteractiveBuilding interactiveBuilding = (InteractiveBuilding)building;
      
                SetStockEntries(____stockEntries[0], interactiveBuilding.Stocks);                
            }

            // Gatherers show their main stock in the same first entry, plus the hide stock for an
            // active game hunter, and force the stock section visible. If a building passes both
            // type checks, this later write is what remains shown.
            if (building is GathererBuilding) {
                GathererBuilding gathererBuilding = (GathererBuilding)building;

                Merchandise mainMerchandise = gathererBuilding.Stock;
                List<Merchandise> merchandises = new List<Merchandise>() {mainMerchandise};
                if (building.Type == BuildingType.GameHunter && gathererBuilding.HideActive) {
                    Merchandise gameHideMerchandise = gathererBuilding.HideStock;
                    merchandises.Add(gameHideMerchandise);
                }

                SetStockEntries(____stockEntries[0], merchandises);

                ____stockPart.SetActive(value: true);
            }

            // Clean column 2
            if (____stockEntries.Length > 1) {
                for (int i = 1; i < ____stockEntries.Length; i++) {
                    ____stockEntries[i].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Writes one TextMeshPro line listing each merchandise as a sprite, a bold white quantity
        /// and a name. Individual-unit goods are divided by 100 as floats, so 250 is shown as 2.5.
        /// </summary>
        private static void SetStockEntries(TextMeshProUGUI stockEntry, List<Merchandise> merchandises)
        {
            string stockText = "";
            string separator = " ";
            foreach (var merchandise in merchandises) {
                var good = merchandise.Type;
                var quantity = Merchandise.IsIndividualUnit(good) ? merchandise.Quantity / 100f : merchandise.Quantity;
                // The GroupNames locale set is used when the flavor option is on. For a quantity
                // of exactly 1 of a good in singularNonStoneGoods, the _Singular key is looked up
                // with flavor on; with flavor off the same Names key is fetched again, so the name
                // doesn't change.
                string groupLocaleSuffix = enableGoodGroupNamesFlavor ? "GroupNames" : "Names";
                var goodName = LocalizationManager.GetTranslation($"{groupLocaleSuffix}/#{good}");
                string singularSuffix = quantity == 1 && enableGoodGroupNamesFlavor && singularNonStoneGoods.Contains(good) ? $"_Singular" : "";
                goodName = quantity == 1 && singularNonStoneGoods.Contains(good) ? LocalizationManager.GetTranslation($"{groupLocaleSuffix}/#{good}{singularSuffix}") : goodName;
    
                // Each item is padded with a space on both sides, so neighbouring items are two
                // spaces apart; Trim removes the outer padding.
                stockText += $"{separator}<sprite name=\"{good}\"> <color=#ffffff><b>{quantity}</b></color> {goodName}{separator}";
            }

            stockEntry.fontSizeMin = stockEntry.fontSizeMax;
            stockEntry.enableWordWrapping = false;
            // With wrapping off, a fixed font size and an auto-sized container, the line widens
            // instead of shrinking or wrapping.
            stockEntry.autoSizeTextContainer = true;
            stockEntry.text = stockText.Trim();
            stockEntry.gameObject.SetActive(value: true);
        }
        
        [HarmonyPatch(typeof(OverlayIndicator), nameof(OverlayIndicator.UpdateDisplay))]
        [HarmonyPrefix]
        public static bool HouseRenderOverlayPatch(ref float value, ref Color color)
        {
            // If the color equals what one of these gradients yields for this value (for bazaar
            // access, for 1 minus the value), the value is flipped before the game's UpdateDisplay
            // runs: 0.3 becomes 0.7. The entertainment branch of RenderTileOverlayPatch passes 1
            // minus coverage with its matching color, so 30 percent coverage arrives as 0.7 and is
            // displayed as 0.3.
            if (color == GlobalAccessor.TilemapRenderSettings.EntertainmentFilterColors.Evaluate(value)
                || color == GlobalAccessor.TilemapRenderSettings.EducationFilterColors.Evaluate(value)
                || color == GlobalAccessor.TilemapRenderSettings.HealthFilterColors.Evaluate(value)
                || color == GlobalAccessor.TilemapRenderSettings.ReligionFilterColors.Evaluate(value)
                || color == GlobalAccessor.TilemapRenderSettings.TaxCoverageFilterColors.Evaluate(value)
                || color == GlobalAccessor.TilemapRenderSettings.BazaarAccessFilterColors.Evaluate(1 - value))
            {
                value = 1 - value;
            }

            return true;
        }

        [HarmonyPatch(typeof(BuildingInfos), "AddSpecialCommentLine")]
        [HarmonyPrefix]
        private static bool BuildingInfosAddSpecialCommentLinePatch(TextMeshProUGUI ____commentLinePrefab)
        {
            // Edits the prefab before the game's method adds a line, so lines created from it keep
            // a fixed font size and wrap.
            ____commentLinePrefab.fontSizeMin = ____commentLinePrefab.fontSizeMax;
            ____commentLinePrefab.enableWordWrapping = true;
            return true;
        }

        [HarmonyPatch(typeof(Building), "GetOverlaysHoverInfosLocale")]
        [HarmonyPrefix]
        public static bool GetOverlaysHoverInfosLocalePrefix(Building __instance, MapGameplay ____mapGameplay, ref float percentage, string localeRoot, int maxLevel, int levelStep)
        {
            // Recomputes the percentage from the live risk and its configured maximum on a 0 to
            // 100 scale. Architect, malaria and disease use 1 minus the ratio, so a higher number
            // means lower risk. Fire risk 30 of a 60 maximum gives 50.
            if (localeRoot == "FireRisk")
                percentage = 100f * __instance.CurrentFireRisk / (float)____mapGameplay.Settings.FireRiskMax;
            else if (localeRoot == "ArchitectRisk")
                percentage = 100f * (1 - __instance.CurrentDamageRisk / (float)____mapGameplay.Settings.CollapsingRiskMax);
            // Crime, malaria and disease values exist only on houses, so these roots are
            // recomputed only for House instances.
            if (__instance is House) {
                House house = (House)__instance;
                if (localeRoot == "PoliceRisk")
                    percentage = 100f * house.CurrentCrimeRisk / (float)____mapGameplay.Settings.CrimeRiskMax;
                else if (localeRoot == "MalariaRisk")
                    percentage = 100f * (1 - house.CurrentMalariaRisk / (float)____mapGameplay.Settings.MalariaRiskMax);
                else if (localeRoot == "DiseaseRisk")
                    percentage = 100f * (1 - house.CurrentDiseaseRisk / (float)____mapGameplay.Settings.DiseaseRiskMax);
            }
                
            // Every path, including roots not recomputed above, is then divided by 100, and
            // anything above 0.9 snaps to 1. Fire risk 57 of 60 gives 95, then 0.95, then 1;
            // exactly 0.9 stays 0.9.
            percentage /= 100f;
            if (percentage > 0.9f) {
                percentage = 1f;
            }

            return true;
        }

        // Add additional information overlay relevant to Malaria & Disease overlay
        [HarmonyPatch(typeof(Building), "GetOverlaysHoverInfosLocale")]
        [HarmonyPostfix]
        public static void GetOverlaysHoverInfosLocalePostfix(Building __instance, ref string __result, string localeRoot)
        {
            // After the game builds the text, a house struck by malaria or plague shows the hit
            // message instead of its risk level.
            if (__instance is House) {
                House house = (House)__instance;
                if (localeRoot == "MalariaRisk" && house.HitByMalaria) {
                    __result = LocalizationManager.GetTermTranslation($"Overlays/MalariaHit");
                } else if (localeRoot == "DiseaseRisk" && house.HitByPlague) {
                    __result = LocalizationManager.GetTermTranslation($"Overlays/DiseaseHit");
                }
            }
             
        }


        // Fix entertainment overlay percentage going beyond 100
        [HarmonyPatch(typeof(House), nameof(House.GetOverallEntertainmentCoveragePercentage))]
        [HarmonyPrefix]
        public static bool HouseGetOverallEntertainmentCoveragePercentagePatch(House __instance, ref float __result, int ____entertainmentAvailable)
        {
            // Replaces the game's method: coverage is the available entertainment capped at 100,
            // so 130 reads as 100.
            __result = Math.Min(____entertainmentAvailable, 100);
            return false;
        }

        [HarmonyPatch(typeof(House), nameof(House.MouseHoverIn))]
        [HarmonyPostfix]
        public static void HouseMouseHoverInPatch(House __instance)
        {
             // The game's hover runs first; the shared helper then replaces the tooltip for the
             // fire and architect overlays.
             BuildingBaseMouseHoverIn(__instance);
        }

        [HarmonyPatch(typeof(UniqueBuilding), nameof(UniqueBuilding.MouseHoverIn))]
        [HarmonyPrefix]
        public static bool UniqueBuildingMouseHoverInPrefix(UniqueBuilding __instance)
        {
            // Clears any tooltip left from earlier before the game's hover runs; the postfix below
            // then adjusts what that hover produced.
            GlobalAccessor.Tooltip.ClearTooltip();
            return true;
        }

        [HarmonyPatch(typeof(UniqueBuilding), nameof(UniqueBuilding.MouseHoverIn))]
        [HarmonyPostfix]
        public static void UniqueBuildingMouseHoverInPatch(UniqueBuilding __instance)
        {
             BuildingBaseMouseHoverIn(__instance);
        }

        private static void BuildingBaseMouseHoverIn(Building building) 
        {
            // The overlay manager is a private field; a building without one is left untouched.
            OverlayManager overlayManager = (OverlayManager)overlayManagerField.GetValue(building);
            if (overlayManager == null) {
                return;
            }

            Tooltip tooltip = GlobalAccessor.Tooltip;
            if (overlayManager.CurrentOverlay == TileOverlay.FireRisk) {
                // Invoking the private locale method by reflection also runs this class's prefix
                // and postfix on it. The line therefore carries the percentage recomputed from
                // live risk values.
                string validPercentageText = (string)getOverlaysHoverInfosLocaleMethod.Invoke(building, new object[] {0, 20, 100, "FireRisk"});
                // The tooltip is cleared first so the recomputed line replaces whatever the game's
                // hover added.
                tooltip.ClearTooltip();
                tooltip.AddLine(validPercentageText);
            } else if (overlayManager.CurrentOverlay == TileOverlay.ArchitectRisk) {
                string validPercentageText = (string)getOverlaysHoverInfosLocaleMethod.Invoke(building, new object[] { 0, 20, 100, "ArchitectRisk" });
                tooltip.ClearTooltip();
                tooltip.AddLine(validPercentageText);
            }

            // Displays only when something is left, which for other overlays may be the game's own
            // hover lines.
            if (!tooltip.IsEmpty) {
                tooltip.DisplayTooltip(null, TooltipRelativePosition.RightBottomOfInfoPanel, onlyClose: true, -1f, -1f, building.gameObject);
            }
        }

        // Flat Mode rendering bug with out of index buildings part
        [HarmonyPatch(typeof(Building), nameof(Building.ChangeBuildingFlatLayer))]
		[HarmonyPrefix]
        public static bool ChangeBuildingFlatLayerPatch(Building __instance, GameObject[] ____buildingParts)
        {
            // Skips the game's flat-layer change when the parts array is missing or any element is
            // null. Unity's null comparison also counts destroyed objects as null.
            bool isValid = true;
            if (____buildingParts != null) {
                foreach (GameObject gameObject in ____buildingParts) {
                    if (gameObject == null) {
                        isValid = false;
                        break;
                    }
                }
            }
            return ____buildingParts != null && isValid;
        }

        private static float GetServicesDaysWithBastOracleOffset(LevelManager levelManager)
        {
            // Halves the active service window when the temple complex is dedicated to Bast and
            // has the oracle upgrade: 12 days becomes 6. That doubles every visit ratio the
            // overlays compute from it.
            float serviceDays = levelManager.ActiveServiceInDays;
            TempleComplex templeComplex = MapGameplay.Instance.TempleComplex;
            if (templeComplex != null && templeComplex.Deity == DeityName.Bast && templeComplex.OracleUpgrade) {
                serviceDays /= 2f;
            }
            return serviceDays;
        }

        [HarmonyPatch(typeof(House), nameof(House.RenderTileOverlay))]
        [HarmonyPrefix]
        public static bool RenderTileOverlayPatch(House __instance, int ____entertainmentAvailable, SpriteRenderer ____spriteRenderer, OverlayManager ____overlayManager, LevelManager ____levelManager, 
            ref TileOverlay ____lastTileOverlay, ref float ____lastOverlayValueRendered, ref bool ____lastWellAccess, OverlayIndicator ____overlayIndicator)
        {
            // Takes over rendering for the entertainment, magistrate-access and water-supply
            // overlays by returning false. For every other overlay, or without a sprite renderer
            // or overlay manager, the game's method runs.
            bool result = true;
            if (____spriteRenderer != null && ____overlayManager != null && ____overlayManager.CurrentOverlay == TileOverlay.Entertainment) {
                result = false;
                // Coverage is capped at 100 and inverted, so 40 available gives a value of 0.6.
                float value = 1f - Math.Min(____entertainmentAvailable, 100) / 100f;
                Color color = GlobalAccessor.TilemapRenderSettings.EntertainmentFilterColors.Evaluate(value);
                // The last overlay and value act as a cache. The mask color and indicator change
                // only when either one differs, and both are stored first, so repeated calls with
                // the same state do nothing.
                if (____lastTileOverlay != ____overlayManager.CurrentOverlay || ____lastOverlayValueRendered != value) {
                    ____lastTileOverlay = ____overlayManager.CurrentOverlay;
                    ____lastOverlayValueRendered = value;
                    __instance.SetBuildingMaskColor(color);
                    ____overlayIndicator.UpdateDisplay(value, color);
                }
            } else if (____spriteRenderer != null && ____overlayManager != null && ____overlayManager.CurrentOverlay == TileOverlay.MagistrateAccess) {
                result = false;
                float serviceDays = GetServicesDaysWithBastOracleOffset(____levelManager);
                // Ratio of the count at index 12 of DaySinceWalkerVisited to the service window.
                // The indicator gets it inverted: 3 of 12 days gives 0.25 for the color and 0.75
                // for the indicator.
                float magistrateValue = __instance.DaySinceWalkerVisited[12] / serviceDays;
                Color magistrateColor = GlobalAccessor.TilemapRenderSettings.MagistrateFilterColors.Evaluate(magistrateValue);
                if (____lastTileOverlay != ____overlayManager.CurrentOverlay || ____lastOverlayValueRendered != magistrateValue) {
                    ____lastTileOverlay = ____overlayManager.CurrentOverlay;
                    ____lastOverlayValueRendered = magistrateValue;
                    __instance.SetBuildingMaskColor(magistrateColor);
                    ____overlayIndicator.UpdateDisplay(1f - magistrateValue, magistrateColor);
                }
            } else if (____spriteRenderer != null && ____overlayManager != null && ____overlayManager.CurrentOverlay == TileOverlay.WaterSupply) {
                result = false;
                float serviceDays = GetServicesDaysWithBastOracleOffset(____levelManager);
                // A supplied house gets 1 minus the visit ratio, so 3 of 12 days gives 0.75; an
                // unsupplied house gets 0. Well access comes from a private getter and is part of
                // the cache check, so a change in it alone triggers a redraw.
                float waterValue = __instance.IsWaterSupplied ? (1f - __instance.DaySinceWalkerVisited[27] / serviceDays) : 0f;
                bool hasWellAccess = (bool)getWellAccessMethod.Invoke(__instance, new object[] { });
                if (____lastTileOverlay != ____overlayManager.CurrentOverlay || ____lastOverlayValueRendered != waterValue || ____lastWellAccess != hasWellAccess) {
                    ____lastTileOverlay = ____overlayManager.CurrentOverlay;
                    ____lastOverlayValueRendered = waterValue;
                    ____lastWellAccess = hasWellAccess;
                    Color waterColor = Color.white;
                    // Supplied houses, and houses with neither supply nor a well, use the water
                    // gradient at 1 minus the value. Only a house with well access and no supply
                    // gets the dedicated well color.
                    if (__instance.IsWaterSupplied || !hasWellAccess) {
                        waterColor = GlobalAccessor.TilemapRenderSettings.WaterFilterColors.Evaluate(1f - waterValue);
                    } else if (hasWellAccess && !__instance.IsWaterSupplied) {
                        waterColor = GlobalAccessor.TilemapRenderSettings.WellColor;
                    }

                    __instance.SetBuildingMaskColor(waterColor);
                    // The indicator shows the supply value, 1 for well-only access, or 0 for no
                    // access.
                    ____overlayIndicator.UpdateDisplay(__instance.IsWaterSupplied ? waterValue : (hasWellAccess ? 1f : 0f), waterColor);
                }
            }
            return result;
        }


        /** 
         * Access levels below 3 percent are shown as no access.
         */ 
        [HarmonyPatch(typeof(House), nameof(House.GetAccessLevelLocale))]
        [HarmonyPostfix]
        public static void HouseGetAccessLevelLocalePatch(float percentage, string localeRoot, ref string __result)
        {
            if (percentage < 3) {
                __result = LocalizationManager.GetTermTranslation($"Overlays/{localeRoot}_None");
            }
        }

        [HarmonyPatch(typeof(MonumentInfos), "RefreshMonument")]
        [HarmonyPrefix]
        private static bool RefreshMonumentPrefix(TextMeshProUGUI ___m_ContentTextModel)
        {
            // Runs before every monument refresh so the content text model wraps and is centered
            // before the game's method uses it.
            ___m_ContentTextModel.enableWordWrapping = true;
            ___m_ContentTextModel.alignment = TextAlignmentOptions.Center;
            return true;
        }

        [HarmonyPatch(typeof(StorageOrdersUI), nameof(StorageOrdersUI.UpdateWorkerDisplay))]
        [HarmonyPatch(typeof(BazaarOrdersUI), nameof(BazaarOrdersUI.UpdateWorkerDisplay))]
        [HarmonyPostfix]
        private static void UpdateWorkerDisplayPatch(InteractiveBuilding ____currentBuilding, TextMeshProUGUI ____walkerCommentText)
        {
            // Warehouse and Wharf carriers
            if (____currentBuilding is StorageBuilding || ____currentBuilding is DockBuilding) {
                // Reads the private set of walkers this building spawned. The first carrier found
                // decides the state and the loop stops; HashSet order is unspecified, so with
                // several carriers any one of them may decide.
                HashSet<WalkerBehavior> spawnedWalkers = (HashSet<WalkerBehavior>)____currentBuilding.GetType().GetField("_spawnedWalkers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(____currentBuilding);
                // Stays "In" when no carrier is out.
                string deliveryManState = "DeliveryManIn";
                foreach (WalkerBehavior walker in spawnedWalkers) {
                    if (walker is CarrierBehavior) {
                        CarrierBehavior carrier = (CarrierBehavior)walker;
                        // A returning carrier reads Back, one fetching from storage
                        // (GettingMaximumFromStorage above 0) reads Get, and any other reads Out.
                        if ((bool)(carrier.GetType().GetField("_returning", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(carrier))) {
                            deliveryManState = "DeliveryManBack";
                        }
                        else if (carrier.GettingMaximumFromStorage > 0) {
                            deliveryManState = "DeliveryManGet";
                        }
                        else {
                            deliveryManState = "DeliveryManOut";
                        }
                        break;
                    }
                }

                // The delivery text is shown only when the building has enough staff; otherwise
                // the comment is cleared.
                if (____currentBuilding.HasSufficientStaff) {
                    ____walkerCommentText.text = LocalizationManager.GetTranslation($"Buildings/#Storage_" + deliveryManState);
                } else {
                    ____walkerCommentText.text = string.Empty;
                }
            }
        }

        [HarmonyPatch(typeof(BuildingInfos), "Refresh")]
        [HarmonyPostfix]
        public static void BuildingInfosDeliveryManPatch(Building building, TextMeshProUGUI ____workerInOutCommentText)
        {
            // Production and gatherer buildings other than dye works and flax farms show a
            // delivery state. The two excluded types fall through to the generic worker text
            // below.
            if ((building is ProductionBuilding || building is GathererBuilding)) {
                if (building.Type != BuildingType.DyeWorks && building.Type != BuildingType.FlaxFarm) {
                    InteractiveBuilding interactiveBuilding = (InteractiveBuilding)building;
                    // Without enough staff the text is left as the game set it.
                    if (!interactiveBuilding.HasSufficientStaff) {
                        return;
                    }

                    CarrierBehavior carrierBehavior = interactiveBuilding.DeliveryWalker;
                    // Gatherers whose main delivery walker is absent fall back to the hide
                    // delivery walker.
                    if (carrierBehavior == null && building is GathererBuilding) {
                        carrierBehavior = ((GathererBuilding)building).HideDeliveryWalker;
                    }
                    string text = string.Empty;
        
                    // No carrier means In. A carrier holding a delivery above 0 means Out. Any
                    // other carrier means Back.
                    if (carrierBehavior == null) {
                        text = LocalizationManager.GetTranslation($"Buildings/#Storage_DeliveryManIn");
                    } else if (carrierBehavior.Delivery != null && carrierBehavior.Delivery.Quantity > 0f) {
                        text = LocalizationManager.GetTranslation($"Buildings/#Storage_DeliveryManOut");
                    } else {
                        text = LocalizationManager.GetTranslation($"Buildings/#Storage_DeliveryManBack");
                    }

                    ____workerInOutCommentText.text = text;
                    ____workerInOutCommentText.gameObject.SetActive(value: true);
                    return;
                }
            } 
            
            // Other interactive buildings, forts excepted, get the walker in or out text, but only
            // when staffed and when the in-locale is non-empty.
            if (building is InteractiveBuilding && !(building is Fort)) {
                InteractiveBuilding interactiveBuilding = (InteractiveBuilding)building;
                if ((string)interactiveBuilding.WorkerIsInLocale != string.Empty && interactiveBuilding.HasSufficientStaff) {
                    TextMeshProUGUI comment = ____workerInOutCommentText;
                    comment.text = (string)(interactiveBuilding.IsWalkerOut ? interactiveBuilding.WorkerIsOutLocale : interactiveBuilding.WorkerIsInLocale);
                    comment.gameObject.SetActive(value: true);
                }
            }
        }

        [HarmonyPatch(typeof(BuildingInfos), "Start")]
        [HarmonyPostfix]
        private static void BuildingInfosStartPatch(BuildingInfos __instance, Button ____buildAltarButton, Button ____buildOracleButton)
        {
            // The game's listeners are replaced. A button buys its upgrade only if the complex
            // exists, that upgrade isn't built yet and the treasury is above −5000. The cost is
            // deducted and added to this year's construction spending, the upgrade is applied, and
            // the panel is refreshed through the private Refresh.
            ____buildAltarButton.onClick.RemoveAllListeners();
            ____buildAltarButton.onClick.AddListener(() => {
                MapGameplay mapGameplay = MapGameplay.Instance;
                TempleComplex templeComplex = MapGameplay.Instance.TempleComplex;
                if (templeComplex != null && !templeComplex.AltarUpgrade && mapGameplay.Treasury > -5000) {
                    mapGameplay.ChangeTreasury(-templeComplex.UpgradeCost);
                    GlobalAccessor.Level.ThisYearTreasuryData.Construction += templeComplex.UpgradeCost;
                    templeComplex.UpgradeAltar();
                    __instance.GetType().GetMethod("Refresh", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(__instance, new object[] { templeComplex });
                }
            });

            ____buildOracleButton.onClick.RemoveAllListeners();
            ____buildOracleButton.onClick.AddListener(() => {
                MapGameplay mapGameplay = MapGameplay.Instance;
                TempleComplex templeComplex = MapGameplay.Instance.TempleComplex;
                if (templeComplex != null && !templeComplex.OracleUpgrade && mapGameplay.Treasury > -5000) {
                    mapGameplay.ChangeTreasury(-templeComplex.UpgradeCost);
                    GlobalAccessor.Level.ThisYearTreasuryData.Construction += templeComplex.UpgradeCost;
                    templeComplex.UpgradeOracle();
                    __instance.GetType().GetMethod("Refresh", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(__instance, new object[] { templeComplex });
                }
            });
        }

        [HarmonyPatch(typeof(MonumentInfos), "GetProgressionText")]
        [HarmonyPostfix]
        private static void GetProgressionTextPostfix(ref string __result)
        {
            if (!string.IsNullOrEmpty(__result)) {
                // The template still holds its placeholder, so the markup goes in before
                // formatting: "{0}% done" becomes "<color=#ffffff><b>{0}%</b></color> done". A
                // template without the exact "{0}%" is left unchanged.
                __result = __result.Replace("{0}%", "<color=#ffffff><b>{0}%</b></color>");
            }
        }

        [HarmonyPatch(typeof(BuildingInfos), "Refresh")]
        [HarmonyPostfix]
        private static void BuildingInfosProductionBuildingsRefreshPatch(BuildingInfos __instance, Building building, ref TextMeshProUGUI ____workforceCommentText, TextMeshProUGUI ____buildingDescription,
            TextMeshProUGUI ____vaultPalaceText, I2.Loc.LocalizedString ____vaultContentLocale, GameObject ____workforceCommentContainer, GameObject ____specialCommentsContainer,
            ref bool ____hasSpecialComment, GameObject ____commentSectionContainer)
        {
            // Each building kind below rewrites the panel's comment texts after the game's
            // refresh; only the first matching branch runs. The farm and vault adjustments after
            // the chain apply to every building.
            if (building is ShipwrightBuilding) {
                ShipwrightBuilding shipwright = (ShipwrightBuilding)building;
                string workforceSuffix = string.Empty;
                string woodSuffix = string.Empty;
                // The shipwright lacks wood when its Wood stock is under 100.
                bool lacksWood = shipwright.Stocks.FirstOrDefault((Merchandise m) => m.Type == Good.Wood).Quantity < 100f;

                // Unstaffed gives workers_0 only. With no target wharf: wharf_unreachable if any
                // stored wharf needs a ship, else idle, plus an idle no-wood line. A target that
                // needs wood gives working, or only the working no-wood line when short. Any other
                // case gives working.
                if (!shipwright.HasSufficientStaff) {
                    workforceSuffix = "_workers_0";
                } else if (shipwright.TargetWharf == null) {
                    workforceSuffix = GlobalAccessor.Level.GetStoredBuildings<WharfBuilding>(true).Count((WharfBuilding w) => w.NeedShip) > 0 ? "_wharf_unreachable" : "_idle";
                    woodSuffix = lacksWood ? "_idle_nowood" : string.Empty;
                } else if (shipwright.TargetWharf.RequireWood) {
                    workforceSuffix = lacksWood ? string.Empty : "_working";
                    woodSuffix = lacksWood ? "_working_nowood" : string.Empty;
                } else {
                    workforceSuffix = "_working";
                }

                string localeRoot = "Buildings/#" + building.LocaleTypeName;
                string workforceText = workforceSuffix != string.Empty ? LocalizationManager.GetTranslation(localeRoot + workforceSuffix) : string.Empty;
                string woodText = woodSuffix != string.Empty ? LocalizationManager.GetTranslation(localeRoot + woodSuffix) : string.Empty;
                // Both texts share one comment joined by a newline; Trim drops the newline when
                // either part is empty.
                ____workforceCommentText.text = (workforceText + "\n" + woodText).Trim();
                ____workforceCommentContainer.SetActive(true);
            } else if (building is FerryLandingBuilding) {
                ____buildingDescription.text = LocalizationManager.GetTranslation("Buildings/#FerryLanding_tooltip");
            } else if (building is MeadowFarmBuilding) {
                MeadowFarmBuilding meadowFarm = (MeadowFarmBuilding)building;
                int currentMonth = TimeManager.Instance.CurrentMonth;
                string nextHarvestMonth = "";
                int nextHarvestOffset = int.MaxValue;

                // Picks the next harvest. Positive offsets (later this year) beat negative ones
                // and the smallest positive wins. Among negatives the most negative, the earliest
                // month after the year wraps, wins. Offset 0, the current month, is kept only if
                // no other month exists. With month 4 and harvests 2, 6, 9, offsets −2, 2, 5: 2
                // replaces −2, 5 is farther, so month 6 is chosen.
                foreach (Month harvestMonth in meadowFarm.HarvestMonths) {
                    int offset = (int)harvestMonth - currentMonth;
                    bool hasCandidate = nextHarvestOffset != int.MaxValue && nextHarvestOffset != 0;
                    bool sameSign = Mathf.Sign(nextHarvestOffset) == Mathf.Sign(offset);
                    bool isFartherAway = offset == 0 || (sameSign ? offset > nextHarvestOffset : offset < nextHarvestOffset);
                    if (!hasCandidate || !isFartherAway) {
                        nextHarvestMonth = harvestMonth.ToString("F");
                        nextHarvestOffset = offset;
                    }
                }

                // The month name is translated from its enum name under Menu/#. Every lowercase
                // "s" is removed from the farming type name, not only a trailing one, before
                // building the harvest key; the Month parameter is then substituted into the text.
                string monthName = LocalizationManager.GetTranslation("Menu/#" + nextHarvestMonth);
                string farmingType = meadowFarm.FarmingType.ToString().Replace("s", "");
                string harvestText = LocalizationManager.GetTranslation("Buildings/#" + farmingType + "Farm_harvest");
                LocalizationManager.ApplyLocalizationParams(ref harvestText, new Dictionary<string, object>() { { "Month", monthName } }, true);
                // Written to the last child of the special-comments container, which must already
                // have a child with a TextMeshProUGUI.
                ____specialCommentsContainer.transform.GetChild(____specialCommentsContainer.transform.childCount - 1).GetComponent<TextMeshProUGUI>().text = harvestText;
            } else if (building is RecruiterBuilding) {
                RecruiterBuilding recruiter = (RecruiterBuilding)building;
                // No staff gives workers_0. Staff but no target fort or tower (private fields read
                // by reflection) gives notneeded. Otherwise a total stock under 100 adds _nostock,
                // and the integer staffing percentage picks the workers suffix: 3 of 8 staff is
                // 37, so _workers_33.
                int currentStaffing = recruiter.CurrentStaffing;
                string stockSuffix = "";
                string workersSuffix = "_workers_0";

                if (currentStaffing > 0) {
                    Fort targetFort = (Fort)recruiter.GetType().GetField("TargetFort", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(recruiter);
                    Tower targetTower = (Tower)recruiter.GetType().GetField("TargetTower", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(recruiter);
                    if (targetFort == null && targetTower == null) {
                        workersSuffix = "_notneeded";
                    } else {
                        stockSuffix = recruiter.Stocks.Sum((Merchandise m) => m.Quantity) >= 100f ? "" : "_nostock";
                        int staffingPercentage = currentStaffing * 100 / recruiter.MaxStaff;
                        if (staffingPercentage < 25) {
                            workersSuffix = "_workers_1";
                        } else if (staffingPercentage < 50) {
                            workersSuffix = "_workers_33";
                        } else if (staffingPercentage < 100) {
                            workersSuffix = "_workers_66";
                        } else {
                            workersSuffix = "_workers_100";
                        }
                    }
                }

                // Suffixes are appended stock first, then workers, e.g. "_nostock_workers_66".
                ____workforceCommentText.text = LocalizationManager.GetTranslation("Buildings/#" + building.LocaleTypeName + stockSuffix + workersSuffix);
                ____workforceCommentContainer.SetActive(true);
            } else if (building is Tower) {
                Tower tower = (Tower)building;
                string towerLocale = "Buildings/#Tower_";
                // Zero or negative staffing gives workers_0; a staffed tower with a sentry gives
                // workers_1; a staffed tower without one gives NoSentry.
                if (tower.CurrentStaffing <= 0) {
                    towerLocale += "workers_0";
                } else if (tower.HasSentry) {
                    towerLocale += "workers_1";
                } else {
                    towerLocale += "NoSentry";
                }

                ____workforceCommentText.text = LocalizationManager.GetTranslation(towerLocale);
                ____workforceCommentContainer.SetActive(true);
            } else if (building is ProductionBuilding) {
                ProductionBuilding productionBuilding = building as ProductionBuilding;
                // The production text changes only when the player deactivated the building and
                // its produced good is in the disabled goods set.
                if (productionBuilding.DesactivationByPlayer && CommerceManager.Instance.DisableGoods.Contains(productionBuilding.ProducedGood)) {
                    ____workforceCommentText.text = LocalizationManager.GetTranslation("Buildings/#" + productionBuilding.LocaleTypeName + "_disabled");
                }
            } else if (building is StageBuilding) {
                StageBuilding stage = (StageBuilding)building;
                if (stage.IsWorkReady) {
                    // A stage has no shows when none of the performers its type hosts is on stage.
                    // The booth checks jugglers, the bandstand adds musicians, and the pavilion
                    // adds dancers; other stage types never count as showless.
                    bool noShows = (stage.Type == BuildingType.Booth && !stage.Performers[WalkerType.Juggler].OnStage)
                        || (stage.Type == BuildingType.Bandstand && !stage.Performers[WalkerType.Juggler].OnStage && !stage.Performers[WalkerType.Musician].OnStage)
                        || (stage.Type == BuildingType.Pavilion && !stage.Performers[WalkerType.Juggler].OnStage && !stage.Performers[WalkerType.Musician].OnStage && !stage.Performers[WalkerType.Dancer].OnStage);
                    if (noShows) {
                        // Calling the private AddSpecialCommentLine by reflection also goes
                        // through this class's prefix on it, which sets the line font size and
                        // wrapping.
                        __instance.GetType().GetMethod("AddSpecialCommentLine", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(__instance, new object[] { stage.Locales.NoShows.ToString() });
                    }
                }

                // ____hasSpecialComment is a ref to the panel field, so it reflects any change
                // made during the call above.
                ____commentSectionContainer.SetActive(____hasSpecialComment);
                ____specialCommentsContainer.SetActive(____hasSpecialComment);
            } else if (building is InteractiveBuilding) {
                InteractiveBuilding interactiveBuilding = building as InteractiveBuilding;
                switch (interactiveBuilding.Type)
                {
                    case BuildingType.Mortuary:
                    case BuildingType.SenetHouse: {
                        // A staffed building with empty stock shows no workforce line and reveals
                        // the special comments instead; otherwise the text is workers_1 or
                        // workers_0.
                        string workersSuffix = interactiveBuilding.HasSufficientStaff ? "_workers_1" : "_workers_0";
                        bool hasEmptyStock = interactiveBuilding.HasSufficientStaff && interactiveBuilding.HasEmptyStock;
                        workersSuffix = hasEmptyStock ? string.Empty : workersSuffix;
                        if (workersSuffix != string.Empty) {
                            ____workforceCommentText.text = LocalizationManager.GetTranslation("Buildings/#" + building.LocaleTypeName + workersSuffix);
                            ____workforceCommentContainer.SetActive(true);
                        }
                        ____specialCommentsContainer.SetActive(hasEmptyStock);
                        break;
                    }
                    case BuildingType.Zoo: {
                        string localeRoot = "Buildings/#" + building.LocaleTypeName;
                        // Unstaffed text alternates between the two no-worker keys: CurrentDay / 8
                        // % 2 is 0 for days 0 to 7, 1 for days 8 to 15, and 0 again for days 16 to
                        // 23.
                        string workersSuffix = interactiveBuilding.HasSufficientStaff ? "_workers_1" : noWorkersSuffixes[TimeManager.Instance.CurrentDay / 8 % 2];
                        bool noGameMeat = false;
                        bool noStraw = false;
                        // A straw or game meat entry at 0 or below marks that stock as empty.
                        foreach (Merchandise merchandise in interactiveBuilding.Stocks) {
                            if (merchandise.Type == Good.Straw && merchandise.Quantity <= 0f) {
                                noStraw = true;
                            }
                            if (merchandise.Type == Good.GameMeat && merchandise.Quantity <= 0f) {
                                noGameMeat = true;
                            }
                        }

                        string workersText = LocalizationManager.GetTranslation(localeRoot + workersSuffix);
                        string gameMeatText = noGameMeat && interactiveBuilding.HasSufficientStaff ? LocalizationManager.GetTranslation(localeRoot + "_stock_gamemeat_0") : string.Empty;
                        string strawText = noStraw && interactiveBuilding.HasSufficientStaff ? LocalizationManager.GetTranslation(localeRoot + "_stock_straw_0") : string.Empty;
                        // Stock warnings, shown only when staffed, replace the workers text. When
                        // both apply, game meat comes first and straw goes on the next line.
                        string commentText = workersText;
                        if (strawText != string.Empty || gameMeatText != string.Empty) {
                            commentText = (gameMeatText + "\n" + strawText).Trim();
                        }

                        ____workforceCommentText.text = commentText;
                        ____workforceCommentContainer.SetActive(true);
                        break;
                    }
                    case BuildingType.PoliceStation:
                    case BuildingType.Courthouse: {
                        // Police stations and courthouses show only workers_1 or workers_0,
                        // depending on staffing.
                        string workersSuffix = interactiveBuilding.HasSufficientStaff ? "_workers_1" : "_workers_0";
                        ____workforceCommentText.text = LocalizationManager.GetTranslation("Buildings/#" + building.LocaleTypeName + workersSuffix);
                        ____workforceCommentContainer.SetActive(true);
                        break;
                    }
                }
            }

            // Farms always show their special comments, whichever branch above ran.
            if (building is MeadowFarmBuilding || building is NileFarmBuilding) {
                ____specialCommentsContainer.SetActive(true);
            }

            // While the treasury is negative, palace and mansion vault text is formatted with 0
            // instead of the game's figure.
            if (MapGameplay.Instance.Treasury < 0 && vaultBuildingTypes.Contains(building.Type)) {
                ____vaultPalaceText.text = string.Format((string)____vaultContentLocale, TextInfosHelper.FormatWhiteNumbers(0));
            }
        }

        [HarmonyPatch(typeof(BuildingInfos), "Refresh")]
        [HarmonyPostfix]
        private static void BuildingInfosTempleComplexRefreshPatch(BuildingInfos __instance, Building building, Button ____buildAltarButton, Button ____buildOracleButton,
            TextMeshProUGUI ____altarBuildCostText, TextMeshProUGUI ____oracleBuildCostText, MapGameplay ____mapGameplay, Building ____currentBuilding)
        {
            if (building is TempleComplex) {
                TempleComplex templeComplex = (TempleComplex)building;
                // Uses the same −5000 treasury test as the click handlers set up in
                // BuildingInfosStartPatch. Cost labels are filled only for upgrades not yet built.
                bool treasuryHasSufficientCoin = ____mapGameplay.Treasury > -5000;
              
                ____buildAltarButton.interactable = !templeComplex.AltarUpgrade & treasuryHasSufficientCoin;
                ____buildOracleButton.interactable = !templeComplex.OracleUpgrade & treasuryHasSufficientCoin;

                if (!templeComplex.AltarUpgrade) {
                    ____altarBuildCostText.text = string.Format(LocalizationManager.GetTranslation($"Buildings/Altar_button"), templeComplex.UpgradeCost);
                }
                
                if (!templeComplex.OracleUpgrade) {
                    ____oracleBuildCostText.text = string.Format(LocalizationManager.GetTranslation($"Buildings/Oracle_button"), templeComplex.UpgradeCost);
                }
            }
        }

        [HarmonyPatch(typeof(StorageOrdersUI), "UpdateGoodEntry")]
        [HarmonyPatch(typeof(BazaarOrdersUI), "UpdateGoodEntry")]
        [HarmonyPostfix]
        private static void UpdateGoodEntryPatch(Good good, Dictionary<Good, ResourceEntry> ____entryPerGood)
        {
            // Goods without an entry are skipped. Otherwise the name text gets a fixed size and no
            // wrapping, and the good's sprite is placed in front of its translated name.
            if (____entryPerGood.ContainsKey(good)) {
                ResourceEntry resourceEntry = ____entryPerGood[good];
                resourceEntry.ResourceName.enableWordWrapping = false;
                resourceEntry.ResourceName.fontSizeMin = resourceEntry.ResourceName.fontSizeMax;
                resourceEntry.ResourceName.text = $"<sprite name=\"{good}\">" + LocalizationManager.GetTranslation($"Names/#{good}");
            }
        }

        [HarmonyPatch(typeof(Building), "Initialize")]
        [HarmonyPostfix]
        public static void BuildingInitializePatch(Building __instance)
        {
            // Big statues at rotation 1 or 2 need the statue offset. During deserialization the
            // whole building is shifted by it. In every case the FlatMode_3x3 child is set to the
            // negated offset, so its net position ignores the shift.
            if (__instance.Type == BuildingType.StatueBig && (__instance.RotationIndex == 1 || __instance.RotationIndex == 2)) {
                if (GlobalAccessor.DeserializationStep) {
                    __instance.gameObject.transform.localPosition += statueOffsetPosition;
                }

                Transform modePivot = __instance.gameObject.transform.Find("FlatMode_3x3");
                modePivot.localPosition = new Vector3(-statueOffsetPosition.x, -statueOffsetPosition.y, modePivot.localPosition.z);
            }
        }

        [HarmonyPatch(typeof(ABaseLevelManager), "BuildMode_RecomputePreview")]
        [HarmonyPostfix]
        public static void MapGameplayUpdateNextRotationForPreviewPatch(object ____buildContext)
        {
            // The build context's type isn't referenced directly, so its CurrentType,
            // RotationIndex, MainPreview and PreviewBuilding fields are read by reflection.
            // Nothing happens without a context.
            if (____buildContext == null) {
                return;
            }

            if ((BuildingType)____buildContext.GetType().GetField("CurrentType").GetValue(____buildContext) == BuildingType.StatueBig) {
                int rotationIndex = (int)____buildContext.GetType().GetField("RotationIndex").GetValue(____buildContext);
                if (rotationIndex == 1 || rotationIndex == 2) {
                    object mainPreview = ____buildContext.GetType().GetField("MainPreview").GetValue(____buildContext);
                    Building previewBuilding = (Building)mainPreview.GetType().GetField("PreviewBuilding").GetValue(mainPreview);
                    Vector3 previewPosition = previewBuilding.gameObject.transform.localPosition;
                    // A position different from the stored one means the preview was placed again
                    // without the offset, so the offset is added and the shifted position stored.
                    // On the next recompute at the same spot the positions match, and the offset
                    // isn't added twice.
                    if (previousStatuePosition != previewPosition) {
                        previewBuilding.gameObject.transform.localPosition += statueOffsetPosition;
                        previousStatuePosition = previewBuilding.gameObject.transform.localPosition;
                    }
                    return;
                }

                // Rotations 0 and 3 clear the stored position, so turning back to 1 or 2 applies
                // the offset again.
                previousStatuePosition = Vector3.zero;
            }
        }

        [HarmonyPatch(typeof(MonumentInfos), "RefreshMonument")]
        [HarmonyPostfix]
        private static void RefreshMonumentPostfix(TextMeshProUGUI ___m_FinishedText, GameObject ____BurialGoodsLayout)
        {
            // Wrapping and centering are set after the refresh so the finished text keeps them.
            ___m_FinishedText.enableWordWrapping = true;
            ___m_FinishedText.alignment = TextAlignmentOptions.Center;

            // An active burial goods layout is hidden when the level's win condition lists no
            // burial goods; an inactive layout is left as it is.
            if (____BurialGoodsLayout.activeSelf) {
                ____BurialGoodsLayout.SetActive(GlobalAccessor.Level.WinCondition.BurialGoods.Count > 0);
            }
        }

        [HarmonyPatch(typeof(MonumentInfos), "GetPyramidGoodStored")]
        [HarmonyPrefix]
        private static bool GetPyramidGoodStoredPatch(MonumentInfos __instance, List<Good> a_goodsRequired, ref string __result)
        {
            // Replaces the game's method and returns the first non-empty GetGoodStored text, in
            // the order of the required goods. If all are empty, __result keeps Harmony's default
            // value.
            foreach (Good good in a_goodsRequired) {
                string result = (string)__instance.GetType().GetMethod("GetGoodStored", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(__instance, new object[] {good});
                if (!string.IsNullOrEmpty(result)) {
                    __result = result;
                    break;
                }
            }
            return false;
        }

        [HarmonyPatch(typeof(RoadAccessChecker), nameof(RoadAccessChecker.HasRoadAccess))]
        [HarmonyPostfix]
        public static void FestivalSquareHasRoadAccessPatch(Building building, ref bool __result)
        {
            // A festival square always reports road access, whatever the game's check returned.
            if (building.Type == BuildingType.FestivalSquare) {
                __result = true;
            }
        }

        [HarmonyPatch(typeof(MapGameplay), "IsFlatModeCompatible")]
        [HarmonyPostfix]
        public static void MapGameplayIsFlatModeCompatiblePatch(ref bool __result)
        {
            // With no modifier configured, the game's answer stands. Otherwise flat mode is
            // compatible only while the key is held and the game also allows it.
            __result = flatModeKeyCode != KeyCode.None ? Input.GetKey(flatModeKeyCode) && __result : __result;
        }

        [HarmonyPatch(typeof(House), nameof(House.FoodGoods), MethodType.Getter)]
        [HarmonyPrefix]
        public static bool HouseFoodGoodsPatch(Dictionary<Good, Merchandise> ____larder, ref IEnumerable<Merchandise> __result) 
        {
            // The three getters are replaced. Each list is rebuilt from the house's private
            // dictionary in the fixed order set up in Awake.
            __result = PopulateHouseGoodsFrom(____larder, foodTypesOrder);
            return false;
        }

        [HarmonyPatch(typeof(House), nameof(House.Goods), MethodType.Getter)]
        [HarmonyPrefix]
        public static bool HouseGoodsPatch(Dictionary<Good, Merchandise> ____stock, ref IEnumerable<Merchandise> __result) 
        {
            __result = PopulateHouseGoodsFrom(____stock, goodTypesOrder);
            return false;
        }

        [HarmonyPatch(typeof(House), nameof(House.LuxuryGoods), MethodType.Getter)]
        [HarmonyPrefix]
        public static bool HouseLuxuryGoodsPatch(Dictionary<Good, Merchandise> ____luxuryGoods, ref IEnumerable<Merchandise> __result) 
        {
            __result = PopulateHouseGoodsFrom(____luxuryGoods, luxuryTypesOrder);
            return false;
        }

        /// <summary>
        /// Walks the order list and keeps goods available in the current level. It reads the stored
        /// quantity, or 0 when absent, and includes zero amounts only with ShowEmptyHouseGoods.
        /// Each entry is a new Merchandise, so callers receive copies rather than the house's own
        /// objects.
        /// </summary>
        private static List<Merchandise> PopulateHouseGoodsFrom(Dictionary<Good, Merchandise> stock, List<Good> goodTypesOrder)
        {
            List<Merchandise> result = new List<Merchandise>();
            var mapGameplay = GlobalAccessor.Level;
            foreach (var item in goodTypesOrder) {
                if (mapGameplay.AvailableGoods.Contains(item)) {
                    float goodQuantity = stock.ContainsKey(item) ? stock[item].Quantity : 0f;
                    if (goodQuantity > 0 || showEmptyHouseGoods) {
                        result.Add(new Merchandise(item, goodQuantity, 0u));
                    }
                }
            }

            return result;
        }

        [HarmonyPatch(typeof(MonumentInfos), "GetNoWorkCamp")]
        [HarmonyPrefix]
        private static bool GetNoWorkCampPatch(MonumentInfos __instance, Dictionary<EGuildType, int> a_workersNeeded)
        {
            // Before the game's method runs, the mason entry is removed from the caller's
            // dictionary for the base stepped, bent and plain pyramid types. It stays removed for
            // the game's method and for anything that reads the dictionary afterwards.
            Monument monument = (Monument)__instance.GetType().GetMethod("get_Monument", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(__instance, new object[] {});
            if (monument.Type == BuildingType.SteppedPyramid || monument.Type == BuildingType.BentPyramid || monument.Type == BuildingType.Pyramid) {
                if (a_workersNeeded.ContainsKey(EGuildType.Mason)) {
                    a_workersNeeded.Remove(EGuildType.Mason);
                }
            }

            return true;
        }

        [HarmonyPatch(typeof(MapGameplay), "Update_SelectionFlow")]
        [HarmonyPostfix]
        static void RotateHousePatch(StaggeredCellCoord ____currMouseCoord)
        {
            // Runs after each selection-flow update. Clicks over UI, while controls are locked, or
            // with the option off are ignored.
            if (EventSystem.current.IsPointerOverGameObject() || ControlsHelper.Locked) {
                return;
            }

            if (!alwaysAllowBuildingRotation) {
                return;
            }

            // Check for Shift + Middle Click
            if (Input.GetKey(KeyCode.LeftShift) && MouseHelper.GetMouseButtonPressed(GlobalAccessor.s_MiddleClick, false)) {
                // Only left Shift with a middle-click press triggers a change. The whole action
                // sits in a try block, so any failure is logged instead of escaping the update.
                try {
                    Cell clickedCell = GlobalAccessor.Level.GetCell(____currMouseCoord);
                    if (clickedCell != null && clickedCell.HasBuilding) {
                        if (clickedCell.Building.Type == BuildingType.DwellingPart1x1) {
                            House house = (House)clickedCell.Building;
                            
                            // The variation count is 4 for size-1 houses above level 0 and for
                            // size-2 houses at large domicilium tiers 1 to 4. It is 2 for size 3
                            // and up and for size-2 houses below tier 1, and 1 otherwise.
                            int variationCount = 1;
                            if (house.Size == 1 && house.CurrentHouseLevel > 0 || house.Size == 2 && house.CurrentHouseLevel >= HouseLevel.LargeDomiciliumT1 && house.CurrentHouseLevel <= HouseLevel.LargeDomiciliumT4) {
                                variationCount = 4;
                            } else if (house.Size >= 3 || house.Size == 2 && house.CurrentHouseLevel < HouseLevel.LargeDomiciliumT1) {
                                variationCount = 2;
                            }

                            string variation = (string)houseVariationField.GetValue(house);
                            // Only the last character of the variation name is parsed, then
                            // advanced modulo the count. "v3" with 4 variations gives "v0", "v1"
                            // with 2 gives "v0", and with a count of 1 every house becomes "v0".
                            int currentVariation = (Convert.ToInt32(variation.Substring(variation.Length - 1)) + 1) % variationCount;
                            
                            houseVariationField.SetValue(house, $"v{currentVariation}");
                            house.ResfreshHouseDisplay();
                        } else if (clickedCell.Building.Type == BuildingType.Garden) {
                            GardenBuilding garden = (GardenBuilding)clickedCell.Building;

                            // Gardens placed as part of a larger layout aren't changed; only
                            // gardens created as single cycle their variation.
                            if (!garden.CreatedAsSingle) {
                                return;
                            }

                            int variationCount = garden.GetVariationCountBySize(garden.Size);
                            int currentVariation = (garden.VariationIndex + 1) % variationCount;
                            
                            garden.SetToSizeAndVariationSprite(garden.Size, currentVariation);
                        } else if (clickedCell.Building.Type == BuildingType.Plaza) {
                            Plaza plaza = (Plaza)clickedCell.Building;
                            // Multi-cell building
                            if (clickedCell.Group != null) {
                                // A click on a secondary cell of a multi-cell plaza is redirected
                                // to the plaza on the group's main cell, so that plaza's variation
                                // is the one advanced.
                                Cell mainCell = clickedCell.Group.MainCell;
                                if (mainCell != null && mainCell.HasBuilding && mainCell.Building.Type == BuildingType.Plaza) {
                                    plaza = (Plaza)mainCell.Building;
                                }
                            }

                            int variationCount = plaza.GetVariationCountBySize(plaza.Size);
                            int currentVariation = (plaza.VariationIndex + 1) % variationCount;
                
                            plaza.SetToSizeAndVariationSprite(plaza.Size, currentVariation);
                        } else if (!disallowedBuildingRotations.Contains(clickedCell.Building.Type) ) {
                            var building = clickedCell.Building;

                            // The next rotation sprite is written straight into the building's
                            // private sprite renderer.
                            Sprite buildingSprite = building.RetrieveNextRotationSprite(-1);
                            SpriteRenderer spriteRenderer = (SpriteRenderer)(typeof(Building).GetField("_spriteRenderer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(building));
                            spriteRenderer.sprite = buildingSprite;

                            if (building.Type == BuildingType.StatueBig) {
                                int rotationIndex = building.RotationIndex;

                                // The statue offset follows the new rotation, and a nonzero pivot
                                // x marks a shifted statue. Rotations 0 and 3 remove the offset
                                // and reset the pivot; rotations 1 and 2 add it back. The second
                                // check sees the result of the first, so at most one of them
                                // changes the statue per click.
                                Transform modePivot = building.gameObject.transform.Find("FlatMode_3x3");
                                if (modePivot.localPosition.x != 0) {
                                    if (rotationIndex == 0 || rotationIndex == 3) {
                                        modePivot.localPosition = new Vector3(0, 0, modePivot.localPosition.z);
                                        building.transform.localPosition -= statueOffsetPosition;
                                    }
                                }

                                if (modePivot.localPosition.x == 0) {
                                    if (rotationIndex == 1 || rotationIndex == 2) {
                                        modePivot.localPosition = new Vector3(-statueOffsetPosition.x, -statueOffsetPosition.y, modePivot.localPosition.z);
                                        building.transform.localPosition += statueOffsetPosition;
                                    }
                                }
                            }
                            
                            // Flip only storage slots (not entire storage building)
                            if (building.Type == BuildingType.Storage) {
                                // Only the slot renderers are mirrored, by negating their local x;
                                // the private UpdateStorageDisplay then redraws them.
                                var storage = (StorageBuilding)building;
                                foreach (var storageSlot in storage.StorageSlotRenderers) {
                                    Vector3 localPosition = storageSlot.transform.localPosition;
                                    localPosition.x *= -1;
                                    storageSlot.transform.localPosition = localPosition;
                                }

                                storage.GetType().GetMethod("UpdateStorageDisplay", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(storage, new object[] {});
                            }

                            // Fort animation to new flipped sprite
                            if (building is Fort) {
                                // Forts use the Working animation, switching to its _Symmetry
                                // variant for any rotation index other than 0.
                                var skeletonAnimation = (Spine.Unity.SkeletonAnimation)buildingSpineAnimationField.GetValue(building);
                                skeletonAnimation.AnimationName = "Working";
                                if (building.RotationIndex != 0) {
                                    skeletonAnimation.AnimationName += "_Symmetry";
                                }
                            }
                            
                            if (building is InteractiveBuilding) {
                                InteractiveBuilding interactiveBuilding = (InteractiveBuilding)building;
                                // Stock piles are rebuilt for the new orientation. An active
                                // animation is toggled off and on through the private
                                // ToggleAnimation so it restarts with the flipped sprite.
                                interactiveBuilding.UpdateStockPile();

                                if (interactiveBuilding.ActiveAnimation != null && interactiveBuilding.ActiveAnimation.activeSelf) {
                                    // Refresh animation to new flipped sprite
                                    toggleAnimationMethod.Invoke(interactiveBuilding, new object[] {false});
                                    toggleAnimationMethod.Invoke(interactiveBuilding, new object[] {true});
                                }
                            }
                        }
                    }
                } catch (Exception e) {
                    // Errors are logged at info level with their message and stack trace.
                    logger.LogInfo($"Error rotating building: {e.Message}\n{e.StackTrace}");
                }
            }
        }

    }
}
