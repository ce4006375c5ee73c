/*
 * Adds menu and interface changes to the game as a BepInEx plugin built on Harmony patches. Awake
 * reads two optional flags from ModConfigs.json, one folder above the game's data folder, and then
 * patches every attributed method in this class. Shared static flags carry a campaign-video detour
 * across several patches. CampaignSelector.Inflate picks a video and opens MenuIntroPanel.
 * OnPrepareComplete points the player at the mod's video file. The next ShowPanel call is
 * redirected back to CampaignSelector, and two panel-history entries are then removed. Every year
 * label is shown through FormatYear as an unsigned number followed by a localized era.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using DG.Tweening;
using DuloGames.UI;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using HarmonyLib;

namespace PANEMenuImprovements
{
    // Main plugin class for BepInEx initialization
    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class PANEMenuImprovements : BaseUnityPlugin
    {
        private const string ModGUID = "PANE-Menu-Improvements";
        private const string ModName = "PANEMenuImprovements";
        private const string VersionString = "1.0.1";
        /// <summary>
        /// Static so the static patch methods can log. The patches are applied only at the end of
        /// Awake, after this is assigned, so no patch runs while it is still null.
        /// </summary>
        private static ManualLogSource logger;

        void Awake()
        {
            // Assigned first because everything below, including the catch branch, logs through
            // it.
            logger = Logger;
            logger.LogInfo("Plugin PANE-Menu-Improvements is loaded!");

            // * Load config
            var configLocation = Path.Combine(Application.dataPath, "../ModConfigs.json");
            // With no file, both config flags keep their default of false.
            if (File.Exists(configLocation))
            {
                try
                {
                    // Parsed with the SimpleJSON copy bundled in I2.Loc. An exception from either
                    // flag line is caught, and a flag that was not assigned yet keeps its default.
                    var configJson = I2.Loc.SimpleJSON.JSON.Parse(File.ReadAllText(configLocation));
                    originalCampaignProgression = configJson["OriginalCampaignProgression"].AsBool;
                    allowSingleMissionsAsCampaignMissions = configJson["AllowSingleMissionsAsCampaignMissions"].AsBool;
                }
                catch(Exception)
                {
                    logger.LogInfo("Invalid ModConfigs.json file. Ensure that file format is a valid JSON.");
                }
            }

            // * Load harmony patches
            Harmony.CreateAndPatchAll(typeof(PANEMenuImprovements));
            logger.LogInfo("PANEMenuImprovements applied!");
        }

        /// <summary>
        /// Prefix on MainMenuManager.Init that triples the global DOTween speed so menu animations
        /// finish faster.
        /// </summary>
        [HarmonyPatch(typeof(MainMenuManager), "Init")]
        [HarmonyPrefix]
        public static void CoreAnimationPatch()
        {
            // To prevent this from overriding the in-game optional animation timing config
            if (MapGameplay.Instance != null)
                return;

            // Only changes the speed when the core UI singleton already exists; otherwise the
            // speed is left as it is.
            if (CoreUIManager.Instance != null)
                DOTween.timeScale = 3.0f;
        }

        // Puts the tween timing back into place once loading starts
        [HarmonyPatch(typeof(LoadingScreenManager), "OnEnable")]
        [HarmonyPrefix]
        public static void GameAnimationUnpatch()
        {
            // DOTween.timeScale is global, so without this reset every gameplay tween would keep
            // running at the 3x menu speed.
            DOTween.timeScale = 1.0f;
        }

        // It will automatically invoke a click when it "finishes loading"
        // It's kind of silly that you need to acknowledge it with a click there
        [HarmonyPatch(typeof(LoadingScreenManager), "LoadingComplete")]
        [HarmonyPostfix]
        public static void LoadingCompletePatch(ref GameObject ____playButton)
        {
            // Harmony injects the private field _playButton into the parameter named with three
            // underscores plus the field name. Invoking its onClick runs the same listeners a real
            // click would.
            ____playButton.GetComponent<Button>().onClick.Invoke();
        }

        /// <summary>
        /// Postfix that replaces the date label filled in by Inflate with the map's starting year
        /// in era form.
        /// </summary>
        [HarmonyPatch(typeof(CampaignMapEntryWidget), "Inflate")]
        [HarmonyPostfix]
        public static void CampaignMapEntryWidgetInflatePatch(LevelMap a_levelMap, TextMeshProUGUI ____DateText)
        {
            SetMissionYearText(a_levelMap, ____DateText);
        }

        /// <summary>
        /// A null map leaves the label exactly as the original code set it.
        /// </summary>
        private static void SetMissionYearText(LevelMap map, TextMeshProUGUI dateText)
        {
            if (map is not null)
            {
                dateText.text = FormatYear(map.StartingYear);
            }
        }

        /// <summary>
        /// Negative years are BC and all others, including 0, are AD. For example, -3100 gives
        /// "3100 " followed by the localized BC string, and 1200 gives "1200 " followed by the
        /// localized AD string.
        /// </summary>
        private static string FormatYear(int year)
        {
            var era = (year < 0) ? ScriptLocalization.Menu._BC : ScriptLocalization.Menu._AD;
            return string.Format("{0} {1}", Mathf.Abs(year), era);
        }

        // List of campaigns showing or not showing missions
        [HarmonyPatch(typeof(DynastyButton), "Inflate", typeof(string), typeof(Period))]
        [HarmonyPatch(typeof(DynastyButton), "Inflate", typeof(CustomMapsSource))]
        [HarmonyPostfix]
        public static void DynastyButtonInflatePatch(TextMeshProUGUI ____Date)
        {
            // This code expects the default strings "x year - y year"
            var origStr = ____Date.text;
            // Logs the raw label each time either Inflate overload runs, before any rewriting.
            logger.LogInfo("Current date range text: " + origStr);
            try
            {
                if (!string.IsNullOrEmpty(origStr))
                {
                    // Expects "x - y": split on spaces, token 0 is x and token 2 is y; a
                    // text that is not two years throws and is caught.
                    var splitStr = origStr.Split(' ');
                    // For "-3100 - -2686" the split gives ["-3100", "-", "-2686"], so the label
                    // becomes "3100 BC - 2686 BC" in localized form.
                    var firstYear = FormatYear(int.Parse(splitStr[0].Trim()));
                    var secondYear = FormatYear(int.Parse(splitStr[2].Trim()));
                    ____Date.text = $"{firstYear} - {secondYear}";
                }
            }
            catch(Exception)
            {
                // On failure the label keeps the text the original Inflate wrote.
                logger.LogInfo("Unable to parse date strings in campaign selector. Ignoring.");
            }
        }

        [HarmonyPatch(typeof(CreateFamilyManager), "Init")]
        [HarmonyPostfix]
        public static void CreateFamilyManagerInitPatch(TMP_InputField ____inputField)
        {
            // Postfix on CreateFamilyManager.Init that sets the family-name input's text component
            // to the normal font style, whatever style it had before.
            ____inputField.textComponent.fontStyle = FontStyles.Normal;
        }

        // Fix in-game save validity test not updating the save button interactability
        [HarmonyPatch(typeof(InGameCreateSave), "CheckSaveNameValidity")]
        [HarmonyPostfix]
        public static void CheckSaveNameValidityPatch(Button ___m_CreateButton, TMP_InputField ___m_NameInputField, TextMeshProUGUI ___m_TitleText)
        {
            // Only the in-game save dialog is reworked; in menu mode the original validity result
            // stands.
            if (GlobalAccessor.CurrentMode == GlobalAccessor.GameMode.InGame)
            {
                var saveName = ___m_NameInputField.text;
                // The save file is looked up as the typed name plus ".psav" inside the current
                // family's save folder.
                var saveFileName = saveName + ".psav";
                var saveExists = File.Exists(Path.Combine(SerializationSettings.CurrentFamilySavePath, saveFileName));
                var filenameIsInvalid = !FileManager.IsValidFileName(saveName);
                var isEmpty = string.IsNullOrEmpty(saveName);

                var generalPromptStr = LocalizationManager.GetTranslation("Menu/#Enter_Save_Name");

                // The title shows one message, in this priority: an existing save first, then an
                // invalid file name. An empty name keeps the generic prompt but still disables the
                // button.
                if (saveExists)
                {
                    generalPromptStr = LocalizationManager.GetTranslation("Menu/#Save_Already_Exists");
                }
                else if (filenameIsInvalid)
                {
                    generalPromptStr = LocalizationManager.GetTranslation("Menu/#Save_Invalid_FileName");
                }

                ___m_TitleText.text = generalPromptStr;
                // The button is usable only when the name is non-empty, valid and not already
                // used.
                bool buttonInteractability = !(saveExists || filenameIsInvalid || isEmpty);
                // The same flag then drives the dialog's blue background object below, which is
                // found by its full hierarchy path.
                ___m_CreateButton.interactable = buttonInteractability;

                // Also disable the dialog box's blue background. Looks weird compared to gray.
                GameObject.Find("CoreCanvas/InGame_SaveGame/CreateSave/Content/Create/Center").transform.Find("Background").gameObject.SetActive(buttonInteractability);
            }
        }

        [HarmonyPatch(typeof(InGameCreateSave), "Show")]
        [HarmonyPostfix]
        public static void ShowPatch(InGameCreateSave __instance)
        {
            if (GlobalAccessor.CurrentMode == GlobalAccessor.GameMode.InGame)
            {
                // Running the check once when the dialog opens makes the button and title match
                // the name field before anything is typed.
                __instance.CheckSaveNameValidity();
            }
        }

        /// <summary>
        /// Maps campaign map file names to tagline localization keys. CampaignCitySetStatePatch
        /// uses the value as a tooltip key, and IsCampaignMapPatch uses only whether a map name is
        /// a key here.
        /// </summary>
        private static Dictionary<string, string> missionToTaglines = new Dictionary<string, string>{
            // * Predynastic
            { "Predynastic01-Nubt", "Missions/#200_tagline" },
            { "Predynastic02-Thinis", "Missions/#201_tagline" },
            { "Predynastic03-Perwadjyt", "Missions/#202_tagline" },

            // * Archaic
            { "Archaic01-Nekhen", "Missions/#203_tagline" },
            { "Archaic02-MenNefer", "Missions/#204_tagline" },
            { "Archaic03-Timna", "Missions/#205_tagline" },
            { "Archaic04a-Abedju", "Missions/#207_tagline_alt" },
            { "Archaic04b-Behdet", "Missions/#206_tagline_alt" },

            // * Old Kingdom
            { "OldKingdom01a-Abu", "Missions/#209_tagline_alt" },
            { "OldKingdom01b-SelimaOasis", "Missions/#208_tagline_alt" },
            { "OldKingdom02-Saqqara", "Missions/#210_tagline" },
            { "OldKingdom03a-Meidum", "Missions/#212_tagline_alt" },
            { "OldKingdom03b-SerabitKhadim", "Missions/#211_tagline_alt" },
            { "OldKingdom04a-SouthDashur", "Missions/#214_tagline_alt" },
            { "OldKingdom04b-Buhen", "Missions/#213_tagline_alt" },
            { "OldKingdom05-NorthDashur", "Missions/#215_tagline" },
            { "OldKingdom06a-On", "Missions/#217_tagline_alt" },
            { "OldKingdom06b-Iunet", "Missions/#216_tagline_alt" },
            { "OldKingdom07-Rostja", "Missions/#218_tagline" },
            { "OldKingdom08a-BahariyaOasis", "Missions/#219_tagline_alt" },
            { "OldKingdom08b-Djedu", "Missions/#220_tagline_alt" },
            { "OldKingdom09a-DakhlaOasis", "Missions/#222_tagline_alt" },
            { "OldKingdom09b-DunqulOasis", "Missions/#221_tagline_alt" },
      
            // * Middle Kingdom
            { "MiddleKingdom01a-Thinis", "Missions/#223_tagline_alt" },
            { "MiddleKingdom01b-Waset", "Missions/#224_tagline_alt" },
            { "MiddleKingdom02a-Kebet", "Missions/#225_tagline_alt" },
            { "MiddleKingdom02b-MenatKhufu", "Missions/#226_tagline_alt" },
            { "MiddleKingdom03-Itjawy", "Missions/#227_tagline" },
            { "MiddleKingdom04a-Iken", "Missions/#228_tagline_alt" },
            { "MiddleKingdom04b-Sawu", "Missions/#229_tagline_alt" },
            { "MiddleKingdom05a-Heh", "Missions/#230_tagline_alt" },
            { "MiddleKingdom05b-Bubastis", "Missions/#231_tagline_alt" },

            // * New Kingdom
            { "NewKingdom01a-Khmun", "Missions/#232_tagline_alt" },
            { "NewKingdom01b-Sauty", "Missions/#233_tagline_alt" },
            { "NewKingdom02a-Byblos", "Missions/#234_tagline_alt" },
            { "NewKingdom02b-Baki", "Missions/#235_tagline_alt" },
            { "NewKingdom03a-Rowarty", "Missions/#236_tagline" },
            { "NewKingdom03b-Hetepsenusret", "Missions/#237_tagline" },

            // * Valley of Kings
            { "ValleyKings01-Thutmose", "Missions/#C38_tagline" },
            { "ValleyKings02-Tut", "Missions/#C39_tagline" },
            { "ValleyKings03-Seti", "Missions/#C40_tagline" },

            // * Ramses II
            { "RamsesII01-Sumur", "Missions/#C41_tagline" },
            { "RamsesII02-Qadesh", "Missions/#C42_tagline" },
            { "RamsesII03-AbuSimbel", "Missions/#C43_tagline" },
            { "RamsesII04-Ramses", "Missions/#C44_tagline" },
  
            // * Ancient Conquerors
            { "AncientConquerors01-PiYer", "Missions/#C45_tagline" },
            { "AncientConquerors02-Migdol", "Missions/#C46_tagline" },
            { "AncientConquerors03-Tanis", "Missions/#C47_tagline" },

            // * Cleopatra's Capitol
            { "CleopatrasCapitol01-Alexandria", "Missions/#C48_tagline" },
            { "CleopatrasCapitol02-Ptolemy", "Missions/#C49_tagline" },
            { "CleopatrasCapitol03-Maritis", "Missions/#C50_tagline" },
            { "CleopatrasCapitol04-Cleopatra", "Missions/#C51_tagline" },
            { "CleopatrasCapitol05-Actium", "Missions/#C52_tagline" },
    };

        /// <summary>
        /// Holds only the branching missions. Any other map gets an empty key, which
        /// CampaignSelectorInflatePatch treats as having no period label.
        /// </summary>
        private static Dictionary<string, string> missionToPeriodTextKeys = new Dictionary<string, string>
       {
           // * Archaic
           { "Archaic04b-Behdet", "Missions/#206_period" },
           { "Archaic04a-Abedju", "Missions/#207_period" },

           // * Old Kingdom
           { "OldKingdom01b-SelimaOasis", "Missions/#208_period" },
           { "OldKingdom01a-Abu", "Missions/#209_period" },
           { "OldKingdom04b-Buhen", "Missions/#213_period" },
           { "OldKingdom04a-SouthDashur", "Missions/#214_period" },
           { "OldKingdom06b-Iunet", "Missions/#216_period" },
           { "OldKingdom06a-On", "Missions/#217_period" },
           { "OldKingdom08a-BahariyaOasis", "Missions/#219_period" },
           { "OldKingdom08b-Djedu", "Missions/#220_period" },
           { "OldKingdom09b-DunqulOasis", "Missions/#221_period" },
           { "OldKingdom09a-DakhlaOasis", "Missions/#222_period" },

           // * Middle Kingdom
           { "MiddleKingdom01a-Thinis", "Missions/#223_period" },
           { "MiddleKingdom01b-Waset", "Missions/#224_period" },
           { "MiddleKingdom02a-Kebet", "Missions/#225_period" },
           { "MiddleKingdom02b-MenatKhufu", "Missions/#226_period" },
   
           // * New Kingdom
           { "NewKingdom01a-Khmun", "Missions/#232_period" },
           { "NewKingdom01b-Sauty", "Missions/#233_period" },
           { "NewKingdom02a-Byblos", "Missions/#234_period" },
           { "NewKingdom02b-Baki", "Missions/#235_period" },
    };

        /// <summary>
        /// False means the next OnPrepareComplete must set the video URL from videoName.
        /// CampaignSelectorInflatePatch clears it on every inflate.
        /// </summary>
        static bool isVideoUrlSet = false;
        /// <summary>
        /// False while a newly picked campaign video is still owed to the player. It becomes true
        /// again when ShowPanelPatch ends the detour.
        /// </summary>
        static bool isDonePlaying = true;
        /// <summary>
        /// Set when the selector opens the intro panel for a campaign video. OnPrepareComplete
        /// turns it into isComingFromCampaignScreen.
        /// </summary>
        static bool isFromCampaignScreen = false;
        /// <summary>
        /// Tells the next ShowPanel prefix to skip the requested panel and return to
        /// CampaignSelector.
        /// </summary>
        static bool isComingFromCampaignScreen = false;
        /// <summary>
        /// Tells the ShowPanel postfix to remove two entries from the panel history.
        /// </summary>
        static bool isGoingToCampaignSelection = false;

        /// <summary>
        /// Config flag that hides the Missions panel and the cities before the current one in the
        /// campaign selector. IsCampaignMapPatch also requires it.
        /// </summary>
        static bool originalCampaignProgression = false;
        static bool allowSingleMissionsAsCampaignMissions = false;
        /// <summary>
        /// Starts as the intro video name and is replaced by the campaign video picked for the
        /// current city.
        /// </summary>
        static string videoName = "Intro_big.mp4";
        /// <summary>
        /// Remembers the last current city seen, so a video is picked only when that city changes,
        /// even across repeated visits to the selector.
        /// </summary>
        static string lastCityName = string.Empty;

        /// <summary>
        /// Only the first mission or missions of each era trigger a video. The file must exist
        /// under ModResources/Videos or no video is shown.
        /// </summary>
        static Dictionary<string, string> mapsToCampaignVideos = new Dictionary<string, string> {
                {"Predynastic01-Nubt", "pre_dynastic_big.mp4"}, // pre-dynasty
                {"Archaic01-Nekhen", "Archaic_big.mp4"}, // archaic
                {"OldKingdom01a-Abu", "old_kingdom_big.mp4"}, // old k 1
                {"OldKingdom01b-SelimaOasis", "old_kingdom_big.mp4"}, // old k 1
                {"MiddleKingdom01a-Thinis", "middle_kingdom_big.mp4"}, // middle kingdom 1
                {"MiddleKingdom01b-Waset", "middle_kingdom_big.mp4"}, // middle kingdom 1
                {"NewKingdom01a-Khmun", "new_king_big.mp4"}, // new kingdom 1
                {"NewKingdom01b-Sauty", "new_king_big.mp4"}, // new kingdom 1
                {"ValleyKings01-Thutmose", "win_grand_big.mp4"},
            };

        /// <summary>
        /// Prefix that always returns true, so the original OnPrepareComplete still runs after
        /// music and ambiences are stopped.
        /// </summary>
        [HarmonyPatch(typeof(MenuIntroPanel), "OnPrepareComplete")]
        [HarmonyPrefix]
        static bool OnPrepareCompletePatch(MenuIntroPanel __instance, VideoPlayer ___m_VideoPlayer, CanvasGroup ___m_VideoPlayerCanvasGroup)
        {
            AudioManager.Instance.RemoveMusic();
            AudioManager.Instance.RemoveAllAmbiances();

            if (!isVideoUrlSet)
            {
                logger.LogInfo("Setting video url");
                var modVideoPath = Path.Combine(Application.dataPath, "../ModResources/Videos/" + videoName);

                // If the mod file is missing, the player keeps whatever URL it already had, but
                // the URL still counts as set.
                if (File.Exists(modVideoPath))
                {
                    ___m_VideoPlayer.url = modVideoPath;
                }
                isVideoUrlSet = true;
            }
            else
            {
                logger.LogInfo("already set video url");
            }

            // Moves the handoff one step further, so the ShowPanel request that follows the video
            // is redirected.
            if (isFromCampaignScreen)
            {
                isFromCampaignScreen = false;
                isComingFromCampaignScreen = true;
            }
            return true;
        }

        [HarmonyPatch(typeof(CampaignSelector), "TransitionTo")]
        [HarmonyPrefix]
        public static bool CampaignSelectorTransitionToPrefix(TextMeshProUGUI ____DateText, TextMeshProUGUI ____DescriptionText)
        {
            // Clears both labels before the transition, so no text from a previously shown
            // campaign appears during it.
            ____DateText.text = "";
            ____DescriptionText.text = "";

            // GameObject.Find returns null when nothing exists at the path, so the Legal object is
            // hidden only if it is present.
            var legal = GameObject.Find("Canvas/Panel_BottomScreen_Foreground/Legal");
            if (legal != null)
                legal.SetActive(false);

            if (originalCampaignProgression)
            {
                var missionsObjects = GameObject.Find("Canvas/Panel_Campaign/Informations/Missions");

                if (missionsObjects != null)
                    missionsObjects.SetActive(false);
            }

            return true;
        }

        [HarmonyPatch(typeof(CampaignSelector), "FormatDate")]
        [HarmonyPostfix]
        public static void CampaignSelectorFormatDatePatch(int a_date, ref string __result)
        {
            // Replaces the selector's own date formatting with the shared era format. The original
            // result is discarded.
            __result = FormatYear(a_date);
        }

        [HarmonyPatch(typeof(CampaignSelector), "Inflate")]
        [HarmonyPostfix]
        public static void CampaignSelectorInflatePatch(CampaignMap ____campaignWIdget, TextMeshProUGUI ____DateText)
        {
            string currentCityName = string.Empty;
            string currentPeriodName = string.Empty;
            // Stops at the first CURRENT city. With originalCampaignProgression, every city met
            // before it is hidden, and cities after it are left untouched.
            foreach (CampaignCity campaignCity in ____campaignWIdget.Cities)
            {
                if (campaignCity.State == CampaignCity.ECampaignCityStatus.CURRENT)
                {
                    currentCityName = campaignCity.MapFileName;
                    var missionPeriodTextKey = missionToPeriodTextKeys.GetValueOrDefault(currentCityName, string.Empty);
                    currentPeriodName = LocalizationManager.GetTranslation(missionPeriodTextKey);
                    // A translation equal to its key is treated as missing, so no raw key such as
                    // "Missions/#206_period" is ever shown.
                    if (currentPeriodName == missionPeriodTextKey)
                    {
                        currentPeriodName = string.Empty;
                    }
                    break;
                }

                if (originalCampaignProgression) campaignCity.gameObject.SetActive(false);
            }

            //* Add the campaign's dynasty label back into the campaign selector
            var curText = ____DateText.text;
            // Skipped when there is no period text or the label already contains it, so inflating
            // repeatedly never adds the same line twice.
            var hasDynastyText = string.IsNullOrEmpty(currentPeriodName) || curText.Contains(currentPeriodName);
            if (!hasDynastyText)
                ____DateText.text = (curText + "\n<b>" + currentPeriodName + "</b>").Trim();

            //* Adjust campaign video
            var shouldWatchVideo = false;
            // A video is considered only when a current city exists and differs from the last one,
            // so reopening the selector on the same city does not replay it.
            if (!string.IsNullOrEmpty(currentCityName) && lastCityName != currentCityName)
            {
                lastCityName = currentCityName;
                if (mapsToCampaignVideos.ContainsKey(currentCityName))
                {
                    videoName = mapsToCampaignVideos[currentCityName];
                    shouldWatchVideo = File.Exists(Path.Combine(Application.dataPath, "../ModResources/Videos/" + videoName));
                    // Set only for cities that have a video entry. Other cities leave the previous
                    // done state alone.
                    isDonePlaying = false;
                }
            }
            // Cleared unconditionally so the next OnPrepareComplete loads whatever videoName is
            // now.
            isVideoUrlSet = false;

            // Both operands are plain bools, so the single & gives the same result as && here.
            if (!isDonePlaying & shouldWatchVideo)
            {
                isFromCampaignScreen = true;
                // Opening the intro panel starts the handoff through OnPrepareComplete and then
                // ShowPanelPatch.
                MainMenuManager.Instance.ShowPanel<MenuIntroPanel>(false);
            }
        }

        [HarmonyPatch(typeof(CampaignCity), "SetState")]
        [HarmonyPostfix]
        public static void CampaignCitySetStatePatch(CampaignCity __instance, GameObject ____monumentMissionIcon, GameObject ____militaryMissionIcon, string ____mapFileName)
        {
            // Cities that are not current never show a mission-type icon.
            if (__instance.State != CampaignCity.ECampaignCityStatus.CURRENT)
            {
                ____monumentMissionIcon.SetActive(false);
                ____militaryMissionIcon.SetActive(false);
                return;
            }

            var militaryMission = GlobalAccessor.MilitaryMissions.Contains(____mapFileName);
            // A map listed as both military and monuments shows only the military icon.
            var monumentsMission = !militaryMission && GlobalAccessor.MonumentsMissions.Contains(____mapFileName);

            ____militaryMissionIcon.SetActive(militaryMission);
            ____monumentMissionIcon.SetActive(monumentsMission);

            var taglineKey = missionToTaglines.GetValueOrDefault(____mapFileName, string.Empty);
            // An unmapped map gives an empty key. A tooltip is changed only when the key
            // translates to something other than itself.
            if (LocalizationManager.GetTranslation(taglineKey) != taglineKey)
            {
                var monumentTooltip = ____monumentMissionIcon.GetComponent<TooltipUser>();
                if (monumentTooltip != null)
                    monumentTooltip.TooltipLocale = taglineKey;

                var militaryTooltip = ____militaryMissionIcon.GetComponent<TooltipUser>();
                if (militaryTooltip != null)
                    militaryTooltip.TooltipLocale = taglineKey;
            }
        }

        // Library mission screen patches below
        [HarmonyPatch(typeof(LevelMap), "DeserializeParamHeaderBlock")]
        [HarmonyPostfix]
        private static void IsCampaignMapPatch(LevelMap __instance)
        {
            // Acts only when both config flags are true.
            if (originalCampaignProgression && allowSingleMissionsAsCampaignMissions)
            {
                logger.LogInfo($"Current isCampaignMap: {__instance.IsCampaignMap}, {GlobalAccessor.IsLevelCampaign}");
                var thisMap = __instance.MapName;
                // The map is marked as campaign if it already was, if the global flag already was,
                // or if it appears in missionToTaglines. This step never clears the campaign flag.
                var wasCampaignMap = __instance.IsCampaignMap || GlobalAccessor.IsLevelCampaign;
                var isCampaignMap = missionToTaglines.ContainsKey(thisMap);

                __instance.IsCampaignMap = isCampaignMap || wasCampaignMap;
                GlobalAccessor.IsLevelCampaign = isCampaignMap || wasCampaignMap;
                
                logger.LogInfo($"IsCampaignMapPatch: {thisMap} => isCampaignMap: {isCampaignMap}, wasCampaignMap: {wasCampaignMap}, IsCampaignMap: {__instance.IsCampaignMap}, GlobalAccessor.IsLevelCampaign: {GlobalAccessor.IsLevelCampaign}");
            }
        }

        [HarmonyPatch(typeof(BriefingPanel), "DisplayBriefingPanel")]
        [HarmonyPostfix]
        private static void DisplayBriefingPanelPatch(string title, string subTitle, TextMeshProUGUI ____title, TextMeshProUGUI ____subTitle)
        {
            // Swaps the two briefing texts: the title field gets the translated subTitle and the
            // subtitle field gets the translated title.
            ____title.text = LocalizationManager.GetTranslation(subTitle);
            ____subTitle.text = LocalizationManager.GetTranslation(title);
        }

        [HarmonyPatch(typeof(MissionDetailsWidget), "SetupObjectives")]
        [HarmonyPostfix]
        public static void MissionDetailsSetupObjectivesPatch(MissionDetailsWidget __instance, TextMeshProUGUI ____Name, TextMeshProUGUI ____Date, TextMeshProUGUI ____Size, EMissionType ____missionType, GameObject ____FinishedMissionGameObject, GameObject ____SeparatorObjectivesLayout, LayoutGroup ____PopulationObjectivesRoot, LayoutGroup ____ScoreObjectivesRoot, CanvasGroup ____NumbersObjectivesLayout, GameObject ____NumbersObjectivesContent, GameObject ____sandboxText, WinCondition winCondition, Transform ____MonumentObjectivesRoot, MissionObjectivesMonumentWidget ____MonumentObjectiveModel, CanvasGroup ____MonumentObjectivesLayout)
        {
            // The Map getter is private, so it is invoked by its compiled accessor name, get_Map,
            // through reflection.
            var currMap = (LevelMap) __instance.GetType().GetMethod("get_Map", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(__instance, new object[]{});

            // Title
            SetMissionYearText(currMap, ____Date);

            //* This is a normal mission (including campaign missions)
            if (____missionType != EMissionType.CUSTOM)
            {
                // Campaign and standard missions share this branch. The name is the translated
                // CityName key.
                ____Name.text = LocalizationManager.GetTranslation(currMap.CityName);

                // A tagline made for the mission screen is preferred. When the suffixed key has no
                // translation, the plain tagline key is translated instead.
                var missionTaglineKey = currMap.CityTagLine + "_mission_screen";
                var missionTagline = LocalizationManager.GetTranslation(missionTaglineKey);
                if (missionTagline == missionTaglineKey)
                {
                    missionTagline = LocalizationManager.GetTranslation(currMap.CityTagLine);
                }
                // Campaign missions use CityName with "_name" replaced by "_finished" once
                // finished, and a generic unfinished key otherwise. Other types use "MapEditor/#"
                // followed by the map size.
                var missionSizeKey = (MissionDetailsWidget.IsMapFinished(currMap, ____missionType) ? currMap.CityName.Replace("_name", "_finished") : "Missions/#Generic_unfinished");
                missionSizeKey = ((____missionType == EMissionType.CAMPAIGN) ? missionSizeKey : string.Format("MapEditor/#{0}", currMap.Size));
                var missionSize = LocalizationManager.GetTranslation(missionSizeKey);
                // An untranslated size key becomes empty, and Trim then removes the blank lines
                // left at the end.
                missionSize = missionSize != missionSizeKey ? missionSize : "";
                var sandboxMode = winCondition.SandboxMode ? LocalizationManager.GetTranslation("Menu/#Sandbox") : "";
                ____Size.text = ("<b>" + missionTagline + "</b>\n\n" + missionSize + "\n\n" + sandboxMode).Trim();

                // The finished-mission marker is moved to a fixed local position for non-custom
                // missions.
                ____FinishedMissionGameObject.transform.localPosition = new Vector3(390f, 318f, 0f);
            }
            else
            {
                // Custom maps show only the name and the tagline, with no size or sandbox lines.
                ____Name.text = LocalizationManager.GetTranslation(currMap.CityName);
                ____Size.text = "<b>" + LocalizationManager.GetTranslation(currMap.CityTagLine) + "</b>";
            }

            //* Population and Score Objectives
            var showPopulationObjectives = winCondition.Population > 0 || (winCondition.HouseQuantity > 0 && winCondition.HouseLevel > 0);
            // Population objectives show when there is a population target or a house count and
            // level. Score objectives need at least one nonzero rating and are never shown in
            // sandbox mode.
            var showScoreObjectives = !winCondition.SandboxMode && (winCondition.CultureRating > 0 || winCondition.ProsperityRating > 0 || winCondition.MonumentsRating > 0 || winCondition.KingdomRating > 0);

            // The separator appears only when both objective groups are visible.
            ____SeparatorObjectivesLayout.SetActive(showPopulationObjectives && showScoreObjectives);

            // Each group is centered when it is the only one visible; otherwise the score group
            // aligns left and the population group aligns right.
            ____ScoreObjectivesRoot.childAlignment = showPopulationObjectives ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter;
            ____ScoreObjectivesRoot.gameObject.SetActive(showScoreObjectives);

            ____PopulationObjectivesRoot.childAlignment = showScoreObjectives ? TextAnchor.MiddleRight : TextAnchor.MiddleCenter;
            ____PopulationObjectivesRoot.gameObject.SetActive(showPopulationObjectives);

            //* Euro Icon + Specific Building Objectives
            var showNumberObjectives = !winCondition.SandboxMode;

            // Money and building-count objectives, and their title if it exists, are hidden in
            // sandbox mode.
            ____NumbersObjectivesContent.SetActive(showNumberObjectives);
            ____NumbersObjectivesLayout.gameObject.SetActive(showNumberObjectives);

            var numberObjectiveTitle = ____NumbersObjectivesLayout.gameObject.transform.Find("Title");
            if (numberObjectiveTitle != null)
            {
                numberObjectiveTitle.gameObject.SetActive(showNumberObjectives);
            }

            // The sandbox text object is always hidden here, whatever the mode.
            ____sandboxText.SetActive(false);

            // In sandbox mode, one monument widget per required monument is cloned under the
            // monument root, and both monument containers are shown.
            if (winCondition.SandboxMode && winCondition.RequiredMonuments.Count > 0)
            {
                for (int i = 0; i < winCondition.RequiredMonuments.Count; i++)
                {
                    GameObject.Instantiate<MissionObjectivesMonumentWidget>(____MonumentObjectiveModel, ____MonumentObjectivesRoot).Inflate(winCondition.RequiredMonuments[i]);
                }

                ____MonumentObjectivesRoot.gameObject.SetActive(true);
                ____MonumentObjectivesLayout.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Prefix that ends the video detour by replacing the requested panel with CampaignSelector
        /// and skipping the original call.
        /// </summary>
        [HarmonyPatch(typeof(MainMenuManager), "ShowPanel", new[] { typeof(MainMenuPanel), typeof(bool) })]
        [HarmonyPrefix]
        private static bool ShowPanelPatch(MainMenuManager __instance)
        {
            if (isComingFromCampaignScreen)
            {
                // The flag is cleared before the nested ShowPanel call, so if that call reaches
                // this prefix again it goes through normally.
                isComingFromCampaignScreen = false;
                isDonePlaying = true;
                isGoingToCampaignSelection = true;
                __instance.ShowPanel<CampaignSelector>(false);
                return false;
            }
            return true;
        }


        [HarmonyPatch(typeof(MainMenuManager), "ShowPanel", new[] { typeof(MainMenuPanel), typeof(bool) })]
        [HarmonyPostfix]
        private static void ShowPanelPostfix(MainMenuManager __instance, List<MainMenuManager.MainMenuHistoryData> ___m_panelsHistory)
        {
            //* If we're faking it 'til we make it, tweak the history to make viewing campaign look normal
            if (isGoingToCampaignSelection)
            {
                isGoingToCampaignSelection = false;
                // Drops the two most recent history entries. There must be at least two, or
                // RemoveAt throws.
                ___m_panelsHistory.RemoveAt(___m_panelsHistory.Count - 1);
                ___m_panelsHistory.RemoveAt(___m_panelsHistory.Count - 1);
            }
        }

        // Outside of a running game, confirming the options saves them and goes back in the menu
        [HarmonyPatch(typeof(MenuOptionsPanel), "TransitionTo")]
        [HarmonyPostfix]
        public static void TransitionToPatch(OptionManager ___m_OptionsManager)
        {
            // Outside a running game, the options confirm button is rebound to save the settings
            // and go back one menu.
            if (GlobalAccessor.CurrentMode != GlobalAccessor.GameMode.InGame)
            {
                ___m_OptionsManager.OnButtonConfirmClickEvent = () =>
                {
                    // SaveConfiguration is private, so it is called through reflection before
                    // MainMenuManager.Back.
                    ___m_OptionsManager.GetType().GetMethod("SaveConfiguration", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(___m_OptionsManager, new object[]{});
                    MainMenuManager.Instance.Back();
                };
            }
        }
    }
}
