/*
 * Tests for the PANESoundFixes plugin. The constructor installs audio, time and map singletons and
 * an arid level shared with GlobalAccessor. StartPlugin empties the plugin's static clip tables,
 * writes the two config switches and starts the plugin. Tests then drive AudioManager.Update at
 * chosen times, open info panels, show the victory panel, initialize notifications and pick music
 * clips. Results come from what the stub AudioManager records in PlayedSFX and CurrentMusic.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANESoundFixesTests : PluginTest
    {
        private readonly AudioManager audio = new GameObject("Audio").AddComponent<AudioManager>();

        public PANESoundFixesTests()
        {
            AudioManager.Instance = audio;
            TimeManager.Instance = new GameObject("Time").AddComponent<TimeManager>();
            MapGameplay.Instance = new GameObject("Map").AddComponent<MapGameplay>();
            GlobalAccessor.Level = MapGameplay.Instance.Level = new LevelMap { Climate = MapHumidity.Arid };
        }

        private void StartPlugin(bool originalNotification = false, bool noZoom = false)
        {
            // Each start loads the clips into the plugin's static tables; the game starts it once, so they are emptied first.
            foreach (string table in new[] { "buildingAudioClips", "animalAudioClips", "backgroundAudioClips", "multiBuildingAudioClips" })
                Get<System.Collections.IDictionary>(typeof(PANESoundFixes.PANESoundFixes), table).Clear();
            // bool.ToString gives "True" or "False", so the values are lowercased to form JSON
            // literals; the doubled braces yield literal braces in the interpolated string.
            WriteModConfigs($"{{\"UseOriginalNotificationSound\": {originalNotification.ToString().ToLower()}, \"DisableZoomFactorForSounds\": {noZoom.ToString().ToLower()}}}");
            Start<PANESoundFixes.PANESoundFixes>();
        }

        /// <summary>
        /// Clip names in play order; a play without a clip appears as null.
        /// </summary>
        private List<string> Played => audio.PlayedSFX.Select(s => s.clip?.name).ToList();

        [Fact]
        public void VisibleBuildingsAndTheClimateSoundInTurn()
        {
            StartPlugin();
            Building pottery = new GameObject("Pottery").AddComponent<Building>();
            pottery.Type = BuildingType.Pottery;
            pottery.IsVisible = true;
            // The building's own clip is named "own", so the assertion below shows whether a
            // plugin clip replaces it.
            pottery.BuildingSFX = new AudioClip { name = "own" };
            pottery.SouthCornerCell = new CellCoord(4, 5);
            MapGameplay.Instance.Level.StoredBuildings.Add(pottery);

            // At t=10 one Update plays two sounds. The first is the pottery clip (either of two
            // names is accepted), placed at the south corner cell (4,5). The second is the climate
            // sound.
            Time.realtimeSinceStartup = 10f;
            Call(audio, "Update");
            Assert.Contains(Played[0], new[] { "POTTERY", "pottery_r" });
            Assert.Equal(new Vector3(4f, 5f, 0f), audio.PlayedSFX[0].position);
            Assert.Equal(2, Played.Count);

            // One second later nothing new plays; at 12.5 s a third sound plays, so the next turn
            // comes between one and two and a half seconds after the first.
            Time.realtimeSinceStartup = 11f;
            Call(audio, "Update");
            Assert.Equal(2, Played.Count);
            Time.realtimeSinceStartup = 12.5f;
            Call(audio, "Update");
            Assert.Equal(3, Played.Count);
        }

        [Fact]
        public void InfoPanelsPlayTheirBuildingOrAnimalSound()
        {
            StartPlugin();
            MeadowFarmBuilding farm = new GameObject("Farm").AddComponent<MeadowFarmBuilding>();
            farm.ProducedGood = Good.Figs;
            // A meadow farm's sound follows its produced good, so figs give "figfarm".
            new GameObject("Infos").AddComponent<BuildingInfos>().DisplayBuildingInfos(farm);

            InteractiveBuilding dock = new GameObject("Dock").AddComponent<InteractiveBuilding>();
            dock.Type = BuildingType.Dock1;
            dock.BuildingSFX = new AudioClip { name = "dock" };
            new GameObject("Orders").AddComponent<StorageOrdersUI>().DisplayStorageUI(dock);

            AnimalBehavior crocodile = new GameObject("Crocodile").AddComponent<AnimalBehavior>();
            crocodile.AnimalType = MapAnimalType.Crocodile;
            new GameObject("Walker").AddComponent<WalkerInfos>().DisplayContentForWalker(crocodile);

            // The dock keeps its own clip, and the crocodile uses its animal clip. The order
            // matches the order in which the three panels were opened.
            Assert.Equal(new[] { "figfarm", "dock", "CROC_R" }, Played);
        }

        [Fact]
        public void VictoryStopsTheMusic()
        {
            StartPlugin();
            audio.CurrentMusic = new AudioClip();
            // Displaying the victory panel clears the current music.
            new GameObject("Victory").AddComponent<VictoryPanel>().DisplayVictoryPanel();
            Assert.Null(audio.CurrentMusic);
        }

        [Fact]
        public void ClassicFanfareAndNoZoomAttenuationWithTheSwitches()
        {
            StartPlugin(originalNotification: true, noZoom: true);
            NotificationsUI notifications = new GameObject("Notifications").AddComponent<NotificationsUI>();
            SFXTrigger trigger = notifications.gameObject.AddComponent<SFXTrigger>();
            Set(notifications, "_notificationSFX", trigger);
            // With UseOriginalNotificationSound on, Init leaves the notification trigger holding
            // FANFARE1.
            Call(notifications, "Init");
            Assert.Equal("FANFARE1", Get<AudioClip>(trigger, "_sfxClip").name);

            // With DisableZoomFactorForSounds on, the single recorded play has withZoomFactor
            // false.
            audio.PlaySFX(new AudioClip(), false, true, default);
            Assert.False(audio.PlayedSFX.Single().withZoomFactor);
        }

        [Fact]
        public void MusicAlternatesAndRepeatsNoTrackUntilItsPoolIsUsed()
        {
            StartPlugin();
            PopulationManager.Instance = new GameObject("Population").AddComponent<PopulationManager>();
            // A population of 600 falls inside only the large military track's 500 to 1000 range.
            PopulationManager.Instance.TotalPopulation = 600;
            LevelMap level = GlobalAccessor.Level;
            level.MapMusics[MapMusicMode.City].AddRange(new[] { "a", "b" }.Select(n => new LevelMap.MapMusicData { ClipName = n }));
            level.MapMusics[MapMusicMode.Military].Add(new LevelMap.MapMusicData { ClipName = "small", MinPopulationThreshold = 0, MaxPopulationThreshold = 500 });
            level.MapMusics[MapMusicMode.Military].Add(new LevelMap.MapMusicData { ClipName = "large", MinPopulationThreshold = 500, MaxPopulationThreshold = 1000 });

            // Six consecutive picks: every even pick is the military "large" track. Picks 1 and 3
            // are "a" and "b" in either order, so no city track repeats until the two-track pool
            // is used up. Pick 5 may be either.
            List<string> tracks = Enumerable.Range(0, 6).Select(_ => ((AudioClip)Call(audio, "GetNextMusicClip")).name).ToList();

            Assert.Equal(new[] { "large", "large", "large" }, new[] { tracks[0], tracks[2], tracks[4] });
            Assert.Equal(new[] { "a", "b" }, new[] { tracks[1], tracks[3] }.OrderBy(t => t));
            Assert.Contains(tracks[5], new[] { "a", "b" });
        }
    }
}
