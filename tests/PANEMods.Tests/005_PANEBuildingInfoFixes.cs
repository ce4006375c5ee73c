/*
 * Exercises the building-info plugin's patches to info panels, overlays, flat mode, statue
 * placement, rotation clicks, house goods and road access. The constructor ties a single LevelMap
 * to GlobalAccessor and to a new MapGameplay, which becomes MapGameplay.Instance, and adds a
 * TimeManager, so patched code that looks up the level, map or month finds the objects a test
 * fills. Small helpers write the configs and start the plugin, put fresh labels or inactive
 * objects into named fields, and make monuments, a filled BuildingInfos panel and staffed
 * buildings of a given type. Each test then runs game methods, often through Call, and checks the
 * texts, flags, sprites or positions they leave.
 */
using System.Collections.Generic;
using System.Linq;
using Spine.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEBuildingInfoFixesTests : PluginTest
    {
        private readonly LevelMap level = new LevelMap();
        private readonly MapGameplay map = new GameObject("Map").AddComponent<MapGameplay>();

        public PANEBuildingInfoFixesTests()
        {
            GlobalAccessor.Level = map.Level = level;
            MapGameplay.Instance = map;
            TimeManager.Instance = new GameObject("Time").AddComponent<TimeManager>();
        }

        /// <summary>
        /// The configs are written before Start, so the plugin reads them as it starts; the default
        /// "{}" leaves every option at its default.
        /// </summary>
        private void StartPlugin(string configs = "{}")
        {
            WriteModConfigs(configs);
            Start<PANEBuildingInfoFixes.PANEBuildingInfoFixes>();
        }

        private static TextMeshProUGUI Text(object owner, string field)
        {
            TextMeshProUGUI text = new GameObject(field).AddComponent<TextMeshProUGUI>();
            Set(owner, field, text);
            return text;
        }

        /// <summary>
        /// Starts inactive, so a test can tell whether the code under test switched it on.
        /// </summary>
        private static GameObject Part(object owner, string field)
        {
            GameObject part = new GameObject(field);
            part.SetActive(false);
            Set(owner, field, part);
            return part;
        }

        private MonumentInfos Infos(BuildingType type)
        {
            Monument monument = new GameObject(type.ToString()).AddComponent<Monument>();
            monument.Type = type;
            MonumentInfos infos = new GameObject("Infos").AddComponent<MonumentInfos>();
            Set(infos, "_monument", monument);
            return infos;
        }

        private BuildingInfos Panel()
        {
            BuildingInfos panel = new GameObject("BuildingInfos").AddComponent<BuildingInfos>();
            // Each listed field gets its own TextMeshProUGUI, so the tests can read back what the
            // panel writes there.
            foreach (string text in new[] { "_workerInOutCommentText", "_timeSinceLastFestivalText", "_workforceCommentText", "_buildingDescription", "_vaultPalaceText", "_altarBuildCostText", "_oracleBuildCostText", "_commentLinePrefab" })
                Text(panel, text);
            foreach (string part in new[] { "_stockPart", "_productionPart", "_workforceCommentContainer", "_specialCommentsContainer", "_commentSectionContainer" })
                Part(panel, part);
            // Two stock entries: the workshop test fills the first with its one good and expects
            // the second to be hidden.
            Set(panel, "_stockEntries", new[] { new GameObject("Entry1").AddComponent<TextMeshProUGUI>(), new GameObject("Entry2").AddComponent<TextMeshProUGUI>() });
            Set(panel, "_buildAltarButton", new GameObject("Altar").AddComponent<Button>());
            Set(panel, "_buildOracleButton", new GameObject("Oracle").AddComponent<Button>());
            Set(panel, "_mapGameplay", map);
            Set(panel, "_religionManager", ReligionManager.Instance);
            return panel;
        }

        private static T At<T>(BuildingType type, int staff = 1) where T : Building
        {
            T building = new GameObject(type.ToString()).AddComponent<T>();
            building.Type = type;
            building.LocaleTypeName = type.ToString();
            building.HasSufficientStaff = true;
            // Staffing is full, with current and maximum both equal to staff (1 unless given).
            if (building is InteractiveBuilding interactive) interactive.CurrentStaffing = interactive.MaxStaff = staff;
            return building;
        }

        [Fact]
        public void MonumentPanelTexts()
        {
            StartPlugin();
            // Only these three keys get a text; the assertions below expect other keys to come
            // back as the key itself.
            Translate("Monuments/#Pyramid_Done", "{0} blocks and {1} tablets used");
            Translate("Monuments/#Pyramid_CourseLeft", "{0} blocks and {1} tablets left");
            Translate("Monuments/#Progression", "Built {0}%");
            MonumentInfos infos = Infos(BuildingType.Pyramid_C2);
            // 2550 blocks and 300 tablets show as 25 and 3, so the counts are divided by 100 and
            // the rest dropped; 1250 blocks left likewise gives 12, and the missing tablets give
            // 0.
            Get<Monument>(infos, "_monument").GoodsRequiredForFullMonument[Good.GraniteBlocks] = 2550;
            Get<Monument>(infos, "_monument").GoodsRequiredForFullMonument[Good.TreasuryTablet] = 300;
            Assert.Equal("25 blocks and 3 tablets used", Call(infos, "GetFinishedText"));

            List<List<string>> content = (List<List<string>>)Call(infos, "GetContentText", new Dictionary<Good, int> { [Good.GraniteBlocks] = 1250 });
            Assert.Equal("12 blocks and 0 tablets left", content.Last().Single());
            // The {0} is kept but wrapped, with its percent sign, in white bold markup.
            Assert.Equal("Built <color=#ffffff><b>{0}%</b></color>", Call(infos, "GetProgressionText"));

            Dictionary<EGuildType, int> carpenters = new Dictionary<EGuildType, int> { [EGuildType.Carpenter] = 1 };
            // With no carpenters' guild on the level the result is the no-carpenters key; once a
            // carpenter guild is stored it becomes the no-wood key.
            Assert.Equal("Monuments/#Foreman_NoCarpenters", Call(infos, "GetWoodForCarpenters", carpenters));
            GuildBuilding guild = At<GuildBuilding>(BuildingType.GuildCarpenters);
            guild.GuildType = EGuildType.Carpenter;
            level.StoredBuildings.Add(guild);
            Assert.Equal("Monuments/#Foreman_NoWood", Call(infos, "GetWoodForCarpenters", carpenters));

            // The burial-goods layout starts inactive and must still be inactive after
            // RefreshMonument runs for this pyramid; the two labels fill fields that method reads.
            GameObject burial = Part(infos, "_BurialGoodsLayout");
            Text(infos, "m_ContentTextModel");
            Text(infos, "m_FinishedText");
            Call(infos, "RefreshMonument");
            Assert.False(burial.activeSelf);
        }

        [Fact]
        public void PyramidFloorsNeedACarpenterAndEveryFloorAMason()
        {
            StartPlugin();
            MonumentStepFloor pyramid = new MonumentStepFloor { IsPyramid = true }, floor = new MonumentStepFloor();
            // A pyramid floor needs carpenters and masons, sorted here because dictionary key
            // order is not fixed; any other floor needs masons only.
            Assert.Equal(new[] { EGuildType.Carpenter, EGuildType.Mason }, pyramid.GetWorkersRequired().Keys.OrderBy(k => k));
            Assert.Equal(new[] { EGuildType.Mason }, floor.GetWorkersRequired().Keys);

            Dictionary<EGuildType, int> needed = new Dictionary<EGuildType, int> { [EGuildType.Mason] = 2 };
            // Two masons are needed, yet the pyramid gives an empty no-work-camp text.
            Assert.Equal("", Call(Infos(BuildingType.Pyramid), "GetNoWorkCamp", needed));
        }

        [Fact]
        public void ResourceLinesShowSpriteQuantityAndName()
        {
            // EnableGoodGroupNamesFlavor makes the panel's stock line use the group name "timber";
            // the stored entry and order rows below still show the good name "wood".
            StartPlugin("{\"EnableGoodGroupNamesFlavor\": true}");
            Translate("GroupNames/#Wood", "timber");
            Translate("Names/#Wood", "wood");
            BuildingInfos panel = Panel();
            InteractiveBuilding workshop = At<InteractiveBuilding>(BuildingType.Pottery);
            workshop.Stocks.Add(new Merchandise(Good.Wood, 3f));
            Call(panel, "Refresh", workshop);
            TextMeshProUGUI[] entries = Get<TextMeshProUGUI[]>(panel, "_stockEntries");
            Assert.Equal("<sprite name=\"Wood\"> <color=#ffffff><b>3</b></color> timber", entries[0].text);
            Assert.False(entries[1].gameObject.activeSelf);

            StoredResourceEntry stored = new GameObject("Stored").AddComponent<StoredResourceEntry>();
            TextMeshProUGUI icon = Text(stored, "_iconText"), quantity = Text(stored, "_quantityText");
            stored.Initialize(Good.Wood, 3, 10);
            Assert.Equal(("<sprite name=\"Wood\"> wood", "3/10"), (icon.text, quantity.text));

            // The storage and bazaar order screens share one row format: the sprite tag directly
            // followed by the name, with no space.
            foreach (MonoBehaviour orders in new MonoBehaviour[] { new GameObject("Storage").AddComponent<StorageOrdersUI>(), new GameObject("Bazaar").AddComponent<BazaarOrdersUI>() })
            {
                ResourceEntry entry = new GameObject("Entry").AddComponent<ResourceEntry>();
                entry.ResourceName = new GameObject("Name").AddComponent<TextMeshProUGUI>();
                Get<Dictionary<Good, ResourceEntry>>(orders, "_entryPerGood")[Good.Wood] = entry;
                Call(orders, "UpdateGoodEntry", Good.Wood);
                Assert.Equal("<sprite name=\"Wood\">wood", entry.ResourceName.text);
            }
        }

        [Fact]
        public void BuildingStatusComments()
        {
            StartPlugin();
            BuildingInfos panel = Panel();
            TextMeshProUGUI inOut = Get<TextMeshProUGUI>(panel, "_workerInOutCommentText");
            Fort fort = At<Fort>(BuildingType.Fort);
            // Setting DistantBattle to a plain object is enough for the fort to count as having
            // sent its troops.
            fort.Company.DistantBattle = new object();
            Call(panel, "DisplayFortUi", fort);
            Assert.Equal("Overseers/#Chief_Military_TroopsSent", inOut.text);

            // A fully staffed production building with no walkers out reports its delivery man as
            // in.
            ProductionBuilding brewery = At<ProductionBuilding>(BuildingType.Pottery);
            Call(panel, "Refresh", brewery);
            Assert.Equal("Buildings/#Storage_DeliveryManIn", inOut.text);

            // The panel's festival button takes its sprite from the temple overseer's button at
            // this path, so the test plants one named "festival" and checks that it was copied.
            ScenePath("Canvas/UI/Overseers/TempleOverseer/Background/Description/NewFestivalSection/FestivalButton").AddComponent<Image>().sprite = new Sprite { name = "festival" };
            Image button = ScenePath("Canvas/UI/Infos/BuildingInfo/Background/PanelContent/MainPart/Comms/FestivalPart/ButtonContainer/FestivalButton").AddComponent<Image>();
            Call(panel, "Refresh", At<InteractiveBuilding>(BuildingType.FestivalSquare));
            Assert.Equal(("Overseers/#Temples_NoFestivalYet", "festival"), (Get<TextMeshProUGUI>(panel, "_timeSinceLastFestivalText").text, button.sprite.name));

            Translate("Buildings/#FlaxFarm_harvest", "Harvest in {[Month]}");
            MeadowFarmBuilding farm = At<MeadowFarmBuilding>(BuildingType.FlaxFarm);
            // Month 3 is past February, so the next harvest shown is June; the month name is a key
            // that is not translated here.
            farm.HarvestMonths.AddRange(new[] { Month.February, Month.June });
            TimeManager.Instance.CurrentMonth = 3;
            TextMeshProUGUI harvest = new GameObject("Harvest").AddComponent<TextMeshProUGUI>();
            // The harvest label is found as a child of the special-comments container, so it must
            // be parented there before Refresh.
            harvest.transform.SetParent(Get<GameObject>(panel, "_specialCommentsContainer").transform);
            Call(panel, "Refresh", farm);
            Assert.Equal("Harvest in Menu/#June", harvest.text);

            StorageOrdersUI orders = new GameObject("Orders").AddComponent<StorageOrdersUI>();
            StorageBuilding storage = At<StorageBuilding>(BuildingType.StorageYard);
            CarrierBehavior carrier = new GameObject("Carrier").AddComponent<CarrierBehavior>();
            // A carrier flagged as returning makes the storage worker line read DeliveryManBack.
            Set(carrier, "_returning", true);
            Get<HashSet<WalkerBehavior>>(storage, "_spawnedWalkers").Add(carrier);
            Set(orders, "_currentBuilding", storage);
            TextMeshProUGUI walkers = Text(orders, "_walkerCommentText");
            orders.UpdateWorkerDisplay();
            Assert.Equal("Buildings/#Storage_DeliveryManBack", walkers.text);
        }

        [Fact]
        public void StageWithoutShowsSaysSo()
        {
            StartPlugin();
            BuildingInfos panel = Panel();
            StageBuilding booth = At<StageBuilding>(BuildingType.Booth);
            booth.IsWorkReady = true;
            // Ready for work and with a performer but no show, the stage gets the no-shows line,
            // and the comments container must be switched on to show it.
            booth.Performers[WalkerType.Juggler] = new Performer();

            Call(panel, "Refresh", booth);

            GameObject comments = Get<GameObject>(panel, "_specialCommentsContainer");
            Assert.True(comments.activeSelf);
            Assert.Equal("Buildings/#Stage_NoShows", comments.GetComponentInChildren<TextMeshProUGUI>().text);
        }

        [Fact]
        public void TempleUpgradesWhileTheTreasuryIsAboveMinus5000()
        {
            StartPlugin();
            Translate("Buildings/Altar_button", "Altar for {0}");
            TempleComplex temple = Temple();
            Set(temple, "_upgradeCost", 1000);
            map.TempleComplex = temple;
            // At -4000 the 1000 altar brings the treasury to exactly -5000 and is still allowed;
            // from -5000 the oracle button is switched off and its click does nothing.
            map.Treasury = -4000;
            BuildingInfos panel = Panel();
            // Start is called by hand before Refresh and the clicks, since nothing here runs
            // Unity's lifecycle.
            Call(panel, "Start");
            Call(panel, "Refresh", temple);
            Button altar = Get<Button>(panel, "_buildAltarButton");
            Assert.True(altar.interactable);
            Assert.Equal("Altar for 1000", Get<TextMeshProUGUI>(panel, "_altarBuildCostText").text);

            altar.onClick.Invoke();
            Assert.True(temple.AltarUpgrade);
            // Paying also books the 1000 under this year's construction spending.
            Assert.Equal((-5000, 1000), (map.Treasury, level.ThisYearTreasuryData.Construction));

            Call(panel, "Refresh", temple);
            Get<Button>(panel, "_buildOracleButton").onClick.Invoke();
            Assert.False(Get<Button>(panel, "_buildOracleButton").interactable);
            Assert.False(temple.OracleUpgrade);
        }

        [Fact]
        public void OverlaysAreCappedAndReadable()
        {
            StartPlugin();
            House house = At<House>(BuildingType.CommonHouse);
            // 150 entertainment is capped at 100 percent coverage; for access, 30 falls in the 25
            // band and 2 gives None.
            Set(house, "_entertainmentAvailable", 150);
            Assert.Equal(100f, house.GetOverallEntertainmentCoveragePercentage());
            Assert.Equal("Overlays/Bazaar_None", house.GetAccessLevelLocale(2f, "Bazaar"));
            Assert.Equal("Overlays/Bazaar_25", house.GetAccessLevelLocale(30f, "Bazaar"));

            // A risk of 100 against a maximum of 200 gives the FireRisk_40 line as the only
            // tooltip line.
            Set(map.Settings, "_fireRiskMax", 200f);
            house.CurrentFireRisk = 100f;
            Set(house, "_mapGameplay", map);
            OverlayManager overlays = new GameObject("Overlays").AddComponent<OverlayManager>();
            overlays.CurrentOverlay = TileOverlay.FireRisk;
            Set(house, "_overlayManager", overlays);
            house.MouseHoverIn();
            Assert.Equal(new[] { "Overlays/FireRisk_40" }, GlobalAccessor.Tooltip.Lines);
            Assert.True(GlobalAccessor.Tooltip.Shown);

            overlays.CurrentOverlay = TileOverlay.Entertainment;
            Set(house, "_spriteRenderer", house.gameObject.AddComponent<SpriteRenderer>());
            OverlayIndicator indicator = house.gameObject.AddComponent<OverlayIndicator>();
            Set(house, "_overlayIndicator", indicator);
            // Red to green: the house leaves the indicator with value 1 and the gradient's start
            // colour, red.
            GlobalAccessor.TilemapRenderSettings.EntertainmentFilterColors = new Gradient { from = new Color(1f, 0f, 0f, 1f), to = new Color(0f, 1f, 0f, 1f) };
            house.RenderTileOverlay();
            Assert.Equal((1f, new Color(1f, 0f, 0f, 1f)), (indicator.Value, indicator.Color));
        }

        [Fact]
        public void FlatModeNeedsAllPartsAndTheModifierKey()
        {
            // FlatModeKeyModifier names the key that must be held for the map to allow flat mode.
            StartPlugin("{\"FlatModeKeyModifier\": \"LeftControl\"}");
            Building building = At<Building>(BuildingType.Pottery);
            // A null among the parts keeps the building out of the flat layer; a list without one
            // puts it in.
            Set(building, "_buildingParts", new GameObject[] { new GameObject("Part"), null });
            building.ChangeBuildingFlatLayer();
            Assert.False(building.FlatLayer);
            Set(building, "_buildingParts", new GameObject[] { new GameObject("Part") });
            building.ChangeBuildingFlatLayer();
            Assert.True(building.FlatLayer);

            Assert.False((bool)Call(map, "IsFlatModeCompatible"));
            Input.heldKeys.Add(KeyCode.LeftControl);
            Assert.True((bool)Call(map, "IsFlatModeCompatible"));
            // The held keys are static, so they are cleared to keep other tests unaffected.
            Input.heldKeys.Clear();
        }

        [Fact]
        public void BigStatueIsOffsetAtRotationsOneAndTwo()
        {
            StartPlugin();
            Building statue = At<Building>(BuildingType.StatueBig);
            statue.RotationIndex = 1;
            Transform pivot = ScenePath("FlatMode_3x3").transform;
            pivot.SetParent(statue.transform);
            // Initialize runs with DeserializationStep raised, and the global flag is put back
            // afterwards.
            GlobalAccessor.DeserializationStep = true;
            statue.Initialize();
            GlobalAccessor.DeserializationStep = false;
            // At rotation 1 the statue moves by (0.225, 0.175) and its FlatMode_3x3 child by the
            // opposite, so the child keeps its world position.
            Assert.Equal(new Vector3(0.225f, 0.175f, 0f), statue.transform.localPosition);
            Assert.Equal(new Vector3(-0.225f, -0.175f, 0f), pivot.localPosition);

            Building preview = At<Building>(BuildingType.StatueBig);
            preview.transform.localPosition = new Vector3(5f, 5f, 0f);
            ABaseLevelManager manager = new GameObject("Level").AddComponent<ABaseLevelManager>();
            Set(manager, "_buildContext", new BuildContext { CurrentType = BuildingType.StatueBig, RotationIndex = 2, MainPreview = new BuildPreview { PreviewBuilding = preview } });
            // The preview is recomputed twice, yet it moves by only one offset: from (5, 5) to
            // (5.225, 5.175) at rotation 2.
            Call(manager, "BuildMode_RecomputePreview");
            Call(manager, "BuildMode_RecomputePreview");
            Assert.Equal(new Vector3(5.225f, 5.175f, 0f), preview.transform.localPosition);
        }

        [Fact]
        public void ShiftMiddleClickRotatesOrReVariesTheBuilding()
        {
            StartPlugin("{\"AlwaysAllowBuildingRotation\": true}");
            // A current EventSystem, with pointerOverGameObject left false, means the clicks are
            // not counted as over the UI.
            EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
            House house = At<House>(BuildingType.DwellingPart1x1);
            house.CurrentHouseLevel = HouseLevel.Reed;
            Building workshop = At<Building>(BuildingType.Pottery);
            workshop.RotationSprites.AddRange(new[] { new Sprite { name = "r0" }, new Sprite { name = "r1" }, new Sprite { name = "r2" }, new Sprite { name = "r3" } });
            SpriteRenderer renderer = workshop.gameObject.AddComponent<SpriteRenderer>();
            Set(workshop, "_spriteRenderer", renderer);
            level.Cells.Add(new Cell { Coordinates = new StaggeredCellCoord(1, 1), Building = house });
            level.Cells.Add(new Cell { Coordinates = new StaggeredCellCoord(2, 2), Building = workshop });
            // Shift held with the middle button down is the gesture both clicks use; both are
            // static state and are cleared after the clicks.
            Input.heldKeys.Add(KeyCode.LeftShift);
            MouseHelper.PressedButtons.Add(GlobalAccessor.s_MiddleClick);
            void Click(int x, int y)
            {
                Set(map, "_currMouseCoord", new StaggeredCellCoord(x, y));
                Call(map, "Update_SelectionFlow");
            }

            // The reed house at (1, 1) ends on variation v1, and the workshop at (2, 2) on its
            // next rotation sprite, r1.
            Click(1, 1);
            Click(2, 2);

            Input.heldKeys.Clear();
            MouseHelper.PressedButtons.Clear();
            Assert.Equal("v1", Get<string>(house, "_variation"));
            Assert.Equal("r1", renderer.sprite.name);
        }

        [Fact]
        public void HouseGoodsInFixedOrderAndOnlyThoseOfTheLevel()
        {
            // With ShowEmptyHouseGoods, goods available on the level show even at zero: beer
            // appears at 0 though it is not in the larder.
            StartPlugin("{\"ShowEmptyHouseGoods\": true}");
            level.AvailableGoods.UnionWith(new[] { Good.Emmer, Good.Lentils, Good.Beer });
            House house = At<House>(BuildingType.CommonHouse);
            Dictionary<Good, Merchandise> larder = Get<Dictionary<Good, Merchandise>>(house, "_larder");
            larder[Good.Lentils] = new Merchandise(Good.Lentils, 5f);
            larder[Good.Barley] = new Merchandise(Good.Barley, 2f);
            larder[Good.Emmer] = new Merchandise(Good.Emmer, 3f);

            // Food comes in a fixed order, emmer before lentils although lentils were stored
            // first, and barley is left out because it is not among the level's available goods.
            Assert.Equal(new[] { (Good.Emmer, 3f), (Good.Lentils, 5f) }, house.FoodGoods.Select(m => (m.Type, m.Quantity)));
            Assert.Equal(new[] { (Good.Beer, 0f) }, house.Goods.Select(m => (m.Type, m.Quantity)));
            Assert.Empty(house.LuxuryGoods);
        }

        [Fact]
        public void FestivalSquareAlwaysHasRoadAccess()
        {
            StartPlugin();
            // The festival square counts as having road access with no road at all, while a
            // pottery on the same empty level does not.
            Assert.True(RoadAccessChecker.HasRoadAccess(At<Building>(BuildingType.FestivalSquare)));
            Assert.False(RoadAccessChecker.HasRoadAccess(At<Building>(BuildingType.Pottery)));
        }
    }
}
