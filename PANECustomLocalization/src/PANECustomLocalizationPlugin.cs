namespace PANECustomLocalization
{
    using BepInEx;
    using BepInEx.Logging;
    using HarmonyLib;
    using I2.Loc;
    using System.IO;
    using System.Linq;
    using UnityEngine;
    using UnityEngine.Networking;

    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class PANECustomLocalizationPlugin : BaseUnityPlugin
    {
        private const string ModGUID = "PANE.CustomLocalization";
        private const string ModName = "PANECustomLocalization";
        private const string VersionString = "1.1.0";

        private static ManualLogSource logger;
        private const string CustomLocalizationsRelPath = "../ModResources/Localizations";

        private void Awake()
        {
            logger = this.Logger;
            logger.LogInfo($"Plugin PANE.CustomLocalization is loaded!");
            // Registers every Harmony-attributed static method in this class as a patch.
            Harmony.CreateAndPatchAll(typeof(PANECustomLocalizationPlugin));
            logger.LogInfo($"PANECustomLocalization applied!");
        }

        [HarmonyPatch(typeof(CoreSceneManager), "ParseCustomStreamingAssetsLocalizations")]
        [HarmonyPostfix]
        public static void CustomLocalizationPatch()
        {
            try
            {
                // The relative path goes up from the game's data folder, so the mod folder sits
                // beside it; a missing folder throws and lands in the catch below.
                var sourceCSVFiles = Directory.GetFiles(Path.Combine(Application.dataPath, CustomLocalizationsRelPath));
                foreach (string file in sourceCSVFiles)
                {
                    if (!file.EndsWith(".csv")) continue;
                    // Called for each CSV so that Sources[0] exists before importing; with an
                    // empty folder or no CSV files nothing is touched.
                    LocalizationManager.UpdateSources(); //Ensure that the Localization Manager is booted up.
                    string text = File.ReadAllText(file);
                    // Merge mode keeps the game's existing terms and adds or overwrites only the
                    // rows found in this file, so several CSVs layer in folder order.
                    LocalizationManager.Sources[0].Import_CSV(string.Empty, text, eSpreadsheetUpdateMode.Merge, ',');
                    // Refreshes every localized component after each file, so on-screen text picks
                    // up the merged terms.
                    LocalizationManager.LocalizeAll(true);
                }
            }
            catch (System.Exception ex)
            {
                // Any failure stops the remaining files but never propagates into the game's own
                // localization parsing.
                Debug.LogWarning("Unable to load Localization data: " + ex.Message);
            }
        }

        //Voice Overs
        [HarmonyPatch(typeof(BriefingPanel), "GetBriefingVoiceOver")]
        [HarmonyPatch(typeof(VictoryPanel), "GetVictoryVoice")]
        [HarmonyPostfix]
        public static void GetVoiceOverPatch(string conditionLocale, ref AudioClip __result)
        {
            var languageCode = LocalizationManager.CurrentLanguage;
            var folderPath = Path.Combine(Application.dataPath, CustomLocalizationsRelPath, languageCode, "Voice", "Mission"); //Folder is ModResources/Localizations/{Language}/Voice/Mission/, next to the game's data folder.

            //Remove the Mission path to find the filename for this custom voice clip.
            string fileName = conditionLocale.Replace("Missions/#", string.Empty);

            //Only languages that the base game does not voice are loaded from the custom folder.
            if (!AudioManager.s_VoicedLanguages.Contains(languageCode) && Directory.Exists(folderPath))
            {
                var matchingFile = FindMatchingFile(folderPath, fileName);

                // When no custom file exists, __result keeps the game's own clip.
                if (!string.IsNullOrEmpty(matchingFile))
                {
                    logger.LogInfo("Loading custom file: '" + matchingFile + "'.");
                    __result = LoadAudioClip(matchingFile) ?? __result;
                }
                else
                {
                    logger.LogInfo("Unable to load file: '" + fileName + "' from Folder: '" + folderPath + "'. File does not exist.");
                }
            }
            else
            {
                // Also reached when the language is one the game voices, even though the folder
                // may exist.
                logger.LogInfo("Unable to read from Folder: '" + folderPath + "'. Folder does not exist.");
            }
        }

        [HarmonyPatch(typeof(WalkerInfos), "GetWalkerVoiceOver")]
        [HarmonyPostfix]
        public static void GetWalkerVoiceOverPatch(ref AudioClip __result, string conditionLocale, string overrideLanguage = null)
        {
            var languageCode = LocalizationManager.CurrentLanguage;
            // An explicit override language takes precedence over the current UI language for
            // walker voices.
            if (overrideLanguage != null) languageCode = overrideLanguage;
            var folderPath = Path.Combine(Application.dataPath, CustomLocalizationsRelPath, languageCode, "Voice", "Walker"); //Folder is ModResources/Localizations/{Language}/Voice/Walker/, next to the game's data folder.

            //Remove the Walker path to find the filename for this custom voice clip.
            string fileName = conditionLocale.Replace("Walkers/#", string.Empty);

            //Only languages that the base game does not voice are loaded from the custom folder.
            if (!AudioManager.s_VoicedLanguages.Contains(languageCode) && Directory.Exists(folderPath))
            {
                var matchingFile = FindMatchingFile(folderPath, fileName);

                if (!string.IsNullOrEmpty(matchingFile))
                {
                    logger.LogInfo("Loading custom file: '" + matchingFile + "'.");
                    __result = LoadAudioClip(matchingFile) ?? __result;
                }
                else
                {
                    logger.LogInfo("Unable to load file: '" + fileName + "' from Folder: '" + folderPath + "'. File does not exist.");
                }
            }
            else
            {
                logger.LogInfo("Unable to read from Folder: '" + folderPath + "'. Folder does not exist.");
            }
        }


        /// <summary>
        /// Checks .wav before .mp3, so when both exist the WAV wins; returns null when neither is
        /// found.
        /// </summary>
        private static string FindMatchingFile(string folderPath, string fileName)
        {
            // Define valid file extensions
            string[] validExtensions = new string[] { ".wav", ".mp3" };

            // Iterate through each valid extension
            foreach (var extension in validExtensions)
            {
                // Create full filename with extension
                string fullFileName = Path.Combine(folderPath, fileName + extension);

                // First, check whether the exact case-sensitive file is present.
                if (File.Exists(fullFileName))
                    return fullFileName;

                // If an exact match is not found, do a case-insensitive search.
                var files = Directory.GetFiles(folderPath, "*" + extension);
                // Falls back to a case-insensitive name match, so "Intro.WAV" still matches
                // "intro" on case-sensitive file systems.
                var matchingFile = files.FirstOrDefault(file => Path.GetFileNameWithoutExtension(file).Equals(fileName, System.StringComparison.OrdinalIgnoreCase));

                if (!string.IsNullOrEmpty(matchingFile))
                    return matchingFile;
            }

            // Return null if the file is not found after checking all extensions
            return null;
        }

        private static AudioClip LoadAudioClip(string path)
        {
            AudioClip audioClip = null;

            //We need to load WAV and MP3 files using Unity Web Request for their codecs.
            using UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + path, GetAudioType(path));
            www.SendWebRequest();

            // Blocks the calling frame until the request finishes, so the clip is returned from
            // this same call instead of arriving on a later frame.
            while (!www.isDone) { }

            // On failure the method returns null, and the patch then keeps the game's clip.
            if (!www.isNetworkError && !www.isHttpError)
            {
                audioClip = DownloadHandlerAudioClip.GetContent(www);
            }
            else
            {
                logger.LogInfo("Failed to load audio clip: " + www.error);
            }

            return audioClip;
        }

        private static AudioType GetAudioType(string path)
        {
            // Lower-casing lets ".MP3" and ".Wav" map the same as the lowercase forms.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".wav":
                    return AudioType.WAV;
                case ".mp3":
                    return AudioType.MPEG;
                default:
                    // Unknown extensions cannot come from FindMatchingFile, which only returns
                    // .wav or .mp3 paths.
                    return AudioType.UNKNOWN;
            }
        }
    }
}
