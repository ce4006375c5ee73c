using BepInEx;
using BepInEx.Logging;

using HarmonyLib;

using I2.Loc.SimpleJSON;

using System.IO;

using UnityEngine;


namespace PANEFriendlyPredators
{
    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class PANEFriendlyPredators : BaseUnityPlugin
    {
        private const string ModGUID = "PANEFriendlyPredators";
        private const string ModName = "PANE_FriendlyPredators";
        private const string VersionString = "0.0.1";

        private static ManualLogSource logger;

        // Awake is called when the game initializes the mod
        void Awake()
        {
            logger = base.Logger;
            logger.LogInfo($"Plugin PANEFriendlyPredators is loaded!");

            // read the mod state from ModConfigs.json if it exists
            string filePath = Path.Combine(Application.dataPath, "../ModConfigs.json");
            bool modState = true;
            if (File.Exists(filePath))
            {
                try
                {
                    var data = JSON.Parse(File.ReadAllText(filePath));
                    modState = data["EnableFriendlyPredators"].AsBool;
                }
                catch (System.Exception)
                {
                    // modState stays true here, so an unreadable file leaves the mod enabled.
                    logger.LogInfo("Invalid ModConfigs.json file. Ensure that file format is a valid JSON.");
                }
            }

            if (modState)
            {
                // The patches below apply only through this call, so disabling just skips it.
                Harmony.CreateAndPatchAll(typeof(PANEFriendlyPredators));
                logger.LogInfo($"PANEFriendlyPredators applied!");
            }

        }

        [HarmonyPatch(typeof(PredatorBehavior), "DailyUpdate")]
        [HarmonyPrefix]
        private static bool DailyUpdatePatch(ref bool ____fighting)
        {
            ____fighting = false;
            return true;
        }

        [HarmonyPatch(typeof(PredatorBehavior), "Pursue")]
        [HarmonyPrefix]
        private static bool PursuePatch()
        {
            // Returning false skips the original Pursue entirely, so predators never chase.
            return false;
        }
    }
}
