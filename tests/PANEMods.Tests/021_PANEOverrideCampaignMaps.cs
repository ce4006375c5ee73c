/*
 * Checks that loose .bytes files in the game folder's Campaign directory replace built-in campaign
 * maps, and that loaded levels get their map name and campaign period corrected. It also checks
 * that map-editor saves rename the level and, when configured, wipe its running state. Each test
 * writes the mod config before starting the plugin. Tests set GlobalAccessor.CurrentMode before
 * loading or saving, because the expected outcome differs between the level editor and the game.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEOverrideCampaignMapsTests : PluginTest
    {
        private void StartPlugin(bool resetDate)
        {
            // bool.ToString gives "True" or "False", so the value is lowercased to form a valid
            // JSON literal.
            WriteModConfigs($"{{\"ResetStartingDateInMapEditor\": {resetDate.ToString().ToLower()}}}");
            Start<PANEOverrideCampaignMaps.PANEOverrideCampaignMaps>();
        }

        [Fact]
        public void MapsLoadFromLooseBytesFiles()
        {
            StartPlugin(false);
            Directory.CreateDirectory(Path.Combine(GameFolder, "Campaign"));
            // An empty file is enough here: only where the map is loaded from is checked, not its
            // content.
            File.WriteAllText(Path.Combine(GameFolder, "Campaign/Archaic01-Nekhen.bytes"), "");

            LevelMap campaign = LevelMap.LoadMap("Campaign/Archaic01-Nekhen", true);
            Assert.False(campaign.LoadedFromResources);
            Assert.Equal(Path.Combine(GameFolder, "Campaign/Archaic01-Nekhen.bytes"), Path.GetFullPath(campaign.MapPath));

            // Without a matching loose file, another campaign map still comes from resources.
            Assert.True(LevelMap.LoadMap("Campaign/Archaic02-MenNefer", true).LoadedFromResources);
            // A path outside Campaign is not read from resources.
            Assert.False(LevelMap.LoadMap("Saves/mine.bytes", true).LoadedFromResources);
        }

        [Fact]
        public void MapNameAndPeriodAreFixedOnLoad()
        {
            StartPlugin(false);
            GlobalAccessor.CurrentMode = GlobalAccessor.GameMode.InGame;
            // The mission's CityName key is expected to select both the campaign map name and the
            // period, replacing the stored MapName.
            LevelMap mission = Reload(new LevelMap { CityName = "Missions/#207_name", MapName = "Mission207" });
            Assert.Equal(("Archaic04a-Abedju", Period.Archaic), (mission.MapName, mission.CampaignPeriod));

            // With only a MapName given, the period is expected to follow that name.
            Assert.Equal(Period.NewKingdom, Reload(new LevelMap { MapName = "NewKingdom02b-Baki" }).CampaignPeriod);
        }

        [Fact]
        public void MapEditorRenamesAndResetsTheMapOnSaving()
        {
            StartPlugin(true);
            GlobalAccessor.CurrentMode = GlobalAccessor.GameMode.LevelEditor;
            string path = Path.Combine(GameFolder, "map.map");
            LevelMap level = new LevelMap
            {
                CityName = "Missions/#C45_name", StartingYear = -750, CurrentYear = -740, CurrentMonth = Month.June, CurrentDay = 12,
                DebtCount = 2, GiftMadeThisYear = 3, LastGiftMadeYear = -741, PharaohRank = PharaohRank.High, CurrentSalaryRank = PharaohRank.Pharaoh,
            };
            level.Notifications.Add(new NotificationContext());
            level.InstantiatedEvents.Add(new ScriptedEvent());

            MapEditor editor = new GameObject("Editor").AddComponent<MapEditor>();
            Set(editor, "_level", level);
            // Invoking the editor's save-parameters handler by reflection renames the level from
            // its CityName.
            Call(editor, "ModalSave_MapParameters");
            Assert.Equal("AncientConquerors01-PiYer", level.MapName);

            level.SaveMap(path);
            // With ResetStartingDateInMapEditor on, saving rewinds CurrentYear to StartingYear and
            // the date to January 0, and zeroes the debt and gift counters. It also copies
            // PharaohRank (High) into CurrentSalaryRank.
            Assert.Equal((-750, Month.January, 0, 0, 0, -99999999, PharaohRank.High), (level.CurrentYear, level.CurrentMonth, level.CurrentDay, level.DebtCount, level.GiftMadeThisYear, level.LastGiftMadeYear, level.CurrentSalaryRank));
            Assert.Empty(level.Notifications);
            Assert.Empty(level.InstantiatedEvents);
            Assert.True(File.Exists(path));
        }

        [Fact]
        public void SavesOutsideTheEditorOrWithTheSwitchOffKeepTheirDate()
        {
            StartPlugin(false);
            GlobalAccessor.CurrentMode = GlobalAccessor.GameMode.LevelEditor;
            LevelMap level = new LevelMap { CityName = "Missions/#C45_name", StartingYear = -750, CurrentYear = -740 };
            level.SaveMap(Path.Combine(GameFolder, "map.map"));
            // With the switch off the year stays at -740, yet the editor save still renames the
            // map.
            Assert.Equal((-740, "AncientConquerors01-PiYer"), (level.CurrentYear, level.MapName));

            GlobalAccessor.CurrentMode = GlobalAccessor.GameMode.InGame;
            LevelMap game = new LevelMap { CityName = "Missions/#C46_name" };
            game.SaveMap(Path.Combine(GameFolder, "game.sav"));
            // In game mode a save leaves MapName untouched.
            Assert.Null(game.MapName);
        }
    }
}
