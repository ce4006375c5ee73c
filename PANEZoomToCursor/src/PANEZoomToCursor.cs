/*
 * Moves the active orthographic camera so that mouse-wheel zooming centres on the cursor. Awake
 * registers a Harmony postfix that runs after each camera manager update. The postfix acts only
 * when the wheel moved, the snapshot key is up and the pointer is not over UI.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PANEZoomToCursor
{
    [BepInPlugin(modGUID, modName, modVersion)]
    public class PANEZoomToCursor : BaseUnityPlugin
    {
        private const string modGUID = "PANE-ZoomToCursor";
        private const string modName = "PANEZoomToCursor";
        private const string modVersion = "0.1.0";
        private static ManualLogSource logger;
        private void Awake()
        {
            logger = base.Logger;
            logger.LogInfo($"Plugin {modGUID} is loaded!");

            // Patches the Harmony-attributed methods in this class, here the single postfix.
            Harmony.CreateAndPatchAll(typeof(PANEZoomToCursor));
            logger.LogInfo($"PANEZoomToCursor applied!");
        }
        
        [HarmonyPatch(typeof(CameraManager), "Update")]
        [HarmonyPostfix]
        public static void ZoomToMousePatch(ref CameraManager __instance, ref float ____zoomRangeMin,
            ref float ____zoomStep)
        {
            var scroll = Input.GetAxis("Mouse ScrollWheel");
            if (!ControlsHelper.GetKeyHeld(KeyId.Snapshot)
                && !EventSystem.current.IsPointerOverGameObject()
                && !Mathf.Approximately(scroll, 0))
            {
                Vector2 mousePos = Input.mousePosition;
                Vector3 mousePositionInWorld = __instance.ActiveCam.ScreenToWorldPoint(mousePos);
                // Scaling this offset by the size ratio keeps the world point under the cursor
                // fixed on screen.
                Vector3 offset = __instance.ActiveCam.transform.position - mousePositionInWorld;
                float scrollStep = Mathf.Sign(scroll) * ____zoomStep;
                float zoomLevel = __instance.ActiveCam.orthographicSize;
                zoomLevel -= scrollStep;
                zoomLevel = Mathf.Min(__instance.ZoomMax, Mathf.Max(____zoomRangeMin, zoomLevel));
                // Example: size 10, step 1, scroll up gives 9 and a factor of 0.9, so the camera
                // moves 10% closer to the cursor point.
                float scaleFactor = Mathf.Clamp(zoomLevel, ____zoomRangeMin, __instance.ZoomMax) /
                                    __instance.ActiveCam.orthographicSize;
                offset *= scaleFactor;
                __instance.ActiveCam.transform.position = mousePositionInWorld + offset;
            }
        }
    }
}
