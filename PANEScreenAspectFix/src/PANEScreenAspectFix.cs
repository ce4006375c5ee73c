/*
 * A BepInEx plugin that uses Harmony to replace two game methods at load. The camera patch
 * replaces the aspect-fitting update: when the requested graphics size or the screen size changes,
 * it gives the camera the whole screen instead of a fitted sub-rectangle. The resolution patch
 * replaces the available-resolution list with one entry per width and height, largest first.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ConstrainedExecution;

/*
ScreenAspectFix BepinEx plugin
*/
namespace PANEScreenAspectFix
{
    [BepInPlugin(modGUID, modName, modVersion)]
    public class PANEScreenAspectFix : BaseUnityPlugin
    {
        const string modGUID = "PANE-ScreenAspectFix";
        const string modName = "PANEScreenAspectFix";
        const string modVersion = "0.1.0";

        private static ManualLogSource logger;

        private void Awake()
        {
            logger = base.Logger;
            logger.LogInfo($"Plugin {modGUID} is loaded!");
            // Scans this class for Harmony attributes, so both prefixes are applied here.
            Harmony.CreateAndPatchAll(typeof(PANEScreenAspectFix));
            logger.LogInfo("PANEScreenAspectFix applied!");
        }

        //Simple fix to the display being squashed on anything other than 16:9.
        [HarmonyPatch(typeof(CameraAspectFitter))]
        [HarmonyPatch("UpdateRect")]
        [HarmonyPrefix]
        private static bool CameraAspectPatch(ref float ____lastAskedWidth, ref float ____lastAskedHeight, ref float ____lastScreenWidth, ref float ____lastScreenHeight, ref Camera ____cam, ref CameraAspectFitter __instance)
        {
            PlayerOptions.GraphicsSection graphics = GlobalAccessor.PlayerOptions.Graphics;
            // The four cached fields keep the work to changes of requested or actual size. The
            // original UpdateRect never runs, because both paths return false.
            bool isUnchanged = (____lastAskedWidth == graphics.Width && ____lastAskedHeight == graphics.Height && ____lastScreenWidth == Screen.width && ____lastScreenHeight == Screen.height);
            if (isUnchanged)
            {
                return false;
            }

            ____lastAskedWidth = graphics.Width;
            ____lastAskedHeight = graphics.Height;
            ____lastScreenWidth = Screen.width;
            ____lastScreenHeight = Screen.height;
            // A normalized viewport of 0,0,1,1 covers the full screen at any aspect ratio, with no
            // letterbox bars.
            ____cam.rect = new Rect(0f, 0f, 1, 1);
            __instance.StartCoroutine("ClearScreen");
            return false;
        }

        [HarmonyPatch(typeof(OptionManager))]
        [HarmonyPatch("GetAvailableResolutions")]
        [HarmonyPrefix]
        private static bool ResolutionListPatch(ref IEnumerable __result)
        {
            // Example: 1920x1080 at 60 Hz and 144 Hz fall into one group, and only the first is
            // kept. Sorting is by width descending, then by height descending.
            __result = (from @group in Screen.resolutions.GroupBy((Resolution r) => new { r.width, r.height }) select @group.First()).OrderByDescending((Resolution r) => r.width).ThenByDescending((Resolution r) => r.height);
            return false;
        }
    }
}
