/*
 * Checks the localization plugin against game classes. The constructor makes
 * ModResources/Localizations under the game folder and then starts the plugin, and each test
 * writes files there before calling game code. The CSV test runs the core scene manager's private
 * parse method and reads translations back. The voice tests put audio files under
 * language/Voice/kind folders and read the name of the clip a panel returns.
 */
using System.IO;
using System.Reflection;
using I2.Loc;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANECustomLocalizationTests : PluginTest
    {
        /// <summary>
        /// Root folder that all tests write into; the constructor creates it before the plugin
        /// starts.
        /// </summary>
        private string Localizations => Path.Combine(GameFolder, "ModResources/Localizations");

        public PANECustomLocalizationTests()
        {
            Directory.CreateDirectory(Localizations);
            Start<PANECustomLocalization.PANECustomLocalizationPlugin>();
        }

        /// <summary>
        /// Makes Localizations/&lt;language&gt;/Voice/&lt;kind&gt; and writes a four-byte file in
        /// it. For example, ("Polish", "Mission", "101_briefing.wav") yields
        /// .../Polish/Voice/Mission/101_briefing.wav. The tests check only the clip name, which is
        /// the file name without its extension.
        /// </summary>
        private string Voice(string language, string kind, string file)
        {
            string folder = Path.Combine(Localizations, language, "Voice", kind);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, file), new byte[4]);
            return folder;
        }

        [Fact]
        public void ModCsvsAreMergedIntoTheGamesLocalization()
        {
            Translate("Menu/#Quit", "Quit");
            // The French cell is quoted and its inner quotes are doubled, so the expected value
            // Jouer, "vite" checks both the comma and the quote unescaping.
            File.WriteAllText(Path.Combine(Localizations, "extra.csv"), "Key,Type,Desc,English [en],French [fr]\nMenu/#Play,Text,,Play now,\"Jouer, \"\"vite\"\"\"\n");
            // The same key appears in a .txt file, yet English must still read Play now, so only
            // .csv files are expected to be merged.
            File.WriteAllText(Path.Combine(Localizations, "notes.txt"), "Menu/#Play,Nope");

            // The parse method is private, so it is run through reflection on a fresh
            // CoreSceneManager with no arguments.
            typeof(CoreSceneManager).GetMethod("ParseCustomStreamingAssetsLocalizations", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(new GameObject("Core").AddComponent<CoreSceneManager>(), null);

            Assert.Equal("Play now", LocalizationManager.GetTranslation("Menu/#Play"));
            Assert.Equal("Jouer, \"vite\"", LocalizationManager.GetTranslation("Menu/#Play", overrideLanguage: "French"));
            // The key added by Translate before the merge must survive it.
            Assert.Equal("Quit", LocalizationManager.GetTranslation("Menu/#Quit"));
        }

        [Fact]
        public void UnvoicedLanguagesTakeVoiceOversFromModResources()
        {
            LocalizationManager.CurrentLanguage = "Polish";
            Voice("Polish", "Mission", "101_briefing.wav");
            Voice("Polish", "Walker", "Carrier_Hello.mp3");
            try
            {
                Assert.Equal("101_briefing", new GameObject("Briefing").AddComponent<BriefingPanel>().GetBriefingVoiceOver("Missions/#101_briefing").name);
                // No victory file was written, so the game's clip, named after the key, is
                // expected.
                Assert.Equal("Missions/#101_victory", new GameObject("Victory").AddComponent<VictoryPanel>().GetVictoryVoice("Missions/#101_victory").name);
                // The key is lower case but the file is Carrier_Hello, so the lookup is expected
                // to ignore letter case.
                Assert.Equal("Carrier_Hello", new GameObject("Walker").AddComponent<WalkerInfos>().GetWalkerVoiceOver("Walkers/#carrier_hello").name);
            }
            finally
            {
                // The current language is static game state; restoring it keeps later tests on
                // English.
                LocalizationManager.CurrentLanguage = "English";
            }
        }

        [Fact]
        public void VoicedLanguagesKeepTheGamesClip()
        {
            Voice("English", "Mission", "101_briefing.wav");
            // English is voiced, so even with a mod file present the game's clip, named after the
            // key, stays.
            Assert.Equal("Missions/#101_briefing", new GameObject("Briefing").AddComponent<BriefingPanel>().GetBriefingVoiceOver("Missions/#101_briefing").name);
        }
    }
}
