using BepInEx;
using HarmonyLib;
using BepInEx.Logging;

namespace PANEBloodRiverFix {
    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class PANEBloodRiverFix : BaseUnityPlugin {
        private const string ModGUID = "PANEBloodRiverFix";
        private const string ModName = "PANE_BloodRiverFix";
        private const string VersionString = "0.0.1";

        private static ManualLogSource logger;

        private void Awake() {
            logger = this.Logger;
            logger.LogInfo("Plugin PANEBloodRiverFix is loaded!");
            // Scans this class for Harmony attributes, so the prefix below is applied here.
            Harmony.CreateAndPatchAll(typeof(PANEBloodRiverFix));
            logger.LogInfo("PANEBloodRiverFix applied!");
        }

        [HarmonyPatch(typeof(UpgradableBuilding))]
        [HarmonyPatch("CheckUpgradedWalkerSpawning")]
        [HarmonyPrefix]
        static bool CheckUpgradedWalkerSpawningPatch(UpgradableBuilding __instance) {
            // Returning false makes Harmony skip the original CheckUpgradedWalkerSpawning, so no
            // walkers spawn while Blooded is set; returning true runs it unchanged.
            return !__instance.Blooded;
        }
    }
}
