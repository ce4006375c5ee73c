/*
 * Adjusts the game's flood warnings through Harmony patches. After each month increment except
 * month zero, the flood prediction notification is triggered. A prefix on that notification
 * refreshes the flood display in month zero, then lets the original notification run only in the
 * month after the flood ends, and only when the level's base flood quality is positive.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace PANEFloodNotificationFixes
{
    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class PANEFloodNotificationFixes : BaseUnityPlugin
    {

        private const string ModGUID = "PANEFloodNotificationFixes";
        private const string ModName = "PANE_FloodNotificationFixes";
        private const string VersionString = "0.0.1";
        private static ManualLogSource logger;

        private void Awake()
        {
            logger = Logger;
            logger.LogInfo("Plugin PANEFloodNotificationFixes is loaded!");
            // Applies the patch attributes on this class's static methods.
            Harmony.CreateAndPatchAll(typeof(PANEFloodNotificationFixes));
            logger.LogInfo("PANEFloodNotificationFixes applied!");
        }

        [HarmonyPatch(typeof(TimeManager), "IncrementMonth")]
        [HarmonyPostfix]
        static void IncrementMonthFloodNotification()
        {
            if(TimeManager.Instance.CurrentMonth != 0)
                FloodManager.Instance.FloodPredictionNotification();
        }

        [HarmonyPatch(typeof(FloodManager), "FloodPredictionNotification")]
        [HarmonyPrefix]
        static bool FloodPredictionNotificationPatch(FloodManager __instance, UIManager ____uiManager, float ____nextFloodQuality)
        {
            int currentMonth= TimeManager.Instance.CurrentMonth;
            if (currentMonth == 0)
            {
                bool show = false;
                // With the month at zero, show is set only for a negative start month, or a zero
                // start month with the day at or past the first flood day.
                if (currentMonth > __instance.FloodStartMonth)
                    show = true;
                else if (currentMonth == __instance.FloodStartMonth && TimeManager.Instance.CurrentDay >= __instance.FloodFirstDay)
                    show = true;

                ____uiManager.DisplayFlood(____nextFloodQuality, show ? FloodYear.SECOND : FloodYear.FIRST);
            }

            // The month after the flood end wraps past 11: an end month of 11 gives 0, and an end
            // month of 5 gives 6.
            int warningMonth = __instance.FloodEndMonth >= 11 ? 0 : __instance.FloodEndMonth + 1;
            // Returning false skips the original notification.
            return GlobalAccessor.Level.FloodBaseQuality > 0f && currentMonth == warningMonth; // warning
        }
    }
}
