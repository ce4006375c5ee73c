/*
 * Tests for the plugin that fills in carrier and walker texts. The constructor builds a
 * WalkerInfos panel, wires its private parts, texts and portrait image by reflection, and
 * registers translation templates that the expected strings are filled from. The tests cover
 * carrier cargo and itinerary descriptions, the action and carry texts the panel shows for
 * priests, bazaar buyers, boats, gatherers and hunters, soldier portraits borrowed from the game
 * or loaded from mod resources, portraits and titles for animals and tomb robbers, the icon for
 * common houses, and left-click selection of a walker. StartPlugin turns the two config flags on
 * or off before starting the plugin.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace PANEMods.Tests
{
    public class PANECarrierStringFixTests : PluginTest
    {
        /// <summary>
        /// xUnit creates a new instance of the test class for each test, so every test gets a fresh
        /// panel.
        /// </summary>
        private readonly WalkerInfos panel = new GameObject("WalkerInfos").AddComponent<WalkerInfos>();

        public PANECarrierStringFixTests()
        {
            // Both parts start inactive so that a test can see the panel switch _currentActionPart
            // on.
            foreach (string part in new[] { "_carryPart", "_currentActionPart" })
            {
                GameObject gameObject = new GameObject(part);
                gameObject.SetActive(false);
                Set(panel, part, gameObject);
            }
            // These are the text components the panel writes to; the Text helper reads them back.
            foreach (string text in new[] { "_carryGoodsText", "_actionText", "_walkerJob" })
                Set(panel, text, new GameObject(text).AddComponent<TextMeshProUGUI>());
            Set(panel, "_walkerPortraitImg", new GameObject("Portrait").AddComponent<Image>());
            // The {0} and {1} placeholders are filled with quantities, good names and building
            // names, as in "carrying 3 wood".
            Translate("Walkers/#Carrier_Content", "carrying {0} {1}");
            Translate("Walkers/#Carrier_EmptyCart", "empty cart");
            Translate("Walkers/#Carrier_GoingFromTo", "from {0} to {1}");
            Translate("Walkers/#Carrier_ReturningTo", "back to {0}");
            Translate("Walkers/#Carrier_WaitingForPlace", "{0} waits for a place");
            Translate("Names/#Wood", "wood");
            Translate("Names/#GoldIngot", "gold ingots");
            Translate("GroupNames/#Clay", "clays");
            Translate("GroupNames/#Clay_Singular", "clay lump");
        }

        private void StartPlugin(bool groupNames = false, bool soldierPortraits = false)
        {
            // bool.ToString gives "True" or "False", and ToLower turns these into JSON literals;
            // the doubled braces emit literal braces in the interpolated string.
            WriteModConfigs($"{{\"EnableGoodGroupNamesFlavor\": {groupNames.ToString().ToLower()}, \"ReplaceSoldierPortraits\": {soldierPortraits.ToString().ToLower()}}}");
            Start<PANECarrierStringFix.PANECarrierStringFix>();
        }

        private string Text(string field) => Get<TextMeshProUGUI>(panel, field).text;

        /// <summary>
        /// The default type is Carrier, and origin and destination stay null unless given.
        /// </summary>
        private static T Walker<T>(WalkerType type = WalkerType.Carrier, Building origin = null, Building destination = null) where T : WalkerBehavior
        {
            T walker = new GameObject(typeof(T).Name).AddComponent<T>();
            walker.Type = type;
            walker.OriginBuilding = origin;
            walker.DestinationBuilding = destination;
            return walker;
        }

        /// <summary>
        /// TypeName is the text that appears in route strings, for example "from Temple to Shrine".
        /// </summary>
        private static T Building<T>(string typeName) where T : Building
        {
            T building = new GameObject(typeName).AddComponent<T>();
            building.TypeName = typeName;
            return building;
        }

        [Fact]
        public void CargoTextShowsSpriteQuantityAndName()
        {
            StartPlugin();
            CarrierBehavior carrier = Walker<CarrierBehavior>();
            // A carrier with no delivery shows the empty-cart text.
            Assert.Equal("empty cart", carrier.GetDeliveryDescription());

            carrier.Delivery = new Merchandise(Good.Wood, 3f);
            Assert.Equal("<sprite name=\"Wood\"> carrying 3 wood", carrier.GetDeliveryDescription());

            carrier.Delivery = new Merchandise(Good.GoldBar, 2f);
            // Gold bars use the sprite name "Gold" and the translation key Names/#GoldIngot, so
            // neither is taken from the enum name.
            Assert.Equal("<sprite name=\"Gold\"> carrying 2 gold ingots", carrier.GetDeliveryDescription());
        }

        [Fact]
        public void GroupNamesFlavorUsesSingularNames()
        {
            StartPlugin(groupNames: true);
            CarrierBehavior carrier = Walker<CarrierBehavior>();
            carrier.Delivery = new Merchandise(Good.Clay, 1f);
            // With group names on, a quantity of 1 uses GroupNames/#Clay_Singular, and the
            // quantity of 2 below uses GroupNames/#Clay.
            Assert.Equal("<sprite name=\"Clay\"> carrying 1 clay lump", carrier.GetDeliveryDescription());

            carrier.Delivery.Quantity = 2f;
            Assert.Equal("<sprite name=\"Clay\"> carrying 2 clays", carrier.GetDeliveryDescription());
        }

        [Fact]
        public void ItineraryNamesFarmPlotsAfterTheirFarm()
        {
            StartPlugin();
            MeadowFarmBuilding plot = Building<MeadowFarmBuilding>("Plot");
            plot.MetaFarmReference = Building<Building>("Farm");
            CarrierBehavior carrier = Walker<CarrierBehavior>(origin: plot);
            // A plot with no destination gets the waiting text, named after its MetaFarmReference
            // ("Farm") and not after the plot itself.
            Assert.Equal("Farm waits for a place", carrier.GetItineraryDescription());

            carrier.OriginBuilding = null;
            carrier.DestinationBuilding = Building<Building>("Granary");
            // A missing origin is shown as the literal "Unknown".
            Assert.Equal("from Unknown to Granary", carrier.GetItineraryDescription());
        }

        [Fact]
        public void PanelShowsTheRouteOfConstantAndBazaarWalkers()
        {
            StartPlugin();
            WalkerBehavior priest = Walker<WalkerBehavior>(WalkerType.Priest, Building<Building>("Temple"), Building<Building>("Shrine"));
            // In Constant movement mode the priest's route from origin to destination is shown,
            // and the action part is activated.
            Set(priest, "_movementMode", WalkerMovementMode.Constant);
            panel.DisplayContentForWalker(priest);
            Assert.Equal("from Temple to Shrine", Text("_actionText"));
            Assert.True(Get<GameObject>(panel, "_currentActionPart").activeSelf);

            Translate("Walkers/#bazaarbuyer_buying", "buying");
            BazaarBuyerBehavior buyer = Walker<BazaarBuyerBehavior>(WalkerType.BazaarBuyer, Building<Building>("Bazaar"), Building<Building>("Granary"));
            buyer.ReservedStocks.Add(new Merchandise(Good.Wood, 20f));
            panel.DisplayContentForWalker(buyer);
            // The carry text uses the first reserved stock and leaves out its quantity of 20.
            Assert.Equal("buying <sprite name=\"Wood\"> wood", Text("_carryGoodsText"));
            Assert.Equal("from Bazaar to Granary", Text("_actionText"));

            // Replacing the stock checks that the gold sprite and name mapping holds for buyers as
            // it does for carriers.
            buyer.ReservedStocks[0] = new Merchandise(Good.GoldBar, 20f);
            panel.DisplayContentForWalker(buyer);
            Assert.Equal("buying <sprite name=\"Gold\"> gold ingots", Text("_carryGoodsText"));
        }

        [Fact]
        public void PanelShowsWhatBoatsGatherersAndHuntersDo()
        {
            StartPlugin();
            Translate("Walkers/#FishingBoat_Unloading", "unloading at {0}");
            Translate("Walkers/#Barge_Waiting", "waiting");
            Translate("Walkers/#Gatherer_Gathering", "{0} gathers {1}");
            Translate("Walkers/#Hunter_Hunting", "{0} hunts {1}");
            Translate("Names/#Meat", "game");
            Building wharf = Building<Building>("Wharf");

            FishingBoat fishingBoat = Walker<FishingBoat>(WalkerType.Carrier, wharf);
            // In the Unloading state, the fishing boat's text names its origin building.
            fishingBoat.State = FishingBoat.FishingState.Unloading;
            panel.DisplayContentForWalker(fishingBoat);
            Assert.Equal("unloading at Wharf", Text("_actionText"));

            TradeBoatBehavior tradeBoat = Walker<TradeBoatBehavior>(WalkerType.Carrier, null, Building<DockBuilding>("Dock"));
            // A trade boat that is queued while in AStarSearch mode shows the waiting text.
            Set(tradeBoat, "_queueOrder", true);
            Set(tradeBoat, "_movementMode", WalkerMovementMode.AStarSearch);
            panel.DisplayContentForWalker(tradeBoat);
            Assert.Equal("waiting", Text("_actionText"));

            GathererBehavior gatherer = Walker<GathererBehavior>(WalkerType.MaterialGatherer, Building<Building>("Wood cutter"));
            // The gatherer's text names its raw material even at quantity 0.
            gatherer.RawMaterial = new Merchandise(Good.Wood, 0f);
            panel.DisplayContentForWalker(gatherer);
            Assert.Equal("Wood cutter gathers wood", Text("_actionText"));

            HunterBehavior hunter = Walker<HunterBehavior>(WalkerType.Carrier, Building<Building>("Hunting lodge"));
            // The hunter's text takes its prey name from Names/#Meat and its building from the
            // origin.
            panel.DisplayContentForWalker(hunter);
            Assert.Equal("Hunting lodge hunts game", Text("_actionText"));
        }

        [Fact]
        public void SoldierPortraitsAreBorrowedOrLoadedFromModResources()
        {
            Sprite soldierSprite = new Sprite();
            GameObject soldier = new GameObject("Soldier");
            soldier.AddComponent<WalkerBehavior>().Settings.WalkerPortraitSprite = soldierSprite;
            // The soldier prefab is registered before the plugin starts, so the warrior portrait
            // borrows its sprite with a reddish tint of (1, 0.9, 0.9).
            GlobalAccessor.GameplaySettings.WalkerPrefabs[WalkerType.Soldier] = soldier;
            StartPlugin(soldierPortraits: true);
            Image portrait = Get<Image>(panel, "_walkerPortraitImg");

            panel.DisplayContentForWalker(Walker<WalkerBehavior>(WalkerType.Warrior));
            Assert.Same(soldierSprite, portrait.sprite);
            Assert.Equal(new Color(1f, 0.9f, 0.9f, 1f), portrait.color);

            Directory.CreateDirectory(Path.Combine(GameFolder, "ModResources/Icons"));
            // With archer-portrait.png written and the plugin restarted, the portrait takes the
            // image's 40×60 size and an untinted white colour.
            File.WriteAllBytes(Path.Combine(GameFolder, "ModResources/Icons/archer-portrait.png"), Png(40, 60));
            StartPlugin(soldierPortraits: true);
            panel.DisplayContentForWalker(Walker<WalkerBehavior>(WalkerType.Warrior));
            Assert.Equal((40f, 60f), (portrait.sprite.rect.width, portrait.sprite.rect.height));
            Assert.Equal(new Color(1f, 1f, 1f, 1f), portrait.color);
        }

        [Fact]
        public void AnimalsAndTombRobbersGetTheirOwnPortraitAndTitle()
        {
            StartPlugin();
            Translate("Walkers/#tombrobber", "tomb robber");
            AnimalBehavior animal = Walker<AnimalBehavior>();
            animal.Settings.WalkerPortraitSprite = new Sprite();
            panel.DisplayContentForWalker(animal);
            // An animal's portrait comes from its own settings, checked by reference.
            Assert.Same(animal.Settings.WalkerPortraitSprite, Get<Image>(panel, "_walkerPortraitImg").sprite);

            // A criminal whose destination is a Monument gets the tomb robber title.
            panel.DisplayContentForWalker(Walker<CriminalBehavior>(destination: Building<Monument>("Pyramid")));
            Assert.Equal("tomb robber", Text("_walkerJob"));
        }

        [Fact]
        public void CommonHousesUseTheSmallResidenceIcon()
        {
            StartPlugin();
            UISettings settings = new UISettings();
            settings.BuildingIcons[BuildingType.SmallResidence] = new Sprite();
            // Asking for the CommonHouse icon returns the very sprite stored for SmallResidence.
            Assert.Same(settings.BuildingIcons[BuildingType.SmallResidence], settings.GetBuildingIcon(BuildingType.CommonHouse));
        }

        [Fact]
        public void LeftClickOnAnEmptyCellOpensTheWalkerThere()
        {
            StartPlugin();
            EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
            // Sets up a held left button, a UI manager and a level with two cells; the walker
            // stands on the neighbour at (5, 6) and not on the clicked cell at (5, 5).
            MouseHelper.PressedButtons.Add(GlobalAccessor.s_LeftClick);
            UIManager.Instance = new GameObject("UI").AddComponent<UIManager>();
            GlobalAccessor.Level = new LevelMap();
            Cell clicked = new Cell { Coordinates = new StaggeredCellCoord(5, 5) };
            Cell neighbour = new Cell { Coordinates = new StaggeredCellCoord(5, 6) };
            WalkerBehavior walker = Walker<WalkerBehavior>();
            neighbour.Walkers.Add(walker);
            GlobalAccessor.Level.Cells.AddRange(new[] { clicked, neighbour });
            MapGameplay map = new GameObject("Map").AddComponent<MapGameplay>();
            Set(map, "_currMouseCoord", clicked.Coordinates);
            // Update_SelectionFlow is private, so it is invoked by reflection with no arguments.
            Action selectionFlow = () => typeof(MapGameplay).GetMethod("Update_SelectionFlow", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(map, null);

            clicked.Building = Building<Building>("House");
            selectionFlow();
            // While the clicked cell holds a building, no walker panel opens.
            Assert.Null(UIManager.Instance.OpenedWalkerInfo);

            clicked.Building = null;
            selectionFlow();
            // Once the cell is empty, the walker on the neighbouring cell is opened, so the search
            // reaches beyond the clicked cell.
            Assert.Same(walker, UIManager.Instance.OpenedWalkerInfo);
            // PressedButtons is reached through the type, so it is cleared to keep the held click
            // out of later tests.
            MouseHelper.PressedButtons.Clear();
        }

        // A PNG header is enough for the texture to take the image's size.
        private static byte[] Png(int width, int height)
        {
            // The 33-byte buffer is left at zero apart from the header written at offset 0 and the
            // two size fields.
            byte[] png = new byte[33];
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(png, 0);
            // BitConverter gives little-endian bytes on common hardware; reversing them writes
            // width at offset 16 and height at offset 20 in the big-endian order PNG uses.
            BitConverter.GetBytes(width).Reverse().ToArray().CopyTo(png, 16);
            BitConverter.GetBytes(height).Reverse().ToArray().CopyTo(png, 20);
            return png;
        }
    }
}
