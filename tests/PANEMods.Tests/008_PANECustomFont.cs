/*
 * Tests for the custom font plugin. StartWithFont writes a small file into ModResources/Fonts (or
 * skips writing it) and a config that enables the font, then starts the plugin. The tests check
 * that text components end up with a font asset named after the file, whatever sets their font,
 * that particular scene texts take the font when their screens open or update, and that a missing
 * file logs an error and patches nothing.
 */
using System.IO;
using TMPro;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANECustomFontTests : PluginTest
    {
        private void StartWithFont(bool fileExists = true)
        {
            Directory.CreateDirectory(Path.Combine(GameFolder, "ModResources/Fonts"));
            if (fileExists) File.WriteAllBytes(Path.Combine(GameFolder, "ModResources/Fonts/Papyrus.ttf"), new byte[] { 0, 1, 0, 0 });
            // The asset name the tests expect, "Papyrus", is this file name without its extension.
            WriteModConfigs("{\"EnableCustomFont\": true, \"CustomFontFileName\": \"Papyrus.ttf\"}");
            Start<PANECustomFont.PANECustomFont>();
        }

        private static TextMeshProUGUI Label(string path, string text)
        {
            // Adds a text component to the object ScenePath returns for the path, then gives it
            // its starting text.
            TextMeshProUGUI label = ScenePath(path).AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        [Fact]
        public void EveryTextGetsTheCustomFontWhateverTheCallerSets()
        {
            StartWithFont();
            TextMeshProUGUI label = new GameObject("Label").AddComponent<TextMeshProUGUI>();
            label.text = "Hello";
            // Setting the text alone is enough for the label to take the custom font.
            Assert.Equal("Papyrus", Get<TMP_FontAsset>(label, "m_fontAsset").name);

            // Assigning another font through the setter is overridden.
            label.font = new TMP_FontAsset { name = "Other" };
            Assert.Equal("Papyrus", Get<TMP_FontAsset>(label, "m_fontAsset").name);

            // Even a direct write to the private field is masked, because the getter still returns
            // the custom font.
            Set(label, "m_fontAsset", new TMP_FontAsset { name = "Saved" });
            Assert.Equal("Papyrus", label.font.name);
        }

        [Fact]
        public void UnlocalizedTextsAreResetSoTheyTakeTheFont()
        {
            // These labels exist before the plugin starts, so they need the reset that later
            // screen events trigger.
            TextMeshProUGUI stats = Label("Canvas/UI/Overseers/PopulationOverseer/Background/PanelContent/StatsPopAge", "42");
            Label("Canvas/UI/Overseers/PopulationOverseer/Background/PanelContent/StatsPopTotal", "1");
            Label("Canvas/UI/Overseers/PopulationOverseer/Background/PanelContent/StatsPopHouse", "2");
            TextMeshProUGUI legal = Label("Canvas/Panel_BottomScreen_Foreground/Legal", "(c)");
            GameObject amounts = ScenePath("Canvas/UI/PopUpAnchor/GiveMoneyPopup(Clone)/Content/Background/GiftAmount");
            TextMeshProUGUI amount = amounts.AddComponent<TextMeshProUGUI>();
            amount.text = "500";
            GameObject spacer = null;
            // Each of the five gift buttons gets a spacer under its price and is placed under
            // GiftAmount; spacer ends up holding the last one.
            foreach (string button in new[] { "Amount500", "Amount1000", "Amount2000", "Amount5000", "AmountAll" })
            {
                spacer = ScenePath("Spacer");
                GameObject buttonRoot = ScenePath(button + "/ButtonBkg/background/price");
                spacer.transform.SetParent(buttonRoot.transform);
                buttonRoot.transform.parent.parent.parent.SetParent(amounts.transform);
            }
            StartWithFont();

            // Invoking the private OnEnable of the population overseer resets the stats text so
            // that it takes the font.
            typeof(PopulationOverseer).GetMethod("OnEnable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(new GameObject("Overseer").AddComponent<PopulationOverseer>(), null);
            Assert.Equal("Papyrus", Get<TMP_FontAsset>(stats, "m_fontAsset").name);

            GiveMoneyLauncher gifts = new GameObject("Gifts").AddComponent<GiveMoneyLauncher>();
            // Refresh wraps the amount in right-align and 84% size tags and hides the spacer
            // checked here.
            gifts.Refresh();
            Assert.Equal("<align=\"right\"><size=84%>500", amount.text);
            Assert.False(spacer.activeSelf);

            MainMenuManager menu = new GameObject("Menu").AddComponent<MainMenuManager>();
            menu.CurrentPanel = ScenePath("MenuPanel").AddComponent<MenuMenuPanel>();
            menu.CurrentPanel.transform.SetParent(menu.transform);
            // A main menu Update with a MenuMenuPanel as child gives the Legal label the font.
            typeof(MainMenuManager).GetMethod("Update", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(menu, null);
            Assert.Equal("Papyrus", Get<TMP_FontAsset>(legal, "m_fontAsset").name);
        }

        [Fact]
        public void WithoutTheFontFileNothingIsPatched()
        {
            StartWithFont(fileExists: false);
            // Without the file the error is logged, and a new label keeps a null font.
            Assert.Contains("Error loading font from font file", Log);
            TextMeshProUGUI label = new GameObject("Label").AddComponent<TextMeshProUGUI>();
            label.text = "Hello";
            Assert.Null(label.font);
        }
    }
}
