/*
 * Changes two game UI behaviours through Harmony patches applied when the BepInEx plugin wakes,
 * each behind its own boolean setting. A postfix on a building's animation toggle looks for a
 * mirrored "flag" bone in a symmetry animation and rewrites the x scale in the first scale
 * timeline of the animation playing on track 0. A prefix replaces the encyclopedia's Init. It
 * orders title terms by their translated text, clones one link per term under the index, marks the
 * encyclopedia initialized and subscribes a handler that, on the next language change, destroys
 * the links, clears that flag and invokes OnEnable. Both patches catch and log their own
 * exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using I2.Loc;
using Spine;
using Spine.Unity;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace UI_UX_Fixes;

[BepInPlugin(ModGUID, ModName, VersionString)]
public class PANE_UI_UX_Fixes_Plugin : BaseUnityPlugin
{
    /// <summary>
    /// BepInEx uses the GUID as the plugin's identity and as the name of its configuration file.
    /// </summary>
    private const string ModGUID = "PANE_UI_UX_Fixes";

    private const string ModName = "!Fix - UI/UX";

    private const string VersionString = "1.0.0";

    private static ManualLogSource logger;

    private static ConfigEntry<bool> conf_buildingFlags;

    private static ConfigEntry<bool> conf_EncycloSorting;

    private void Awake()
    {
        // Kept in a static field because the Harmony patch methods are static and cannot reach the
        // instance's Logger.
        logger = Logger;
        logger.LogInfo("Plugin !Fix - UI/UX is loaded!");
        conf_buildingFlags = Config.Bind("Settings", "Flag orientation", true, "Enabling this setting will fix flag orientation on rotated buildings");
        conf_EncycloSorting = Config.Bind("Settings", "Guide/Encyclopedia Sorting", true, "Enabling this setting will sort alphabeticaly Guide an Encyclopedia in any language.");
        // Both settings are bound before patching, so a patch never reads a null entry. The call
        // applies every Harmony-attributed method declared in this class.
        Harmony.CreateAndPatchAll(typeof(PANE_UI_UX_Fixes_Plugin));
        logger.LogInfo("!Fix - UI/UX applied!");
    }

    [HarmonyPatch(typeof(InteractiveBuilding), "ToggleAnimation")]
    [HarmonyPostfix]
    private static void ToggleAnimationPatch(bool isOn, SkeletonAnimation ____buildingSpineAnimation)
    {
        try
        {
            // Acts only when the setting is on, the animation is being switched on, its name marks
            // it as a symmetry variant and the "flag" bone is mirrored with an X scale of exactly
            // -1.
            if (conf_buildingFlags.Value && isOn && ____buildingSpineAnimation != null && ____buildingSpineAnimation.AnimationName.Contains("_Symmetry") && ____buildingSpineAnimation.Skeleton != null && ____buildingSpineAnimation.Skeleton.FindBone("flag") is Bone bone && bone.ScaleX == -1f)
            {
                Spine.AnimationState animationState = ____buildingSpineAnimation.AnimationState;
                TrackEntry current = animationState.GetCurrent(0);
                Spine.Animation animation = current?.Animation;
                ScaleTimeline scaleTimeline = null;
                IEnumerable timelines = animation.Timelines;
                // Stops at the first scale timeline found and ignores any later ones.
                foreach (Timeline item in timelines)
                {
                    if (item is ScaleTimeline)
                    {
                        scaleTimeline = item as ScaleTimeline;
                        break;
                    }
                }
                // A Spine scale timeline stores time, x and y for each key, so three entries mean
                // a single key and index 1 is its x scale. Setting it to 1 edits the animation
                // data itself rather than the bone.
                if (scaleTimeline != null && scaleTimeline.Frames.Length == 3)
                {
                    scaleTimeline.Frames[1] = 1f;
                }
                else
                {
                    logger.LogInfo("ScaleTimeline not found in the current animation.");
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged, so the game's own toggle has already completed.
            Debug.LogWarning($"Unable to load {MethodBase.GetCurrentMethod().Name}\n{ex}");
        }
    }

    [HarmonyPatch(typeof(Encylopedia), "Init")]
    [HarmonyPrefix]
    public static bool GetEncylopediaPatch(Encylopedia __instance, ref string ____localeTabSource, ref List<EncyclopediaLink> ____links, ref EncyclopediaLink ____indexLinkTemplate, ref Transform ____indexTransform, ref bool ____initialized)
    {
        try
        {
            if (conf_EncycloSorting.Value)
            {
                // Takes the tab's "_Title" terms, looks up each one's translation in the current
                // language and orders the terms by that text. For example, "Zebra" from A_Title
                // and "Apple" from B_Title give B_Title, then A_Title.
                var orderedKeys = (from pair in (from t in LocalizationManager.GetTermsList(____localeTabSource)
                                                 where t.EndsWith("_Title")
                                                 select t).Select(delegate (string term)
                                                 {
                                                     string localizedText = LocalizationManager.GetTranslation(term);
                                                     return new
                                                     {
                                                         Term = term,
                                                         LocalizedText = localizedText
                                                     };
                                                 })
                                   orderby pair.LocalizedText
                                   select pair.Term).ToArray();
                Transform indexTransform = ____indexTransform;
                ____links = new List<EncyclopediaLink>();
                foreach (string term in orderedKeys)
                {
                    // Links are created in sorted order, so their sibling order under the index
                    // follows the alphabet.
                    EncyclopediaLink encyclopediaLink = UnityEngine.Object.Instantiate(____indexLinkTemplate, indexTransform);
                    encyclopediaLink.Init(__instance, term);
                    ____links.Add(encyclopediaLink);
                }
                ____initialized = true;
                // Fetched by reflection because the handler below cannot capture the ref
                // parameters.
                FieldInfo initializedField = typeof(Encylopedia).GetField("_initialized", BindingFlags.Instance | BindingFlags.NonPublic);
                MethodInfo onEnableMethod = typeof(Encylopedia).GetMethod("OnEnable", BindingFlags.Instance | BindingFlags.NonPublic);
                // If either member is not found, no handler is added, and the index keeps its old
                // order after a language change.
                if (onEnableMethod != null && initializedField != null)
                {
                    // This handler removes itself before doing anything else, so a language change
                    // rebuilds the index once. The rebuilt Init runs through this prefix again and
                    // registers a new handler.
                    // Each encyclopedia keeps its own handler, so one's handler never removes another's.
                    LocalizationManager.OnLocalizeCallback onLocalizeHandler = null;
                    onLocalizeHandler = delegate
                    {
                        LocalizationManager.OnLocalizeEvent -= onLocalizeHandler;
                        foreach (Transform child in indexTransform)
                        {
                            // Unity defers Destroy to the end of the frame, so the old links are
                            // still children while OnEnable runs.
                            UnityEngine.Object.Destroy(child.gameObject);
                        }
                        // Cleared first so the flag reads false when OnEnable is invoked.
                        initializedField.SetValue(__instance, false);
                        onEnableMethod.Invoke(__instance, null);
                    };
                    LocalizationManager.OnLocalizeEvent += onLocalizeHandler;
                }
                // Returning false skips the game's own Init, since this prefix has already built
                // the index.
                return false;
            }
            // With sorting turned off, the game's Init runs unchanged.
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"Unable to load {MethodBase.GetCurrentMethod().Name}\n{ex}");
            // Falls back to the game's Init when anything in this prefix throws.
            return true;
        }
    }
}
