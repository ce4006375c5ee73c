/*
 * Checks the menu plugin's changes to the main menu, campaign selector, loading screen, save
 * dialog, briefing, mission details and options panel. The constructor installs a fresh main menu
 * and audio manager, clears the map and enters missions mode. StartPlugin writes both campaign
 * switches into the config before starting, so each test picks them. Text and Panel build the UI
 * parts that game components read through private fields, and panels are parented under the menu
 * so it can switch to them. Most tests call a game method and then read labels, active flags or
 * the menu's current panel.
 */
using System.Collections.Generic;
using System.IO;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEMenuImprovementsTests : PluginTest
    {
        private readonly MainMenuManager menu = new GameObject("MainMenu").AddComponent<MainMenuManager>();

        public PANEMenuImprovementsTests()
        {
            MainMenuManager.Instance = menu;
            AudioManager.Instance = new GameObject("Audio").AddComponent<AudioManager>();
            MapGameplay.Instance = null;
            GlobalAccessor.CurrentMode = GlobalAccessor.GameMode.Missions;
            Translate("Menu/_BC", "BC");
            Translate("Menu/_AD", "AD");
        }

        private void StartPlugin(bool originalProgression = false, bool singleMissions = false)
        {
            // The booleans are lowercased because JSON accepts only true and false, and both keys
            // are always written, so the switch not asked for is explicitly off.
            WriteModConfigs($"{{\"OriginalCampaignProgression\": {originalProgression.ToString().ToLower()}, \"AllowSingleMissionsAsCampaignMissions\": {singleMissions.ToString().ToLower()}}}");
            Start<PANEMenuImprovements.PANEMenuImprovements>();
        }

        private static TextMeshProUGUI Text(object owner, string field, string text = "")
        {
            TextMeshProUGUI label = new GameObject(field).AddComponent<TextMeshProUGUI>();
            label.text = text;
            // The label is stored in the owner's private field, so the component writes to it as
            // it would in the scene.
            Set(owner, field, label);
            return label;
        }

        private T Panel<T>() where T : MainMenuPanel
        {
            T panel = new GameObject(typeof(T).Name).AddComponent<T>();
            // Parenting under the menu object puts the panel where the main menu manager can find
            // and show it.
            panel.transform.SetParent(menu.transform);
            return panel;
        }

        [Fact]
        public void MenuTweensRunThreeTimesFasterUntilLoading()
        {
            StartPlugin();
            CoreUIManager.Instance = new GameObject("CoreUI").AddComponent<CoreUIManager>();
            Call(menu, "Init");
            // Init of the main menu speeds DOTween to three times normal.
            Assert.Equal(3f, DOTween.timeScale);

            LoadingScreenManager loading = new GameObject("Loading").AddComponent<LoadingScreenManager>();
            Call(loading, "OnEnable");
            // Enabling the loading screen puts DOTween back to normal speed.
            Assert.Equal(1f, DOTween.timeScale);

            GameObject play = new GameObject("Play");
            bool clicked = false;
            play.AddComponent<Button>().onClick.AddListener(() => clicked = true);
            Set(loading, "_playButton", play);
            // When loading completes, the plugin presses the play button itself, and the listener
            // records the press.
            Call(loading, "LoadingComplete");
            Assert.True(clicked);
        }

        [Fact]
        public void YearsAreShownAsBcOrAd()
        {
            StartPlugin();
            CampaignMapEntryWidget entry = new GameObject("Entry").AddComponent<CampaignMapEntryWidget>();
            TextMeshProUGUI entryDate = Text(entry, "_DateText");
            entry.Inflate(new LevelMap { StartingYear = -3100 });
            // A negative year reads as BC, so -3100 shows as 3100 BC.
            Assert.Equal("3100 BC", entryDate.text);

            DynastyButton dynasty = new GameObject("Dynasty").AddComponent<DynastyButton>();
            TextMeshProUGUI dynastyDate = Text(dynasty, "_Date", "-3100 - 30");
            dynasty.Inflate("Archaic", Period.Archaic);
            // Both ends of a period range are converted: -3100 becomes 3100 BC and 30 becomes 30
            // AD.
            Assert.Equal("3100 BC - 30 AD", dynastyDate.text);
            dynastyDate.text = "12";
            dynasty.Inflate(CustomMapsSource.Local);
            // Inflating with a custom maps source leaves the date text as it was set.
            Assert.Equal("12", dynastyDate.text);

            Assert.Equal("30 AD", Call(Panel<CampaignSelector>(), "FormatDate", 30));
        }

        [Fact]
        public void FamilyNameInputIsNotItalic()
        {
            StartPlugin();
            CreateFamilyManager family = new GameObject("Family").AddComponent<CreateFamilyManager>();
            TMP_InputField input = new GameObject("Input").AddComponent<TMP_InputField>();
            input.textComponent = new GameObject("Text").AddComponent<TextMeshProUGUI>();
            input.textComponent.fontStyle = FontStyles.Italic;
            Set(family, "_inputField", input);
            Call(family, "Init");
            // Init replaces the input's italic style with normal.
            Assert.Equal(FontStyles.Normal, input.textComponent.fontStyle);
        }

        [Fact]
        public void InGameSaveDialogWarnsOfAnExistingSave()
        {
            StartPlugin();
            GlobalAccessor.CurrentMode = GlobalAccessor.GameMode.InGame;
            SerializationSettings.CurrentFamilySavePath = GameFolder;
            // An empty file is enough for Thebes to count as an existing save in the family
            // folder.
            File.WriteAllText(Path.Combine(GameFolder, "Thebes." + SerializationSettings.SaveExtension), "");
            // ScenePath creates the background object at the path the plugin looks it up by.
            GameObject background = ScenePath("CoreCanvas/InGame_SaveGame/CreateSave/Content/Create/Center/Background");
            InGameCreateSave dialog = new GameObject("Save").AddComponent<InGameCreateSave>();
            Button create = new GameObject("Create").AddComponent<Button>();
            TMP_InputField name = new GameObject("Name").AddComponent<TMP_InputField>();
            Set(dialog, "m_CreateButton", create);
            Set(dialog, "m_NameInputField", name);
            TextMeshProUGUI title = Text(dialog, "m_TitleText");

            name.text = "Memphis";
            dialog.Show();
            Assert.Equal("Menu/#Enter_Save_Name", title.text);
            // A new name keeps the prompt title and an enabled create button.
            Assert.True(create.interactable);

            name.text = "Thebes";
            dialog.CheckSaveNameValidity();
            Assert.Equal("Menu/#Save_Already_Exists", title.text);
            Assert.False(create.interactable);
            // Typing an existing save name swaps the title to the warning, disables create and
            // hides the background.
            Assert.False(background.activeSelf);

            name.text = "Karnak";
            dialog.CheckSaveNameValidity();
            // A name with no matching save shows the background again.
            Assert.True(background.activeSelf);
        }

        [Fact]
        public void CampaignSelectorIsCleanedUp()
        {
            StartPlugin(originalProgression: true);
            Translate("Missions/#206_period", "Early dynasties");
            GameObject legal = ScenePath("Canvas/Panel_BottomScreen_Foreground/Legal");
            GameObject missions = ScenePath("Canvas/Panel_Campaign/Informations/Missions");
            CampaignSelector selector = Panel<CampaignSelector>();
            TextMeshProUGUI date = Text(selector, "_DateText", "old date");
            TextMeshProUGUI description = Text(selector, "_DescriptionText", "old description");
            selector.TransitionTo();
            // TransitionTo empties the stale date and description and hides the legal footer and
            // the missions block.
            Assert.Equal(("", ""), (date.text, description.text));
            Assert.False(legal.activeSelf);
            Assert.False(missions.activeSelf);

            CampaignMap map = new GameObject("Map").AddComponent<CampaignMap>();
            Set(selector, "_campaignWIdget", map);
            CampaignCity done = new GameObject("Done").AddComponent<CampaignCity>(), current = new GameObject("Current").AddComponent<CampaignCity>();
            done.State = CampaignCity.ECampaignCityStatus.DONE;
            current.State = CampaignCity.ECampaignCityStatus.CURRENT;
            // The current city's map file name decides which period title is appended to the date.
            Set(current, "_mapFileName", "Archaic04b-Behdet");
            map.Cities.AddRange(new[] { done, current });
            date.text = "3100 BC";
            selector.Inflate();
            selector.Inflate();
            // Inflate runs twice, yet the translated period title is appended only once, in bold
            // on a new line.
            Assert.Equal("3100 BC\n<b>Early dynasties</b>", date.text);
            // Finished cities are hidden on the map.
            Assert.False(done.gameObject.activeSelf);
        }

        [Fact]
        public void CurrentCityShowsItsMissionIconAndTagline()
        {
            StartPlugin();
            Translate("Missions/#205_tagline", "Copper mines");
            CampaignCity city = new GameObject("City").AddComponent<CampaignCity>();
            GameObject monument = new GameObject("Monument"), military = new GameObject("Military");
            TooltipUser tooltip = military.AddComponent<TooltipUser>();
            Set(city, "_monumentMissionIcon", monument);
            Set(city, "_militaryMissionIcon", military);
            Set(city, "_mapFileName", "Archaic03-Timna");
            GlobalAccessor.MilitaryMissions.Add("Archaic03-Timna");
            GlobalAccessor.MonumentsMissions.Add("Archaic03-Timna");

            city.SetState(CampaignCity.ECampaignCityStatus.CURRENT);
            // The map is in both mission lists, yet only the military icon shows.
            Assert.Equal((true, false), (military.activeSelf, monument.activeSelf));
            // The icon's tooltip takes the mission's tagline key.
            Assert.Equal("Missions/#205_tagline", tooltip.TooltipLocale);

            city.SetState(CampaignCity.ECampaignCityStatus.DONE);
            // Leaving the current state hides the icon again.
            Assert.False(military.activeSelf);
            GlobalAccessor.MilitaryMissions.Clear();
            // The mission lists are global, so they are cleared for later tests.
            GlobalAccessor.MonumentsMissions.Clear();
        }

        [Fact]
        public void PeriodIntroVideoPlaysFromModResourcesThenReturnsToTheSelector()
        {
            StartPlugin();
            string video = Path.Combine(GameFolder, "ModResources/Videos/pre_dynastic_big.mp4");
            Directory.CreateDirectory(Path.GetDirectoryName(video));
            // The video file sits under the game folder's ModResources, and its content does not
            // matter because only the URL is checked.
            File.WriteAllText(video, "");
            MenuIntroPanel intro = Panel<MenuIntroPanel>();
            VideoPlayer player = intro.gameObject.AddComponent<VideoPlayer>();
            Set(intro, "m_VideoPlayer", player);
            CampaignSelector selector = Panel<CampaignSelector>();
            Text(selector, "_DateText");
            CampaignMap map = new GameObject("Map").AddComponent<CampaignMap>();
            CampaignCity city = new GameObject("City").AddComponent<CampaignCity>();
            city.State = CampaignCity.ECampaignCityStatus.CURRENT;
            Set(city, "_mapFileName", "Predynastic01-Nubt");
            map.Cities.Add(city);
            Set(selector, "_campaignWIdget", map);
            // Showing the selector first puts it in the menu history that the intro later returns
            // to.
            menu.ShowPanel(selector, false);

            selector.Inflate();
            // With the current city on the predynastic map, Inflate switches to the intro panel.
            Assert.Same(intro, menu.CurrentPanel);
            Call(intro, "OnPrepareComplete");
            // Once preparation completes, the player's URL points at the mod video file.
            Assert.Equal(Path.GetFullPath(video), Path.GetFullPath(player.url));

            menu.ShowPanel(Panel<MenuMenuPanel>(), false);
            Assert.Same(selector, menu.CurrentPanel);
            // Asking for the main menu after the video returns to the selector and leaves one
            // history entry, so the intro is not stacked.
            Assert.Single(Get<List<MainMenuManager.MainMenuHistoryData>>(menu, "m_panelsHistory"));
        }

        [Fact]
        public void SingleMissionsCountAsCampaignMapsWithBothSwitches()
        {
            StartPlugin(originalProgression: true, singleMissions: true);
            GlobalAccessor.IsLevelCampaign = false;
            LevelMap level = Reload(new LevelMap { MapName = "Archaic01-Nekhen" });
            Assert.True(level.IsCampaignMap);
            // With both switches on, a named single mission map counts as a campaign map and also
            // sets the global campaign flag.
            Assert.True(GlobalAccessor.IsLevelCampaign);

            GlobalAccessor.IsLevelCampaign = false;
            LevelMap custom = Reload(new LevelMap { MapName = "My map" });
            // A custom map name does not count as a campaign map.
            Assert.False(custom.IsCampaignMap);
        }

        [Fact]
        public void BriefingSwapsTitleAndSubtitle()
        {
            StartPlugin();
            BriefingPanel briefing = new GameObject("Briefing").AddComponent<BriefingPanel>();
            TextMeshProUGUI title = Text(briefing, "_title"), subTitle = Text(briefing, "_subTitle");
            briefing.DisplayBriefingPanel("Missions/#200_name", "Missions/#200_subtitle");
            // The title and subtitle keys end up swapped.
            Assert.Equal(("Missions/#200_subtitle", "Missions/#200_name"), (title.text, subTitle.text));
        }

        [Fact]
        public void MissionDetailsAreLaidOutAgain()
        {
            StartPlugin();
            Translate("Missions/#203_tagline", "Unite the land");
            MissionDetailsWidget details = new GameObject("Details").AddComponent<MissionDetailsWidget>();
            Set(details, "_map", new LevelMap { StartingYear = -3000, CityName = "Missions/#203_name", CityTagLine = "Missions/#203_tagline" });
            Set(details, "_missionType", EMissionType.CAMPAIGN);
            TextMeshProUGUI date = Text(details, "_Date"), size = Text(details, "_Size");
            Text(details, "_Name");
            foreach (string part in new[] { "_FinishedMissionGameObject", "_SeparatorObjectivesLayout", "_NumbersObjectivesContent", "_sandboxText" })
                Set(details, part, new GameObject(part));
            LayoutGroup population = new GameObject("Population").AddComponent<LayoutGroup>(), score = new GameObject("Score").AddComponent<LayoutGroup>();
            Set(details, "_PopulationObjectivesRoot", population);
            Set(details, "_ScoreObjectivesRoot", score);
            Set(details, "_NumbersObjectivesLayout", new GameObject("Numbers").AddComponent<CanvasGroup>());

            // Only a population target is set, so the score root and the separator are expected to
            // be hidden.
            details.SetupObjectives(new WinCondition { Population = 1000 });

            Assert.Equal("3000 BC", date.text);
            // The size label carries the translated tagline in bold instead of the map size.
            Assert.Equal("<b>Unite the land</b>", size.text);
            // The population objectives are centred once the score block is gone.
            Assert.Equal(TextAnchor.MiddleCenter, population.childAlignment);
            Assert.False(score.gameObject.activeSelf);
            Assert.False(Get<GameObject>(details, "_SeparatorObjectivesLayout").activeSelf);
        }

        [Fact]
        public void OptionsConfirmInTheMainMenuSavesAndGoesBack()
        {
            StartPlugin();
            MenuOptionsPanel options = Panel<MenuOptionsPanel>();
            OptionManager manager = options.gameObject.AddComponent<OptionManager>();
            Set(options, "m_OptionsManager", manager);
            menu.ShowPanel(Panel<MenuMenuPanel>(), false);
            menu.ShowPanel(options, false);

            // Options are opened from the main menu, so the history holds the main menu and then
            // options; confirming saves once and goes back.
            options.TransitionTo();
            manager.OnButtonConfirmClickEvent();

            Assert.Equal(1, Get<int>(manager, "SavedConfigurations"));
            Assert.IsType<MenuMenuPanel>(menu.CurrentPanel);
        }
    }
}
