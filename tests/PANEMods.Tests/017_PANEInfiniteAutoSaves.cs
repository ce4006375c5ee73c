/*
 * Checks when the autosave plugin writes named yearly saves. The constructor points saves at the
 * game folder, turns on the game's autosave and sets a Thebes map at month 0 of year -50. Each
 * test changes the year and then the day on a TimeManager and checks which save files exist.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEInfiniteAutoSavesTests : PluginTest
    {
        private readonly TimeManager time = new GameObject("Time").AddComponent<TimeManager>();

        public PANEInfiniteAutoSavesTests()
        {
            SerializationSettings.CurrentFamilySavePath = GameFolder;
            GlobalAccessor.PlayerOptions.Gameplay.AutoSaveEnabled = true;
            GlobalAccessor.Level = new LevelMap { CityName = "Cities/#Thebes", CurrentMonth = 0, CurrentYear = -50 };
            Translate("Cities/#Thebes", "Thebes");
            UIManager.Instance = new GameObject("UI").AddComponent<UIManager>();
        }

        private string[] Saves => Directory.GetFiles(GameFolder, "*." + SerializationSettings.SaveExtension);

        [Fact]
        public void FirstDayOfTheYearWritesANewNamedSave()
        {
            Start<PANEInfiniteAutoSaves.PANEInfiniteAutoSaves>();
            time.IncrementYear();
            // A year change alone writes nothing and leaves the game's own autosave option on.
            Assert.Empty(Saves);
            Assert.True(GlobalAccessor.PlayerOptions.Gameplay.AutoSaveEnabled);

            SerializationSettings.CurrentFamilySavePath = Path.Combine(GameFolder, "New family");
            time.CurrentDay = 1;

            // The name comes from the translated city, month 0 as Jan and year -50 as 50 BC, and
            // the file goes to the path current when day 1 is set, not the one current at the year
            // change.
            Assert.StartsWith("Thebes-Jan-50-BC-", Path.GetFileName(Assert.Single(Directory.GetFiles(SerializationSettings.CurrentFamilySavePath))));
            // The game is not left paused after saving.
            Assert.False(time.IsPaused);
        }

        [Fact]
        public void NoSaveWhenTheGamesAutosaveIsOff()
        {
            Start<PANEInfiniteAutoSaves.PANEInfiniteAutoSaves>();
            GlobalAccessor.PlayerOptions.Gameplay.AutoSaveEnabled = false;
            time.IncrementYear();
            time.CurrentDay = 1;
            Assert.Empty(Saves);
        }

        [Fact]
        public void SwitchOffKeepsTheRollingAutosave()
        {
            WriteModConfigs("{\"EnableInfiniteAutoSaves\": false}");
            Start<PANEInfiniteAutoSaves.PANEInfiniteAutoSaves>();
            time.IncrementYear();
            time.CurrentDay = 1;
            // With the switch off, the game's single rolling AutoSave file is written instead.
            Assert.Equal("AutoSave." + SerializationSettings.SaveExtension, Path.GetFileName(Assert.Single(Saves)));
        }
    }
}
