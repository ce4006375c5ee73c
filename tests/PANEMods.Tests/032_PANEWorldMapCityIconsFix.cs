/*
 * Tests for a plugin that changes the world map: city icons, widget sizes, monument icons, region
 * labels, zoom, edge scrolling, trade route colours, campaign city placement and the city statuses
 * of a fresh mission. StartPlugin writes a mod config with logging on, adds any extra keys, and
 * then starts the plugin. City builds a WorldMapCity with the flag, name text, icon image and
 * scaler children the display code reads, and adds it to the world map's city list. WorldMapScene
 * builds the Map object at MapPath with a "Cities" child, where the monument and region tests look
 * for their results.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Plugin = PANEWorldMapCityIconsFix.PANEWorldMapCityIconsFix;

namespace PANEMods.Tests
{
    public class PANEWorldMapCityIconsFixTests : PluginTest
    {
        /// <summary>
        /// The region test builds its label template under this same path.
        /// </summary>
        private const string MapPath = "Canvas/UI/Generic_WorldMap/Map display area/Map";
        private readonly WorldMap worldMap = new GameObject("WorldMap").AddComponent<WorldMap>();

        public PANEWorldMapCityIconsFixTests()
        {
            GlobalAccessor.Level = new LevelMap();
            GlobalAccessor.CurrentMode = GlobalAccessor.GameMode.Geopolitics;
        }

        private void StartPlugin(string configs = "")
        {
            // The extra configs text starts with a comma because it is added inside the JSON
            // object after EnableLogging.
            WriteModConfigs("{\"EnableLogging\": true" + configs + "}");
            Start<Plugin>();
        }

        private WorldMapCity City(string term, CityStatus status, bool canTrade = true)
        {
            WorldMapCity city = new GameObject(term).AddComponent<WorldMapCity>();
            city.CityNameTerm = term;
            city.State = new WorldMapCityState { CityTermName = term, Status = status, CanTrade = canTrade };
            Set(city, "m_TradeFlagLayout", new GameObject("Flag"));
            Set(city, "m_CityNameText", new GameObject("Name").AddComponent<TextMeshProUGUI>());
            Set(city, "m_CityIconImage", new GameObject("Icon").AddComponent<Image>());
            GameObject scaler = new GameObject("Scaler");
            // The scaler gets a "Name container" child because the size test finds it by that
            // name.
            new GameObject("Name container").transform.SetParent(scaler.transform);
            Set(city, "m_Scaler", scaler.transform);
            Get<List<WorldMapCity>>(worldMap, "_cities").Add(city);
            return city;
        }

        [Fact]
        public void CityIconsFollowStatusRankAndName()
        {
            // WorldMapUncapitalizeCityName is on, so the lord's UpperCase font style should become
            // Normal.
            StartPlugin(", \"WorldMapUncapitalizeCityName\": true");
            GlobalAccessor.Level.PharaohRank = PharaohRank.High;
            WorldMapCity lord = City("Worldmap/#Thebes", CityStatus.Lord, canTrade: false), ally = City("Worldmap/#Abu", CityStatus.Ally),
                byblos = City("Worldmap/#Byblos", CityStatus.Neutral, canTrade: false), unknown = City("Worldmap/#Nowhere", CityStatus.Enemy);
            Get<TextMeshProUGUI>(lord, "m_CityNameText").fontStyle = FontStyles.UpperCase;
            // At High rank, the lord with no trade should show the high-rank pharaoh icon, the
            // ally the Egyptian icon, Byblos the Lebanon icon, and the unrecognised city the
            // generic foreign icon. The icon is read back from State.Variation.
            foreach (WorldMapCity city in new[] { lord, ally, byblos, unknown }) city.UpdateDisplay();

            Assert.Equal(new[] { PANEWorldMapCityIconsFix.CityIcon.PharaohCityHighRank, PANEWorldMapCityIconsFix.CityIcon.EgyptianCity, PANEWorldMapCityIconsFix.CityIcon.Lebanon, PANEWorldMapCityIconsFix.CityIcon.ForeignCityGeneric },
                new[] { lord, ally, byblos, unknown }.Select(c => (PANEWorldMapCityIconsFix.CityIcon)c.State.Variation));
            // Both the lord and Byblos cannot trade, yet only Byblos is expected at alpha 0.5,
            // while the lord stays opaque.
            Assert.Equal((1f, 0.5f), (Get<Image>(lord, "m_CityIconImage").color.a, Get<Image>(byblos, "m_CityIconImage").color.a));
            Assert.Equal(new Vector3(0.3f, 0.3f, 1f), Get<GameObject>(lord, "m_TradeFlagLayout").transform.localScale);
            Assert.Equal(FontStyles.Normal, Get<TextMeshProUGUI>(lord, "m_CityNameText").fontStyle);
        }

        [Fact]
        public void CityIconsKeepAConstantSizeWithTheNameBelow()
        {
            StartPlugin();
            WorldMapCity city = City("Worldmap/#Qadesh", CityStatus.Neutral);
            // With a map scale of 1.5, the test expects a city scale of 0.5 on each axis, the name
            // container moved to y -30, and Qadesh placed at (102, 509).
            Set(worldMap, "_mapScale", 1.5f);
            Call(worldMap, "UpdateWidgetsScale");
            Assert.Equal(new Vector3(0.5f, 0.5f, 0.5f), city.transform.localScale);
            Assert.Equal(new Vector3(0f, -30f, 0f), Get<Transform>(city, "m_Scaler").Find("Name container").localPosition);
            Assert.Equal(new Vector3(102f, 509f, 0f), city.transform.localPosition);
        }

        private GameObject WorldMapScene()
        {
            GameObject map = ScenePath(MapPath);
            GameObject cities = new GameObject("Cities");
            cities.transform.SetParent(map.transform);
            return map;
        }

        [Fact]
        public void EarlierMissionsMonumentsAreDrawnOnTheWorldMap()
        {
            StartPlugin(", \"WorldMapMonumentsFromResources\": false");
            // The monument texture cache is cleared so textures loaded by an earlier test cannot
            // satisfy this one.
            Get<IDictionary>(typeof(Plugin), "monumentIconTextures").Clear();
            string icons = Path.Combine(GameFolder, "ModResources/Icons");
            Directory.CreateDirectory(icons);
            byte[] png = new byte[24];
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 90, 0, 0, 0, 60 }.CopyTo(png, 0);
            File.WriteAllBytes(Path.Combine(icons, "pyramid.png"), png);
            // Both missions list a Pyramid, but the current map is Archaic02-MenNefer. Only one
            // icon is expected, at the Predynastic01-Nubt position (10, 20), so only earlier
            // missions' monuments are drawn.
            File.WriteAllText(Path.Combine(icons, "world-map-monument-metadata.json"),
                "{\"monumentImageInfo\": [{\"type\": \"Pyramid\", \"imageFileName\": \"pyramid.png\", \"scale\": {\"x\": 3, \"y\": 3, \"z\": 1}}]," +
                " \"missionBuildings\": [{\"missionName\": \"Predynastic01-Nubt\", \"monuments\": [{\"type\": \"Pyramid\", \"position\": {\"x\": 10, \"y\": 20, \"z\": 0}}]}," +
                " {\"missionName\": \"Archaic02-MenNefer\", \"monuments\": [{\"type\": \"Pyramid\", \"position\": {\"x\": 5, \"y\": 5, \"z\": 0}}]}]}");
            GameObject map = WorldMapScene();
            GlobalAccessor.Level.MapName = "Archaic02-MenNefer";

            // Show is called twice, yet a single Image is expected, so a second Show does not add
            // the icons again.
            worldMap.Show();
            worldMap.Show();

            Image icon = map.GetComponentsInChildren<Image>().Single();
            // The sprite should be 90 by 60 and its x scale 0.99 to four places.
            Assert.Equal((90f, 60f), (icon.sprite.rect.width, icon.sprite.rect.height));
            Assert.Equal(new Vector3(10f, 20f, 0f), ((RectTransform)icon.transform).anchoredPosition3D);
            Assert.Equal(0.99f, icon.transform.localScale.x, 4);
            // "Cities" should stay the last child; in Unity UI the later siblings draw on top, so
            // the city widgets stay above the monument icons.
            Assert.Equal("Cities", map.transform.GetChild(map.transform.childCount - 1).gameObject.name);
        }

        [Fact]
        public void MonumentIconsComeFromTheGamesPrefabsByDefault()
        {
            // With the default config, the Pyramid icon comes from the sprite of the building
            // prefab's preview renderer. This metadata gives no imageFileName, and the icon's
            // texture name shows which source was used.
            StartPlugin();
            Get<IDictionary>(typeof(Plugin), "monumentIconTextures").Clear();
            GameObject prefab = new GameObject("Pyramid");
            SpriteRenderer preview = prefab.AddComponent<SpriteRenderer>();
            preview.sprite = Sprite.Create(new Texture2D(40, 30) { name = "Pyramid_r0" }, new Rect(0f, 0f, 40f, 30f), Vector2.one);
            prefab.AddComponent<Building>().SpriteRendererAllPreview.Add(preview);
            GlobalAccessor.GameplaySettings.BuildingPrefabs[BuildingType.Pyramid] = prefab;
            string icons = Path.Combine(GameFolder, "ModResources/Icons");
            Directory.CreateDirectory(icons);
            File.WriteAllText(Path.Combine(icons, "world-map-monument-metadata.json"),
                "{\"monumentImageInfo\": [{\"type\": \"Pyramid\", \"scale\": {\"x\": 1, \"y\": 1, \"z\": 1}}], \"missionBuildings\": [{\"missionName\": \"Predynastic01-Nubt\", \"monuments\": [{\"type\": \"Pyramid\", \"position\": {\"x\": 1, \"y\": 2, \"z\": 0}}]}]}");
            GameObject map = WorldMapScene();
            GlobalAccessor.Level.MapName = "Archaic02-MenNefer";

            worldMap.Show();

            Assert.Equal("Pyramid_r0", map.GetComponentsInChildren<Image>().Single().sprite.texture.name);
        }

        [Fact]
        public void RegionNamesAreWrittenOnTheMap()
        {
            // Monument icons are off, so the only thing added to the map is the region label. The
            // Nubia label should sit at (10, -447) and carry the translated text.
            StartPlugin(", \"WorldMapShowRegionNames\": true, \"WorldMapShowMonumentIcons\": false");
            Translate("Worldmap/#Nubia", "Nubia land");
            GameObject map = WorldMapScene();
            // The Mycenae name container, with its Background image and Text, is the template the
            // region labels are built from.
            GameObject template = ScenePath("Canvas/UI/Generic_WorldMap/Map display area/Map/Cities/Mycenae/Scaler/Name container");
            template.AddComponent<RectTransform>();
            ScenePath("Background").AddComponent<Image>().transform.SetParent(template.transform);
            ScenePath("Text").AddComponent<TextMeshProUGUI>().transform.SetParent(template.transform);

            worldMap.Show();

            Transform nubia = map.transform.Find("Region_Nubia");
            Assert.Equal(new Vector3(10f, -447f, 0f), nubia.localPosition);
            Assert.Equal("Nubia land", nubia.GetComponentInChildren<TextMeshProUGUI>().text);
        }

        [Fact]
        public void MapZoomsAndCentresOnThePlayersCity()
        {
            StartPlugin(", \"WorldMapZoomAndCenterOnPlayerCity\": true, \"WorldMapShowMonumentIcons\": false");
            WorldMapScene();
            City("Worldmap/#Abu", CityStatus.Ally);
            // Only the Lord city, Thebes at (100, 50), sets the centre. The map should centre at
            // (-100, -50) with scale 10, and the ally at the origin has no effect.
            City("Worldmap/#Thebes", CityStatus.Lord).transform.localPosition = new Vector3(100f, 50f, 0f);
            worldMap.Show();
            Assert.Equal((10f, new Vector2(-100f, -50f)), (Get<float>(worldMap, "_mapScale"), Get<Vector2>(worldMap, "_mapCenter")));
        }

        [Fact]
        public void MapScrollsAtTheScreenEdgesAndWithThePanKeys()
        {
            StartPlugin();
            CameraManager.Instance = new GameObject("Cameras").AddComponent<CameraManager>();
            CameraManager.Instance.ActiveCam = CameraManager.Instance.gameObject.AddComponent<Camera>();
            CameraManager.Instance.ActiveCam.orthographicSize = 4f;
            Set(worldMap, "_mapFullRect", new GameObject("Full").AddComponent<RectTransform>());
            Set(worldMap, "_mapContainerRect", new GameObject("Container").AddComponent<RectTransform>());
            Get<RectTransform>(worldMap, "_mapFullRect").rect = new Rect(0f, 0f, 2000f, 2000f);
            Get<RectTransform>(worldMap, "_mapContainerRect").rect = new Rect(0f, 0f, 1000f, 1000f);
            ControlsHelper.Bindings.Add(new KeyBinding { Id = KeyId.PAN_UP, KeyCode = KeyCode.UpArrow });
            // The up-pan key is held while the mouse sits at the right screen edge. With these
            // rects and an orthographic size of 4, one Update should move the centre to (-6, -6).
            Input.heldKeys.Add(KeyCode.UpArrow);
            Input.mousePosition = new Vector3(Screen.width, Screen.height / 2f, 0f);

            Call(worldMap, "Update");

            // The held keys and bindings are shared input state, so they are cleared before
            // asserting to keep them out of other tests.
            Input.heldKeys.Clear();
            ControlsHelper.Bindings.Clear();
            Assert.Equal(new Vector2(-6f, -6f), Get<Vector2>(worldMap, "_mapCenter"));
        }

        [Fact]
        public void WaterTradeRoutesTakeTheConfiguredColour()
        {
            StartPlugin(", \"WorldMapWaterTradeRouteColor\": {\"r\": 0.1, \"g\": 0.2, \"b\": 0.3, \"a\": 0.4}");
            WorldMapCitiesLink link = new GameObject("Link").AddComponent<WorldMapCitiesLink>();
            Image line = link.gameObject.AddComponent<Image>();
            Set(link, "m_LineImage", line);
            link.StartCity = City("Worldmap/#Byblos", CityStatus.Neutral);
            // Water links take the configured colour, and switching the same link to Land sets it
            // back to opaque white.
            link.SetType(WorldMapCitiesLink.ELinkType.Water);
            Assert.Equal(new Color(0.1f, 0.2f, 0.3f, 0.4f), line.color);
            link.SetType(WorldMapCitiesLink.ELinkType.Land);
            Assert.Equal(new Color(1f, 1f, 1f, 1f), line.color);
        }

        [Fact]
        public void CampaignSelectorPlacesItsCitiesAndCamera()
        {
            StartPlugin();
            CampaignSelector selector = new GameObject("Selector").AddComponent<CampaignSelector>();
            CampaignMap map = new GameObject("Map").AddComponent<CampaignMap>();
            Set(selector, "_campaignWIdget", map);
            CampaignCity sumur = new GameObject("Sumur").AddComponent<CampaignCity>(), dashur = new GameObject("Dashur").AddComponent<CampaignCity>();
            Set(sumur, "_mapFileName", "RamsesII01-Sumur");
            Set(dashur, "_mapFileName", "OldKingdom04a-SouthDashur");
            dashur.State = CampaignCity.ECampaignCityStatus.Selectable;
            map.Cities.AddRange(new[] { sumur, dashur });

            // ShowCity should place Sumur at (256, 627). MoveTo with (10, 10) should leave the
            // campaign map at (-10, 65).
            Call(selector, "ShowCity");
            Call(selector, "MoveTo", new Vector2(10f, 10f));

            Assert.Equal(new Vector3(256f, 627f, 0f), sumur.transform.localPosition);
            Assert.Equal(new Vector3(-10f, 65f, 0f), map.transform.localPosition);
        }

        [Fact]
        public void CityStatusesAreCorrectedOnAFreshMissionOnly()
        {
            StartPlugin();
            MapGameplay.Instance = new GameObject("Map").AddComponent<MapGameplay>();
            MapGameplay.Instance.Level = GlobalAccessor.Level;
            GlobalAccessor.Level.MapName = "OldKingdom02-Saqqara";
            WorldMapCityState byblos = new WorldMapCityState { CityTermName = "Worldmap/#Byblos", Status = CityStatus.Enemy };
            GlobalAccessor.Level.MapCityStates[1] = byblos;
            UIManager ui = new GameObject("UI").AddComponent<UIManager>();

            // Loading a save file, with the false flag, leaves Byblos as Enemy. Loading the
            // mission by name with true corrects it to Neutral.
            LevelMap.LoadMap("saqqara." + SerializationSettings.SaveExtension, false);
            ui.OnMapReadyCallback();
            Assert.Equal(CityStatus.Enemy, byblos.Status);

            LevelMap.LoadMap("OldKingdom02-Saqqara", true);
            ui.OnMapReadyCallback();
            Assert.Equal(CityStatus.Neutral, byblos.Status);
        }

        [Fact]
        public void LoggingOffSilencesTheModsLogs()
        {
            // With logging off, no log sources are registered and Unity's debug logger is
            // disabled. Starting again with logging on writes the applied message.
            WriteModConfigs("{\"EnableLogging\": false}");
            Start<Plugin>();
            Assert.Empty(BepInEx.Logging.Logger.Sources);
            Assert.False(Debug.logger.logEnabled);

            StartPlugin();
            Assert.Contains("PANEWorldMapCityIconsFix applied!", Log);
        }
    }
}
