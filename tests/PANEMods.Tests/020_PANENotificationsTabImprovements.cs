/*
 * Checks the notifications plugin and the other game rules it covers: scripted collapses, requests
 * and invasions, tomb robbers, map editor limits, kingdom road notices, trade volumes, map saving
 * and config loading. The constructor installs a fresh map, level, UI manager and level manager,
 * and StartPlugin turns on only the keys it is given, so each test opts in. History and Display
 * assemble the notification widgets with every private field their methods reach. Production
 * registers a priced building with both the level manager and the level. Most assertions read
 * notifications recorded by the UI manager, private fields, or the map's treasury and rating.
 */
using System.Collections.Generic;
using System.Linq;
using Pathfinding;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Plugin = PANENotificationsTabImprovements.PANENotificationsTabImprovements;

namespace PANEMods.Tests
{
    public class PANENotificationsTabImprovementsTests : PluginTest
    {
        private readonly MapGameplay map = new GameObject("Map").AddComponent<MapGameplay>();

        public PANENotificationsTabImprovementsTests()
        {
            GlobalAccessor.Level = map.Level = new LevelMap();
            MapGameplay.Instance = map;
            UIManager.Instance = new GameObject("UI").AddComponent<UIManager>();
            LevelManager.Instance = new GameObject("Level").AddComponent<LevelManager>();
        }

        // The settings as the player's file gives them; each key left out reads as off.
        private void StartPlugin(params string[] keys)
        {
            // Each given key is written as true, and an empty call writes an empty object.
            WriteModConfigs("{" + string.Join(",", keys.Select(k => $"\"{k}\": true")) + "}");
            Start<Plugin>();
        }

        private NotificationsUI History()
        {
            NotificationsUI ui = new GameObject("Notifications").AddComponent<NotificationsUI>();
            NotificationEntry prefab = new GameObject("Entry").AddComponent<NotificationEntry>();
            Set(prefab, "_notificationTitle", new GameObject("Title").AddComponent<TextMeshProUGUI>());
            Set(ui, "_notificationEntryPrefab", prefab);
            Set(ui, "_notificationHistoryContainer", new GameObject("Container").transform);
            Set(ui, "_notifDisplay", new GameObject("Badge").AddComponent<CanvasGroup>());
            Set(ui, "_notifCount", new GameObject("Count").AddComponent<TextMeshProUGUI>());
            GameObject history = new GameObject("History");
            // The history panel starts inactive.
            history.SetActive(false);
            Set(ui, "_notificationHistory", history);
            return ui;
        }

        [Fact]
        public void HistoryEntriesAreDatedNewestFirstAndOnlyAlertsRaiseTheCappedBadge()
        {
            StartPlugin("EnableOriginalNotificationsTabFormat");
            Translate("Menu/_BC", "BC");
            NotificationsUI ui = History();
            TextMeshProUGUI count = Get<TextMeshProUGUI>(ui, "_notifCount");
            // The entry dictionary is read once, and entries created later appear in it keyed by
            // their context.
            Dictionary<NotificationContext, NotificationEntry> entries = Get<Dictionary<NotificationContext, NotificationEntry>>(ui, "_historyEntryPerContext");

            NotificationContext alert = new NotificationContext { Type = NotificationType.Alert, Title = "X {0}", FormatParams = new List<string> { "5" }, TriggerYear = -1500, TriggerMonth = Month.March };
            Call(ui, "CreateHistory", alert, false);
            Assert.True(entries[alert].IsHistory);
            // With the format switch on, a March alert from year -1500 titled "X {0}" with
            // parameter 5 reads "Mar 1500 BC: X 5" and is marked as history.
            Assert.Equal("Mar 1500 BC: X 5", Get<TextMeshProUGUI>(entries[alert], "_notificationTitle").text);
            // The unseen alert raises the badge to 1.
            Assert.Equal("1", count.text);

            NotificationContext info = new NotificationContext { Type = NotificationType.Info, Title = "Y" };
            Call(ui, "CreateHistory", info, false);
            // An info notice leaves the badge at 1.
            Assert.Equal("1", count.text);
            // The newest entry is placed first in the container.
            Assert.Equal(0, entries[info].transform.GetSiblingIndex());

            NotificationContext seen = new NotificationContext { Type = NotificationType.Alert, Title = "Z" };
            Call(ui, "CreateHistory", seen, true);
            // An entry created as already seen is flagged and not counted.
            Assert.True(entries[seen].Seen);

            for (int i = 0; i < 8; i++) Call(ui, "CreateHistory", new NotificationContext { Type = NotificationType.Alert, Title = "W" }, false);
            // Eight more unseen alerts make nine, which shows as 9 with a superscript plus.
            Assert.Equal("9<sup>+</sup>", count.text);

            GameObject content = ScenePath("Canvas/UI/NotificationSystem/NotificationHistory/Generic_Scrollview/Viewport/Content");
            content.AddComponent<RectTransform>();
            GameObject.Find("Canvas/UI/NotificationSystem/NotificationHistory").AddComponent<RectTransform>();
            Call(ui, "Init");
            // Init resizes the scroll content to 450 by 510.
            Assert.Equal(new Vector2(450f, 510f), content.GetComponent<RectTransform>().sizeDelta);
        }

        [Fact]
        public void HistoryKeepsTheGameFormatWithTheSwitchOff()
        {
            StartPlugin();
            NotificationsUI ui = History();
            NotificationContext alert = new NotificationContext { Type = NotificationType.Alert, Title = "X", TriggerYear = -1500 };
            Call(ui, "CreateHistory", alert, false);
            NotificationEntry entry = Get<Dictionary<NotificationContext, NotificationEntry>>(ui, "_historyEntryPerContext")[alert];
            // With the switch off, the entry is not marked as history and its title stays undated.
            Assert.False(entry.IsHistory);
            Assert.Equal("X", Get<TextMeshProUGUI>(entry, "_notificationTitle").text);
        }

        private NotificationFullscreenDisplay Display()
        {
            NotificationFullscreenDisplay display = new GameObject("Fullscreen").AddComponent<NotificationFullscreenDisplay>();
            // Two separate sprites let the test tell which illustration was chosen.
            Set(display, "_kingdomIncreaseIllu", new Sprite());
            Set(display, "_kingdomDecreaseIllu", new Sprite());
            Set(display, "_illuImage", new GameObject("Illu").AddComponent<Image>());
            Set(display, "_buttonBackground", new GameObject("Background"));
            GameObject overseer = new GameObject("Overseer");
            new GameObject("Icon").transform.SetParent(overseer.transform);
            new GameObject("Label").transform.SetParent(overseer.transform);
            Set(display, "_overseerButton", overseer.AddComponent<Button>());
            GameObject part = new GameObject("OverseerPart");
            new GameObject("Label").transform.SetParent(part.transform);
            Set(display, "_overseerPart", part);
            TextMeshProUGUI title = new GameObject("Title").AddComponent<TextMeshProUGUI>();
            title.transform.SetParent(new GameObject("Header").transform);
            Set(display, "_titleText", title);
            Set(display, "_dateText", new GameObject("Date").AddComponent<TextMeshProUGUI>());
            Set(display, "_contentText", new GameObject("Content").AddComponent<TextMeshProUGUI>());
            Set(display, "_giftDetails", new GameObject("Gift"));
            Set(display, "_goodName", new GameObject("Good").AddComponent<TextMeshProUGUI>());
            return display;
        }

        [Fact]
        public void FullscreenNoticeGetsItsOverseerIllustrationAndSingleSpaces()
        {
            StartPlugin();
            NotificationFullscreenDisplay display = Display();
            Translate("Events/#Debt", "a  b");

            NotificationContext context = new NotificationContext { Title = "Events/#Notif_Debt_Title", NotificationLocale = "Events/#Debt", SourceType = SourceType.KingdomRatingIncreased };
            display.Setup(context);
            // A rating-increase notice is linked to the treasury overseer with no god.
            Assert.Equal((Overseer.Overseer_Treasury, DeityName.None), (context.OverseerLink, context.ConcernedGod));
            Assert.Same(Get<Sprite>(display, "_kingdomIncreaseIllu"), Get<Image>(display, "_illuImage").sprite);
            // The notice shows the increase illustration, and double spaces in the content are
            // collapsed to one.
            Assert.Equal("a b", Get<TextMeshProUGUI>(display, "_contentText").text);
            // The overseer button is moved under the title's header.
            Assert.Same(Get<TextMeshProUGUI>(display, "_titleText").transform.parent, Get<Button>(display, "_overseerButton").transform.parent);

            // When no title is given, it follows from the source type.
            Assert.Equal("Events/#Notif_KingdomRoadBlocked_Title", new NotificationContext { SourceType = SourceType.KingdomRoadBlocked }.Title);
            NotificationContext unbound = new NotificationContext { Title = "T" };
            // Two contexts without a source type count as different even with equal titles.
            Assert.True(unbound.HasDifferentInfos(new NotificationContext { Title = "T" }));
            // A coronation context compared with one lacking a source type does not count as
            // different.
            Assert.False(new NotificationContext { Title = "T", SourceType = SourceType.Coronation }.HasDifferentInfos(new NotificationContext { Title = "T" }));
        }

        [Fact]
        public void CampaignMissionsAddTheIncarnationToTheFamilyName()
        {
            StartPlugin("EnableCampaignIncarnationsFlavor");
            GlobalAccessor.Level.CityName = "Missions/#203_name";
            GlobalAccessor.CurrentFamilyName = "Foo";
            Translate("Overseers/#Politics_Title", "{0}");
            PoliticalOverseer overseer = new GameObject("Overseer").AddComponent<PoliticalOverseer>();
            Set(overseer, "_headerTitleText", new GameObject("Header").AddComponent<TextMeshProUGUI>());
            Call(overseer, "Init");
            // The campaign city #203 adds incarnation IV to the family name.
            Assert.Equal("Foo IV", Get<TextMeshProUGUI>(overseer, "_headerTitleText").text);

            Dictionary<string, string> localeParams = new Dictionary<string, string> { ["player_name"] = "Foo", ["city_name"] = "" };
            Display().Setup(new NotificationContext { Title = "Events/#Gift_Title", NotificationLocale = "Events/#Gift", LocaleParams = localeParams });
            // The gift notice rewrites the player name the same way and fills the empty city name
            // with a fallback key.
            Assert.Equal(("Foo IV", "Worldmap/#TheirCity"), (localeParams["player_name"], localeParams["city_name"]));
        }

        [Fact]
        public void PopulationMilestonesStopAboveFiftyThousandWhenNoneWasReached()
        {
            StartPlugin();
            PopulationManager population = new GameObject("Population").AddComponent<PopulationManager>();
            population.TotalPopulation = 50000;
            // At 50000 no milestone is recorded yet.
            Assert.Equal(PopulationManager.PopulationMilestone.None, Get<PopulationManager.PopulationMilestone>(population, "_lastMilestone"));
            population.TotalPopulation = 60000;
            // At 60000 the last milestone jumps to int.MaxValue, which the test takes to mean that
            // no further milestones follow.
            Assert.Equal((PopulationManager.PopulationMilestone)int.MaxValue, Get<PopulationManager.PopulationMilestone>(population, "_lastMilestone"));
        }

        private ProductionBuilding Production(BuildingType type)
        {
            ProductionBuilding building = new GameObject("Farm").AddComponent<ProductionBuilding>();
            building.Type = type;
            building.NorthCornerCell = new CellCoord(4, 7);
            building.OccupiedCoords = new HashSet<CellCoord> { new CellCoord(4, 7), new CellCoord(5, 7) };
            // The price of 100 at normal difficulty and the two occupied cells set the repair
            // cost.
            building.PriceByDifficulty.Values[DifficultyLevel.Normal] = 100;
            building.ProductionProgression = 0.5f;
            LevelManager.Instance.Productions.Add(building);
            GlobalAccessor.Level.StoredBuildings.Add(building);
            return building;
        }

        [Fact]
        public void ScriptedCollapseIsChargedAsARepairWithAutoRebuild()
        {
            StartPlugin("AutoRebuildScriptedBuildingCollapse");
            GlobalAccessor.Level.CurrentDifficulty = DifficultyLevel.Normal;
            map.Treasury = 1000;
            ProductionBuilding building = Production(BuildingType.Pottery);

            // The chosen building's north corner is returned.
            Assert.Equal(building.NorthCornerCell, LevelManager.Instance.DestroyRandomBuilding(BuildingType.Pottery));
            // The treasury pays the price of 100 plus two removal costs, and the same amount is
            // booked as construction spending.
            Assert.Equal(1000 - 100 - 2 * GlobalAccessor.GameplaySettings.RemoveCost, map.Treasury);
            Assert.Equal(100 + 2 * GlobalAccessor.GameplaySettings.RemoveCost, GlobalAccessor.Level.ThisYearTreasuryData.Construction);
            Assert.Equal(0f, building.ProductionProgression);
            // The building stays in the level with its production reset to 0.
            Assert.Contains(building, GlobalAccessor.Level.StoredBuildings);

            building.IsActive = false;
            // An inactive building is not chosen, so the call returns CellCoord.Invalid and
            // nothing is removed.
            Assert.Equal(CellCoord.Invalid, LevelManager.Instance.DestroyRandomBuilding(BuildingType.Pottery));
            Assert.Contains(building, GlobalAccessor.Level.StoredBuildings);
        }

        [Fact]
        public void ScriptedCollapseDestroysWithoutAutoRebuild()
        {
            StartPlugin();
            ProductionBuilding building = Production(BuildingType.Pottery);
            LevelManager.Instance.DestroyRandomBuilding(BuildingType.Pottery);
            // Without the auto-rebuild switch, the collapse removes the building from the level.
            Assert.DoesNotContain(building, GlobalAccessor.Level.StoredBuildings);
        }

        [Fact]
        public void RequestsArePostponedIntoTheNextYearAndGetTheOriginalDeadline()
        {
            StartPlugin("UseOriginalRequestLatenessRules");
            ScriptedEvent request = new ScriptedEvent { Type = ScriptedEventType.Request, TriggerMonth = Month.November, TriggerYear = -1500, MonthsElapsed = 4 };
            request.ProcessPostponed();
            // A November request from -1500 with 4 months elapsed is postponed to February of
            // -1499, and its count is reset to 0.
            Assert.Equal((Month.February, -1499, ScriptedEventResolution.Postponed, 0), (request.TriggerMonth, request.TriggerYear, request.Resolution, request.MonthsElapsed));

            request.WaitingMonthThreshold = 6;
            request.UpdateLateStatus();
            // The waiting threshold is raised from 6 to 24 months.
            Assert.Equal(24, request.WaitingMonthThreshold);

            ScriptedEvent invasion = new ScriptedEvent { Type = ScriptedEventType.Invasion, EventId = 5, Frequency = EventFrequency.Yearly };
            invasion.Prepare();
            Assert.Equal(1, invasion.InvasionDelay);
            // A yearly invasion with a delay of 0 is given a delay of 1, and the change is logged.
            Assert.Contains("Invasion event 5 has 0 delay. Setting it to 1.", Log);
        }

        [Fact]
        public void TroopRequestOfAnUnknownCityIsShownAsACitySaved()
        {
            StartPlugin();
            new GameObject("Events").AddComponent<EventManager>().CreatePopupContentForEvent(new ScriptedEvent { Type = ScriptedEventType.EgyptianTroopsRequest, RelatedCityId = 9, Resolution = ScriptedEventResolution.Accepted });
            // No city with id 9 was added, and the accepted request is shown as a city-saved
            // notice.
            Assert.Equal("Events/#EgyptianCitySaved_Title", UIManager.Instance.Notifications.Last().Title);
        }

        [Fact]
        public void LatenessRulesOffLeaveTheThresholdAlone()
        {
            StartPlugin();
            ScriptedEvent request = new ScriptedEvent { Type = ScriptedEventType.Request, WaitingMonthThreshold = 6 };
            request.UpdateLateStatus();
            Assert.Equal(6, request.WaitingMonthThreshold);
        }

        [Fact]
        public void RobbersPreferPrebuiltTombsAndRobbingCostsKingdomRating()
        {
            StartPlugin("EnableTombRobbers");
            Monument tomb = new GameObject("Tomb").AddComponent<Monument>();
            tomb.Type = BuildingType.Mastaba;
            tomb.WasPreBuilt = true;
            tomb.EntryCoord = new CellCoord(3, 4);
            GlobalAccessor.Level.Cells.Add(new Cell { Coordinates = tomb.EntryCoord.ToStaggered() });
            Monument unreachable = new GameObject("Tomb").AddComponent<Monument>();
            (unreachable.Type, unreachable.WasPreBuilt, unreachable.EntryCoord) = (BuildingType.Mastaba, true, new CellCoord(9, 9));
            LevelManager.Instance.Monuments.AddRange(new[] { unreachable, tomb });
            Assert.Same(tomb, map.GetClosestRobberyTarget(new CellCoord(10, 10)));

            map.KingdomRating = 50;
            CriminalBehavior robber = new GameObject("Robber").AddComponent<CriminalBehavior>();
            Set(robber, "_mapGameplay", map);
            robber.Type = WalkerType.Criminal;
            robber.DestinationBuilding = tomb;
            Call(robber, "RobTarget");
            // Robbing a pre-built tomb takes 10 from a rating of 50 and raises the pre-built
            // burial goods theft notice.
            Assert.Equal(40, map.KingdomRating);
            Assert.Equal("Events/#Notif_TheftBurialGoods_Prebuilt", UIManager.Instance.Notifications.Single().NotificationLocale);

            robber.Die(false);
            Assert.Equal(41, map.KingdomRating);
            // The robber's death gives 1 point back and raises an apprehension notice.
            Assert.Equal("Events/#Notif_TombRobberApprehended_Title", UIManager.Instance.Notifications.Last().Title);
        }

        [Fact]
        public void TombsAreNoTargetWithTombRobbersOffAndOrdinaryTheftsNameTheBuilding()
        {
            StartPlugin();
            Monument tomb = new GameObject("Tomb").AddComponent<Monument>();
            tomb.Type = BuildingType.Mastaba;
            tomb.WasPreBuilt = true;
            LevelManager.Instance.Monuments.Add(tomb);
            // With the switch off, tombs are not robbery targets.
            Assert.Null(map.GetClosestRobberyTarget(new CellCoord(10, 10)));

            Building mansion = new GameObject("Mansion").AddComponent<Building>();
            mansion.Type = BuildingType.MansionS;
            map.Treasury = 1000;
            CriminalBehavior robber = new GameObject("Robber").AddComponent<CriminalBehavior>();
            Set(robber, "_mapGameplay", map);
            robber.DestinationBuilding = mansion;
            Call(robber, "RobTarget");
            // An ordinary theft takes 100 from 1000, counts one theft for the year and names the
            // mansion in the notice locale.
            Assert.Equal((900, 1), (map.Treasury, map.TheftInTheYear));
            Assert.Equal("Events/#Notif_Theft_Mansion", UIManager.Instance.Notifications.Single().NotificationLocale);

            map.HasDebt = true;
            Call(robber, "RobTarget");
            // When the city is in debt, the theft takes nothing.
            Assert.Equal(900, map.Treasury);
        }

        [Fact]
        public void MapEditorAllowsEightFoodsAndLinksTheNewGroups()
        {
            StartPlugin();
            Dictionary<BuildingType, List<BuildingType>> links = Get<Dictionary<BuildingType, List<BuildingType>>>(typeof(MapEditor), "s_LinkBuildingBuildings");
            // A fountain link is planted so the test can see Awake remove it.
            links[BuildingType.Fountain] = new List<BuildingType> { BuildingType.Fountain };
            MapEditor editor = new GameObject("Editor").AddComponent<MapEditor>();
            Call(editor, "Awake");
            // Awake raises both the food and the luxury limits to 8.
            Assert.Equal((8, 8), (Get<int>(editor, "_maximumFood"), Get<int>(editor, "_maximumLuxury")));
            Assert.False(links.ContainsKey(BuildingType.Fountain));
            // The barracks are linked to the tower and both forts.
            Assert.Equal(new[] { BuildingType.Tower, BuildingType.MilitaryFortS, BuildingType.MilitaryFortL }, links[BuildingType.Barracks]);
        }

        [Fact]
        public void ObstructedKingdomRoadRaisesItsOwnNotice()
        {
            StartPlugin();
            Path path = new Path();
            path.path.Add(new GraphNode { position = (Int3)new Vector3(6, 2, 0) });
            Call(LevelManager.Instance, "KingdomRoadIntegrityResult", path);
            NotificationContext notice = UIManager.Instance.Notifications.Single();
            // A path with a node but no vector path counts as obstructed and raises one notice at
            // the node's cell (6, 2).
            Assert.Equal(("Events/#Notif_KingdomRoadObstructed_Title", SourceType.KingdomRoadBroken, new CellCoord(6, 2)), (notice.Title, notice.SourceType, notice.TargetCoordinates));

            path.vectorPath.Add(Vector3.zero);
            Call(LevelManager.Instance, "KingdomRoadIntegrityResult", path);
            // Once the vector path has a point, no second notice is raised.
            Assert.Single(UIManager.Instance.Notifications);
        }

        [Fact]
        public void TradeVolumesMoveOneStepAndRaBonusLastsAYear()
        {
            StartPlugin();
            Assert.Equal(TradeVolume.Normal, TradeVolume.Low.GetIncrease());
            // Low and High each move one step, to Normal.
            Assert.Equal(TradeVolume.Normal, TradeVolume.High.GetDecrease());

            CommerceManager commerce = new CommerceManager();
            commerce.ExportVolumeModifier = 2;
            // Setting an export modifier starts a 12-month countdown.
            Assert.Equal(12, Get<int>(commerce, "_exportVolumeMonthCountdown"));

            WorldMapCityState city = new WorldMapCityState();
            city.TradeMerchandises.Add(new TradeMerchandise { Good = Good.Beer });
            city.PurgeUnusedTradedRessources();
            // Beer is kept by the purge.
            Assert.Single(city.TradeMerchandises);
        }

        [Fact]
        public void CustomMapsStartAtTheirCurrentYearAndSavesKeepTheBareMapName()
        {
            StartPlugin();
            string file = System.IO.Path.Combine(GameFolder, "x." + SerializationSettings.MapExtension);
            new LevelMap { StartingYear = -2000, CurrentYear = -1990 }.SaveMap(file);
            LevelMap custom = LevelMap.LoadMap(file, false);
            // A custom map saved in year -1990 loads with that year as its starting year and keeps
            // its full path.
            Assert.Equal((-1990, file), (custom.StartingYear, custom.MapPath));

            custom.MapName = "x";
            LevelMap saved = Reload(custom);
            // A reloaded save keeps only the bare map file name, and its starting year is 0.
            Assert.Equal((0, "x." + SerializationSettings.MapExtension), (saved.StartingYear, saved.MapPath));
        }

        [Fact]
        public void BrokenBuildingDataIsLoggedAndSkipped()
        {
            StartPlugin();
            // A null building makes the data corrupt; the error is logged and the building is
            // skipped.
            Call(GlobalAccessor.Level, "ProcessBuildingDeserialization", (Building)null);
            Assert.Contains("Error processing building deserialization: Building data is corrupt", Log);
        }

        [Fact]
        public void InvalidConfigKeepsTheDefaults()
        {
            // The static field is set to true first so the test can see the broken config leave it
            // unchanged.
            Set(typeof(Plugin), "enableOriginalNotificationsTabFormat", true);
            WriteModConfigs("{ not json");
            Start<Plugin>();
            Assert.Contains("Invalid ModConfigs.json file. Ensure that file format is a valid JSON.", Log);
            Assert.True(Get<bool>(typeof(Plugin), "enableOriginalNotificationsTabFormat"));
        }
    }
}
