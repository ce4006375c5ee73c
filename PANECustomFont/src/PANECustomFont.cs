/*
 * A BepInEx plugin that swaps in one custom TextMeshPro font for every TMP_Text object in the
 * game. Awake reads the font file name from ModConfigs.json, builds a TMP_FontAsset from that file
 * and installs the Harmony patches only if the asset was created. Once installed, the text setter
 * and the font getter and setter all route through setFontPatch, which forces the shared custom
 * asset. The postfix patches reassign text on labels that never get new text on their own, so they
 * too are pushed through the text setter.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using I2.Loc.SimpleJSON;
using UnityEngine.UI;

namespace PANECustomFont
{
    [BepInPlugin(ModGUID, ModName, VersionString)]
    public class PANECustomFont : BaseUnityPlugin
    {
        private const string ModGUID = "PANECustomFont";
        private const string ModName = "PANE_CustomFont";
        private const string VersionString = "0.0.1";

        /// <summary>
        /// Kept static because the static Harmony patch methods cannot reach the instance Logger.
        /// </summary>
        private static BepInEx.Logging.ManualLogSource logger;

        /// <summary>
        /// The single replacement asset used by every patch; it is non-null whenever the patches
        /// are active, because patching happens only after it loads.
        /// </summary>
        private static TMP_FontAsset fontAsset;

        private void Awake()
        {
            logger = this.Logger;
            logger.LogInfo($"Plugin {ModGUID} is loaded!");

            string fontPath = string.Empty;

            string configPath = System.IO.Path.Combine(Application.dataPath, "../ModConfigs.json");
            // With no config file, the feature stays on but fontPath stays empty, so the error
            // message below reports an empty path.
            bool isEnabled = true;
            if (System.IO.File.Exists(configPath))
            {
                try
                {
                    JSONNode json = JSON.Parse(System.IO.File.ReadAllText(configPath));
                    // isEnabled is assigned before the file name is read, so if a later step
                    // throws, the flag keeps the parsed value while fontPath stays empty.
                    isEnabled = json["EnableCustomFont"].AsBool;
                    string fontFileName = json["CustomFontFileName"].Value;

                    fontPath = System.IO.Path.Combine(Application.dataPath, "../ModResources/Fonts/" + fontFileName);
                }
                catch (Exception)
                {
                    logger.LogInfo("Invalid ModConfigs.json file. Ensure that file format is a valid JSON.");
                }
            }

            // Built before loading so the two failure branches (null asset or exception) log the
            // same text.
            string fontError = $"Error loading font from font file: {fontPath}. Make sure it exists and is a valid TTF file.";

            if (isEnabled)
            {
                try
                {
                    fontAsset = TMP_FontAsset.CreateFontAsset(new Font(fontPath));

                    if (fontAsset != null)
                    {
                        logger.LogInfo($"Successfully loaded font file: {fontPath}");
                        // Applies every HarmonyPatch-attributed method declared in this class;
                        // when the font fails to load, nothing is patched and the game keeps its
                        // own fonts.
                        Harmony.CreateAndPatchAll(typeof(PANECustomFont));
                        logger.LogInfo("PANECustomFont applied!");
                    }
                    else
                    {
                        logger.LogInfo(fontError);
                    }
                }
                catch (Exception)
                {
                    logger.LogInfo(fontError);
                }
            }
        }

        /// <summary>
        /// Runs before every text assignment, so the font is replaced before the original setter
        /// lays out the new string.
        /// </summary>
        [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.text), MethodType.Setter), HarmonyPrefix]
        private static bool setTextPatch(TMP_Text __instance)
        {
            // Need to replace font first / set new font as the current font asset to force all created asset characters to replace glyphs from old font (if a character was already generated for that font).
            __instance.font = fontAsset;
            // Returning true lets the original text setter run after the font swap.
            return true;
        }

        /// <summary>
        /// Replaces the original font setter entirely: whatever value the caller assigns, the
        /// object ends up with the custom asset.
        /// </summary>
        [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.font), MethodType.Setter), HarmonyPrefix]
        private static bool setFontPatch(TMP_Text __instance, ref TMP_FontAsset ___m_fontAsset, ref bool ___m_havePropertiesChanged)
        {
            // Without this early exit, every text set and font get would reload the asset and
            // dirty the mesh, since both call this setter each time.
            if (___m_fontAsset == fontAsset)
            {
                return false;
            }

            ___m_fontAsset = fontAsset;
            // LoadFontAsset is non-public, so it is reached by reflection after the private field
            // has been overwritten.
            __instance.GetType().GetMethod("LoadFontAsset", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(__instance, new object[] {});
            ___m_havePropertiesChanged = true;
            // Marking vertices and layout dirty makes the component rebuild its mesh with the new
            // glyphs.
            __instance.SetVerticesDirty();
            __instance.SetLayoutDirty();
            // False skips the original setter, which would otherwise store the caller's font.
            return false;
        }

        /// <summary>
        /// Reading font first forces the custom asset through the setter; returning true then lets
        /// the original getter return that asset.
        /// </summary>
        [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.font), MethodType.Getter), HarmonyPrefix]
        private static bool getFontPatch(TMP_Text __instance)
        {
            // Need to replace font first / set new font as the current font asset to force all created asset characters to replace glyphs from old font (if a character was already generated for that font).
            __instance.font = fontAsset;
            return true;
        }

        // We need to apply custom font to texts that are not in any Localization system, including:
        // - Numbers in statistics in Population Overseer.
        [HarmonyPatch(typeof(PopulationOverseer), "OnEnable"), HarmonyPostfix]
        private static void PopulationOverseerOnEnablePatch()
        {
            // Assigning each label's text to itself triggers the patched text setter, which
            // applies the font without changing the string.
            TextMeshProUGUI[] statsPopAge = GameObject.Find("Canvas/UI/Overseers/PopulationOverseer/Background/PanelContent/StatsPopAge").GetComponentsInChildren<TextMeshProUGUI>();
            foreach (TextMeshProUGUI item in statsPopAge)
            {
                item.text = item.text;
            }
            TextMeshProUGUI[] statsPopTotal = GameObject.Find("Canvas/UI/Overseers/PopulationOverseer/Background/PanelContent/StatsPopTotal").GetComponentsInChildren<TextMeshProUGUI>();
            foreach (TextMeshProUGUI item in statsPopTotal)
            {
                item.text = item.text;
            }
            TextMeshProUGUI[] statsPopHouse = GameObject.Find("Canvas/UI/Overseers/PopulationOverseer/Background/PanelContent/StatsPopHouse").GetComponentsInChildren<TextMeshProUGUI>();
            foreach (TextMeshProUGUI item in statsPopHouse)
            {
                item.text = item.text;
            }
        }

        // - Numbers in give money menu (500, 1000, 2000, 5000, Everything)
        [HarmonyPatch(typeof(GiveMoneyLauncher), "Refresh"), HarmonyPostfix]
        private static void GiveMoneyLauncherRefreshPatch()
        {
            TextMeshProUGUI[] tmps = GameObject.Find("Canvas/UI/PopUpAnchor/GiveMoneyPopup(Clone)/Content/Background/GiftAmount").GetComponentsInChildren<TextMeshProUGUI>();
            foreach (TextMeshProUGUI item in tmps)
            {
                // Refresh can run many times, so the check stops the tags from being prepended
                // again on each call.
                if (!item.text.StartsWith("<align"))
                {
                    // Assigning text here also goes through the patched setter, so these labels
                    // get the custom font as well.
                    item.text = "<align=\"right\"><size=84%>" + item.text;
                }
            }

            //500
            GameObject priceSpacer = GameObject.Find("Canvas/UI/PopUpAnchor/GiveMoneyPopup(Clone)/Content/Background/GiftAmount/Amount500/ButtonBkg/background/price/Spacer");
            // The same Spacer child is hidden under each of the five amount buttons (500, 1000,
            // 2000, 5000 and all).
            priceSpacer.SetActive(false);
            //1000
            priceSpacer = GameObject.Find("Canvas/UI/PopUpAnchor/GiveMoneyPopup(Clone)/Content/Background/GiftAmount/Amount1000/ButtonBkg/background/price/Spacer");
            priceSpacer.SetActive(false);
            //2000
            priceSpacer = GameObject.Find("Canvas/UI/PopUpAnchor/GiveMoneyPopup(Clone)/Content/Background/GiftAmount/Amount2000/ButtonBkg/background/price/Spacer");
            priceSpacer.SetActive(false);
            //5000
            priceSpacer = GameObject.Find("Canvas/UI/PopUpAnchor/GiveMoneyPopup(Clone)/Content/Background/GiftAmount/Amount5000/ButtonBkg/background/price/Spacer");
            priceSpacer.SetActive(false);
            //everything
            priceSpacer = GameObject.Find("Canvas/UI/PopUpAnchor/GiveMoneyPopup(Clone)/Content/Background/GiftAmount/AmountAll/ButtonBkg/background/price/Spacer");
            priceSpacer.SetActive(false);
        }

        // Menu panel:
        // - Version No: Not in Localization
        // - Copyright indication: Miscellaneous/UIBuildName
        [HarmonyPatch(typeof(MainMenuManager), "Update"), HarmonyPostfix]
        private static void MainMenuManagerUpdatePatch(MainMenuManager __instance)
        {
            MainMenuPanel mainMenuPanel = __instance.CurrentPanel;
            // Update runs every frame, so the legal labels are reassigned on each frame while the
            // menu or title panel is shown.
            if (mainMenuPanel == __instance.GetPanel<MenuMenuPanel>() || mainMenuPanel == __instance.GetPanel<MenuTitlePanel>())
            {
                GameObject legal = GameObject.Find("Canvas/Panel_BottomScreen_Foreground/Legal");
                // The Legal object may be absent from the scene, so a null result is skipped
                // instead of read.
                if (legal != null)
                {
                    TextMeshProUGUI[] tmps = legal.GetComponentsInChildren<TextMeshProUGUI>();
                    foreach (TextMeshProUGUI item in tmps)
                    {
                        item.text = item.text;
                    }
                }
            }
        }
    }
}
