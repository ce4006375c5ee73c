/*
 * Checks the monument plugin: off-road construction and road checks, walker pathfinding settings,
 * delivery spawning, sprite offsets, texture replacement, and royal tomb lamp stock kept beside
 * the save. The constructor sets an in-game level with a monument-category pyramid and installs
 * walker prefabs that each carry a CarrierBehavior and a Seeker, so tests can read the Seeker
 * settings the plugin applies. StartPlugin writes the given JSON config before starting.
 * ComputeSprite runs a floor step over one named sprite and returns the part it produced for cell
 * (2, 3).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Seeker = Pathfinding.Seeker;
using UnityEngine;
using Utils;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEMonumentConstructionFixesTests : PluginTest
    {
        private readonly LevelMap level = new LevelMap();
        private readonly Monument monument = new GameObject("Pyramid").AddComponent<Monument>();

        public PANEMonumentConstructionFixesTests()
        {
            GlobalAccessor.Level = level;
            GlobalAccessor.CurrentMode = GlobalAccessor.GameMode.InGame;
            monument.Category = Sector.Monument;
            LevelManager.Instance = new GameObject("Levels").AddComponent<LevelManager>();
            WorkforceManager.Instance = new GameObject("Workforce").AddComponent<WorkforceManager>();
            LevelManager.Instance.RockPusherPrefab = Walker("RockPusher");
            LevelManager.Instance.DeliveryManPrefab = Walker("DeliveryMan");
            GlobalAccessor.GameplaySettings.MonumentLaborerPrefab = Walker("Laborer");
        }

        private static GameObject Walker(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.AddComponent<CarrierBehavior>();
            prefab.AddComponent<Seeker>();
            return prefab;
        }

        private void StartPlugin(string configs = "{}")
        {
            WriteModConfigs(configs);
            Start<PANEMonumentConstructionFixes.PANEMonumentConstructionFixes>();
        }

        /// <summary>
        /// The pivot sits at the bottom centre, in pixels, and the texture name is what the plugin
        /// matches sprites by.
        /// </summary>
        private static Sprite Sprite(string texture, int width = 100, int height = 100) =>
            UnityEngine.Sprite.Create(new Texture2D(width, height) { name = texture }, new Rect(0f, 0f, width, height), new Vector2(width / 2f, 0f));

        private bool RoadFromMonument()
        {
            // Only the start cell holds the monument and no road cells exist, so a passing check
            // can come only from that cell.
            level.Cells.Add(new Cell { Coordinates = new StaggeredCellCoord(1, 1), Building = monument });
            return level.AreRoadsConnected(new CellCoord(1, 1), new CellCoord(5, 5), true);
        }

        [Fact]
        public void RoadChecksTouchingAMonumentPass()
        {
            StartPlugin();
            Assert.True(RoadFromMonument());
            // From (2, 2), which has no cell in the level, the check fails, so the pass is tied to
            // touching the monument.
            Assert.False(level.AreRoadsConnected(new CellCoord(2, 2), new CellCoord(5, 5), true));
        }

        [Fact]
        public void SwitchOffKeepsMonumentsOnTheRoads()
        {
            StartPlugin("{\"EnableOffRoadMonumentConstruction\": false}");
            Assert.False(RoadFromMonument());
            Call(LevelManager.Instance, "OnMapReadyCallback");
            // With the switch off, the laborer seeker keeps traversable tags of -1 after map
            // ready.
            Assert.Equal(-1, GlobalAccessor.GameplaySettings.MonumentLaborerPrefab.GetComponent<Seeker>().traversableTags);
        }

        [Fact]
        public void MonumentListsCountAsConnectedThroughTheNearestBuilding()
        {
            StartPlugin();
            MonumentInfos infos = new GameObject("Infos").AddComponent<MonumentInfos>();
            Set(infos, "_monument", monument);
            // An empty list counts as connected.
            Assert.True(infos.AreConnectedByRoad(new List<StorageBuilding>()));
            WorkCampBuilding camp = new GameObject("Camp").AddComponent<WorkCampBuilding>();
            level.Cells.Add(new Cell { Coordinates = camp.SpawnPoint.ToStaggered() });
            // The camp passes because a cell exists at its spawn point.
            Assert.True(infos.AreConnectedByRoad(new List<WorkCampBuilding> { camp }));
            GuildBuilding guild = new GameObject("Guild").AddComponent<GuildBuilding>();
            guild.SpawnPoint = new CellCoord(7, 7);
            // The guild's spawn point (7, 7) has no cell, so it fails.
            Assert.False(infos.AreConnectedByRoad(new List<GuildBuilding> { guild }));
        }

        [Fact]
        public void MonumentWalkersGetOffRoadSeekersAndCarryTheDeliveries()
        {
            StartPlugin();
            Call(LevelManager.Instance, "OnMapReadyCallback");
            Seeker laborer = GlobalAccessor.GameplaySettings.MonumentLaborerPrefab.GetComponent<Seeker>();
            // Map ready rewrites the laborer prefab's seeker to tags 1091 and graph mask 2.
            Assert.Equal((1091, 2), (laborer.traversableTags, (int)laborer.graphMask));

            GameObject model = Walker("Laborer2");
            new GameObject("Guild").AddComponent<GuildBuilding>().SpawnMonumentLaborer(new MonumentWorkingTicketLaborer(), model);
            // A laborer spawned from another model gets the same tags.
            Assert.Equal(1091, model.GetComponent<Seeker>().traversableTags);

            StorageBuilding storage = new GameObject("Storage").AddComponent<StorageBuilding>();
            storage.Stocks.Add(new Merchandise(Good.Limestone, 100f));
            storage.SpawnDeliveryForMonument(new MonumentWorkingTicketDelivery { Monument = monument, Quantity = 0f }, new Merchandise(Good.Limestone, 5f));
            // A ticket with zero quantity spawns no walker.
            Assert.Null(storage.DeliveryWalker);

            storage.SpawnDeliveryForMonument(new MonumentWorkingTicketDelivery { Monument = monument, Quantity = 5f }, new Merchandise(Good.Limestone, 5f));
            // A 5-unit ticket takes 5 from the 100 in stock.
            Assert.Equal(95f, storage.Stocks[0].Quantity);
            Assert.Equal("RockPusher(Clone)(Clone)", storage.DeliveryWalker.gameObject.name);
            Assert.Equal((1091, Good.Limestone), (storage.DeliveryWalker.GetComponent<Seeker>().traversableTags, storage.DeliveryWalker.Delivery.Type));
            // The walker is cloned from the rock pusher prefab, carries limestone with the same
            // seeker tags and heads to the monument.
            Assert.Same(monument, storage.DeliveryWalker.DestinationBuilding);
        }

        [Fact]
        public void WorkCampToStorageChecksPassByTheirCaller()
        {
            StartPlugin("{\"EnableOffRoadWorkCampToStorage\": true}");
            Translate("Monuments/#GoodStored", "{0} stored");
            MonumentInfos infos = new GameObject("Infos").AddComponent<MonumentInfos>();
            Set(infos, "_monument", monument);
            StorageBuilding storage = new GameObject("Storage").AddComponent<StorageBuilding>();
            storage.Stocks.Add(new Merchandise(Good.Limestone, 100f));
            level.StoredBuildings.AddRange(new Building[] { storage, new GameObject("Camp").AddComponent<WorkCampBuilding>() });

            // The texts are built as if the storage and camp reach the monument: the stored-goods
            // message uses the translated good.
            Assert.Equal("Limestone stored", Call(infos, "GetPyramidGoodStored", new List<Good> { Good.Limestone }));
            // The missing-camp message is empty because a camp exists.
            Assert.Equal("", Call(infos, "GetNoWorkCamp", new Dictionary<EGuildType, int> { [EGuildType.Mason] = 1 }));
            // The general road check stays strict away from monuments.
            Assert.False(level.AreRoadsConnected(new CellCoord(2, 2), new CellCoord(5, 5), true));
        }

        [Fact]
        public void GrandTombBurialArtifactIsMovedIntoPlace()
        {
            StartPlugin();
            MonumentStepRoyalTombRoom room = new MonumentStepRoyalTombRoom();
            MonumentPart part = room.BuildRoomPart();
            part.SetSprite(Sprite("GrandTomb_Room_30_Objects"), 1f);
            part.Position = new Vector3(1f, 1f, 0f);

            // Rebuilding the room moves the earlier part that has the burial objects sprite from
            // (1, 1) to (0.75, 3.7).
            room.BuildRoomPart();

            Assert.Equal(0.75f, part.Position.x, 4);
            Assert.Equal(3.7f, part.Position.y, 4);
        }

        private MonumentPart ComputeSprite(string texture)
        {
            MonumentStepFloor step = new MonumentStepFloor { Data = new MonumentStepFloorData() };
            Set(step, "_monument", monument);
            step.Data.SpriteData.Sprites.Add(new SpritePatternSelector.SPSPair { Sprite = Sprite(texture) });
            step.ComputeSpriteForCell(new CellCoord(2, 3));
            return step.GetMonumentPart(new CellCoord(2, 3));
        }

        [Fact]
        public void PyramidDoorAndTunnelSpritesGetTheirOffsets()
        {
            StartPlugin();
            MonumentPart water = ComputeSprite("PyramidDoorWater_r0");
            // The water door sprite at cell (2, 3) is placed at (1.875, 3.1125).
            Assert.Equal((1.875f, 3.1125f), (water.Position.x, water.Position.y));

            SpriteRenderer exit = new GameObject("Exit").AddComponent<SpriteRenderer>();
            exit.sprite = Sprite("PyramidDoorWater_r1");
            SpriteRenderer tunnel = new GameObject("Tunnel").AddComponent<SpriteRenderer>();
            tunnel.sprite = Sprite("PyramidDoorTunel_r1_r3");
            PrefabPool<SpriteRenderer> pool = new PrefabPool<SpriteRenderer>();
            pool.Add(tunnel);
            Set(monument, "_pyramidComplexExitRenderer", exit);
            Set(monument, "_pyramidComplexTunnelRenderers", pool);

            monument.ShowPyramidComplexTunnelPreview();

            // The preview offsets the exit renderer and the pooled tunnel renderer according to
            // their sprite names.
            Assert.Equal((0.0375f, 0.0625f), (exit.transform.position.x, exit.transform.position.y));
            Assert.Equal(-0.1f, tunnel.transform.position.x, 4);
        }

        [Fact]
        public void MonumentTextureIsReplacedFromModResources()
        {
            StartPlugin();
            string textures = Path.Combine(GameFolder, "ModResources/Textures");
            Directory.CreateDirectory(textures);
            byte[] png = new byte[24];
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 64, 0, 0, 0, 32 }.CopyTo(png, 0);
            // The file is named after the sprite's texture so the plugin finds it, and the sprite
            // is expected to take its 64 by 32 size from the file.
            File.WriteAllBytes(Path.Combine(textures, "PyramidSide_r3.png"), png);

            Sprite sprite = ComputeSprite("PyramidSide_r3").GetSprite();

            Assert.Equal((64f, 32f), (sprite.rect.width, sprite.rect.height));
            Assert.Contains("Overriding sprite for PyramidSide_r3", Log);
            // A sprite with no matching file keeps its original 100-pixel width.
            Assert.Equal(100f, ComputeSprite("PyramidSide_r9").GetSprite().rect.width);
        }

        [Fact]
        public void RoyalTombLampStockIsKeptBesideTheSave()
        {
            StartPlugin();
            RoyalTombLampBehaviour lamp = monument.gameObject.AddComponent<RoyalTombLampBehaviour>();
            // The setter is reached by name through Call.
            Call(lamp, "set_CurrentLampStock", 7);
            LevelManager.Instance.Monuments.Add(monument);
            string save = Path.Combine(GameFolder, "city.psav");

            level.SaveMap(save);
            // Saving writes a sidecar file next to the save, with JSON that maps the monument's
            // serialization guid to its lamp stock of 7.
            Assert.Equal($"{{\"royalTombData\":{{\"{monument.SerializationGuid}\":7}}}}", File.ReadAllText(save + ".ext"));

            Call(lamp, "set_CurrentLampStock", 0);
            LevelMap.LoadMap(save, false);
            Call(LevelManager.Instance, "OnMapReadyCallback");
            // After the stock is reset to 0, loading and then map ready bring it back to 7.
            Assert.Equal(7, lamp.CurrentLampStock);
        }
    }
}
