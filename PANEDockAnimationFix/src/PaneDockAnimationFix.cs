/*
 * A BepInEx plugin that uses Harmony patches to keep Spine building animations in step with game
 * state. When a dock initializes, its "BuildingAnimation" child becomes the active animation and
 * is stored in Building's private spine-animation field, which the other patches then read and
 * write by reflection. Docking, undocking and daily updates switch the dock animation between
 * waiting and unloading names prefixed by the rotation index. The dynasty mansion gets a copy of
 * the family mansion's animation when it initializes, and the ToggleAnimation prefix and postfix
 * reposition the dock, dynasty mansion and magic research animations.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Spine.Unity;
using System.Reflection;
using UnityEngine;


namespace PANEDockAnimationFix;

[BepInPlugin(ModGUID, ModName, VersionString)]
public class PANEDockAnimationFix : BaseUnityPlugin
{
    private const string ModGUID = "PANEDockAnimationFix";
    private const string ModName = "PANE_DockAnimationFix";
    private const string VersionString = "0.0.1";

    private static ManualLogSource logger;

    private void Awake()
    {
        logger = Logger;
        logger.LogInfo("Plugin PANEDockAnimationFix is loaded!");
        // The logger is assigned before patching because the patch methods log through the static
        // field.
        Harmony.CreateAndPatchAll(typeof(PANEDockAnimationFix));
        logger.LogInfo("PANEDockAnimationFix applied!");
    }

    private static string AnimationUnloading = "Unloading";
    private static string AnimationWaiting = "Waiting";

    /// <summary>
    /// Resolved once and shared by every patch that reads or replaces the building's Spine
    /// component.
    /// </summary>
    private static FieldInfo buildingSpineAnimationField = typeof(Building).GetField("_buildingSpineAnimation", BindingFlags.NonPublic | BindingFlags.Instance);

    private static void SetDockAnimationName(DockBuilding dock, string animationName)
    {
        // The name is built from the rotation index padded to two digits, so rotation 1 with
        // "Unloading" gives "01_Unloading".
        SkeletonAnimation animation = (SkeletonAnimation)buildingSpineAnimationField.GetValue(dock);
        if (animation != null)
            animation.AnimationName = string.Format("{0:00}_" + animationName, dock.RotationIndex);
    }

    /// <summary>
    /// As a postfix this runs after the boat is docked, so the unloading animation follows the new
    /// state.
    /// </summary>
    [HarmonyPatch(typeof(DockBuilding), "SetDockedBoat")]
    [HarmonyPostfix]
    private static void SetDockedBoatPatch(DockBuilding __instance)
        => SetDockAnimationName(__instance, AnimationUnloading);

    [HarmonyPatch(typeof(DockBuilding), "UnDockTradeBoat")]
    [HarmonyPostfix]
    private static void UnDockTradeBoatPatch(DockBuilding __instance)
        => SetDockAnimationName(__instance, AnimationWaiting);


    [HarmonyPatch(typeof(InteractiveBuilding), "ToggleAnimation")]
    [HarmonyPrefix]
    private static bool ToggleAnimation(InteractiveBuilding __instance, bool isOn)
    {
        // Returning true for other building types lets the original ToggleAnimation run unchanged.
        if (__instance.Type != BuildingType.Dock && __instance.Type != BuildingType.DynastyMansion)
            return true;

        GameObject animation = __instance.ActiveAnimation;
        if (animation == null)
        {
            logger.LogInfo($"No animation set for dock or dynasty mansion!");
            // Returning false skips the original method, so a building with no animation object is
            // left untouched.
            return false;
        }

        if (__instance.Type == BuildingType.DynastyMansion)
        {
            // Rotation 0 shifts the animation left and any other rotation shifts it right.
            // Returning true then lets the original method do the actual toggling.
            float offset = __instance.RotationIndex == 0 ? -0.39f : 0.45f;
            animation.transform.localPosition = new Vector3(offset, 0.21f, -0.01f);
            return true;
        }

        if (__instance.Type == BuildingType.Dock)
        {
            // Docks are handled entirely here, and the false below stops the original method from
            // running afterwards.
            animation.transform.localPosition = new Vector3(0f, 0f, -0.01f);
            animation.SetActive(isOn);
        }

        return false;
    }

    [HarmonyPatch(typeof(DockBuilding), "Initialize")]
    [HarmonyPrefix]
    private static bool InitializePatch(DockBuilding __instance, TradeBoatBehavior ____dockedBoat)
    {
        // The null-conditional operator covers a dock prefab that has no such child.
        GameObject buildingAnimObject = __instance.gameObject.transform.Find("BuildingAnimation")?.gameObject;
        if (buildingAnimObject == null)
        {
            logger.LogInfo($"No animation found for dock!");
            return true;
        }

        SkeletonAnimation buildingSpineAnimation = buildingAnimObject.GetComponent<SkeletonAnimation>();

        __instance.ActiveAnimation = buildingAnimObject;
        buildingSpineAnimationField.SetValue(__instance, buildingSpineAnimation);

        string animationName = ____dockedBoat == null ? AnimationWaiting : AnimationUnloading;
        SetDockAnimationName(__instance, animationName);

        // The original Initialize always runs after this setup.
        return true;
    }


    [HarmonyPatch(typeof(DockBuilding), "DailyUpdate")]
    [HarmonyPostfix]
    private static void DockBuildingDailyUpdatePostfix(DockBuilding __instance, TradeBoatBehavior ____dockedBoat)
    {
        if (__instance.ActiveAnimation != null)
        {
            string animationName = ____dockedBoat == null ? AnimationWaiting : AnimationUnloading;
            SetDockAnimationName(__instance, animationName);
            // This calls the prefix directly rather than the game's ToggleAnimation, so the dock
            // animation is shown or hidden according to IsWorkReady.
            ToggleAnimation(__instance, __instance.IsWorkReady);
        }
    }

    [HarmonyPatch(typeof(UniqueBuilding), "Initialize")]
    [HarmonyPostfix]
    private static void UniqueBuildingInitializePatch(UniqueBuilding __instance)
    {
        // This runs only during gameplay and only once the settings that hold the building prefabs
        // are loaded.
        if (__instance.Type == BuildingType.DynastyMansion && GlobalAccessor.CurrentMode == GlobalAccessor.GameMode.InGame && GlobalAccessor.GameplaySettings != null)
        {
            try
            {
                GameObject animation = UnityEngine.Object.Instantiate(GlobalAccessor.GameplaySettings.BuildingPrefabs[BuildingType.FamilyMansion].transform.Find("BuildingAnimation").gameObject, __instance.transform);
                float offset = __instance.RotationIndex == 0 ? -0.39f : 0.45f;
                animation.transform.localPosition = new Vector3(offset, 0.21f, -0.01f);
                SkeletonAnimation buildingSpineAnimation = animation.GetComponent<SkeletonAnimation>();

                // Unity names the copy "BuildingAnimation(Clone)", so this Find returns the
                // mansion's own animation, which is then hidden.
                __instance.gameObject.transform.Find("BuildingAnimation").gameObject.SetActive(false);
                __instance.ActiveAnimation = animation;
                buildingSpineAnimationField.SetValue(__instance, buildingSpineAnimation);
            }
            catch (System.Exception e)
            {
                // The error is logged and not rethrown, so the mansion keeps whatever state was
                // reached before the failure.
                logger.LogError($"Failed to initialize dynasty mansion animation: {e.Message}\n{e.StackTrace}");
            }
        }
    }

    [HarmonyPatch(typeof(InteractiveBuilding), "ToggleAnimation")]
    [HarmonyPostfix]
    private static void ToggleAnimationPostfix(InteractiveBuilding __instance, bool isOn)
    {
        if (__instance.Type == BuildingType.MagicResearch)
        {
            SkeletonAnimation buildingSpineAnimation = (SkeletonAnimation)buildingSpineAnimationField.GetValue(__instance);
            if (__instance.ActiveAnimation != null && buildingSpineAnimation != null && buildingSpineAnimation.AnimationName != null)
            {
                // Replace removes every "_Symmetry" in the name, so "X_Symmetry" becomes "X".
                if (buildingSpineAnimation.AnimationName.EndsWith("_Symmetry"))
                    buildingSpineAnimation.AnimationName = buildingSpineAnimation.AnimationName.Replace("_Symmetry", "");

                // Rotation 0 centres the animation, and any other rotation moves it right and
                // slightly down.
                Vector3 position = __instance.RotationIndex == 0 ? new Vector3(0f, 0f, -0.01f) : new Vector3(0.69f, -0.03f, -0.01f);
                __instance.ActiveAnimation.transform.localPosition = position;
            }
        }
    }
}
