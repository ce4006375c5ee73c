/*
 * Tests the farm and industry plugin on buildings placed by At, which puts each one on a road cell
 * of an empty LevelMap and registers it among the stored buildings. The constructor installs a
 * fresh TimeManager and empties the disabled-goods set, then starts the plugin. The tests cover
 * laborer dispatch, the livestock and fish settings, carrier destinations, irrigation overlays,
 * ditch layering, sprite pattern matching, water lifts and restoring a meadow farm's state after a
 * load.
 */
using System.Collections.Generic;
using System.Linq;
using Spine.Unity;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEFarmIndustryFixTests : PluginTest
    {
        public PANEFarmIndustryFixTests()
        {
            TimeManager.Instance = new GameObject("Time").AddComponent<TimeManager>();
            GlobalAccessor.Level = new LevelMap();
            // CommerceManager.Instance is kept across tests, so goods disabled in one test would
            // otherwise reach the next.
            CommerceManager.Instance.DisableGoods.Clear();
            Start<PANEFarmIndustryFix.PANEFarmIndustryFix>();
        }

        /// <summary>
        /// Puts the building's spawn point on a road cell and in the level's stored buildings, so
        /// lookups over the level can reach it.
        /// </summary>
        private static T At<T>(int x, int y) where T : Building
        {
            T building = new GameObject(typeof(T).Name).AddComponent<T>();
            building.SpawnPoint = new CellCoord(x, y);
            GlobalAccessor.Level.RoadCells.Add(building.SpawnPoint);
            GlobalAccessor.Level.StoredBuildings.Add(building);
            return building;
        }

        private static SpriteRenderer Renderer(string name)
        {
            SpriteRenderer renderer = new GameObject(name).AddComponent<SpriteRenderer>();
            // Uses 50 pixels per unit; the irrigation overlay is expected to copy this value.
            renderer.sprite = new Sprite { pixelsPerUnit = 50f };
            return renderer;
        }

        [Fact]
        public void LaborersGoOnlyToActiveFarmsWhileFieldsAreOpen()
        {
            LevelManager levels = new GameObject("Levels").AddComponent<LevelManager>();
            // Both farms wait for a laborer, but the near one at (1, 1) is inactive, so the
            // farther one at (9, 9) must be chosen from (0, 0).
            NileFarmBuilding far = At<NileFarmBuilding>(9, 9), near = At<NileFarmBuilding>(1, 1);
            foreach (NileFarmBuilding farm in new[] { far, near })
            {
                farm.WaitingForLaborer = true;
                farm.TimeSinceLastWalker = 2;
                levels.NileFarms.Add(farm);
            }
            near.IsActive = false;
            CellCoord from = new CellCoord(0, 0);
            GlobalAccessor.Level.RoadCells.Add(from);

            Assert.Same(far, levels.GetFarmRequiringLaborer(from));
            // With the fields closed, no farm is returned at all.
            TimeManager.Instance.FieldsOpen = false;
            Assert.Null(levels.GetFarmRequiringLaborer(from));
        }

        [Fact]
        public void NoLivestockDeliveryWhileLivestockIsDisabled()
        {
            // Disabling livestock stops delivery walkers from both farm types, while wheat still
            // spawns one walker from the meadow farm.
            CommerceManager.Instance.DisableGoods.Add(Good.Livestock);
            MeadowFarmBuilding meadow = At<MeadowFarmBuilding>(0, 0);
            NileFarmBuilding nile = At<NileFarmBuilding>(1, 0);

            meadow.SpawnDeliveryWalker(Good.Livestock);
            nile.SpawnDeliveryWalker(Good.Livestock);
            Assert.Empty(Get<HashSet<WalkerBehavior>>(meadow, "_spawnedWalkers").Concat(Get<HashSet<WalkerBehavior>>(nile, "_spawnedWalkers")));

            meadow.SpawnDeliveryWalker(Good.Wheat);
            Assert.Single(Get<HashSet<WalkerBehavior>>(meadow, "_spawnedWalkers"));
        }

        [Fact]
        public void IdleFarmCarrierGoesToTheNearestStorageThatTakesItsGood()
        {
            NileFarmBuilding farm = At<NileFarmBuilding>(0, 0);
            // A granary at (1, 1), a yard at (5, 5) and an unstaffed storage at (2, 2), all taking
            // wood and wheat with room for 1000.
            StorageBuilding granary = At<StorageBuilding>(1, 1), yard = At<StorageBuilding>(5, 5), unstaffed = At<StorageBuilding>(2, 2);
            granary.IsGranary = true;
            foreach (StorageBuilding storage in new[] { granary, yard, unstaffed })
            {
                storage.AcceptedGoods.UnionWith(new[] { Good.Wood, Good.Wheat });
                storage.StorageCapacity = 1000;
                // Workforce access and sufficient staff are true for all but the unstaffed
                // storage, which the tests expect to rule it out.
                storage.HasWorkforceAccess = storage.HasSufficientStaff = storage != unstaffed;
            }
            CarrierBehavior carrier = new GameObject("Carrier").AddComponent<CarrierBehavior>();
            carrier.OriginBuilding = farm;

            carrier.Delivery = new Merchandise(Good.Wood, 100f);
            carrier.ComputeAndUpdateDestinationBuilding();
            // Wood passes over the nearer granary and the unstaffed storage and goes to the yard.
            Assert.Same(yard, carrier.DestinationBuilding);

            // Clearing the destination and setting the private movement mode back to Idle makes
            // the second search start from an idle carrier.
            carrier.DestinationBuilding = null;
            Set(carrier, "_movementMode", WalkerMovementMode.Idle);
            carrier.Delivery = new Merchandise(Good.Wheat, 100f);
            carrier.ComputeAndUpdateDestinationBuilding();
            // Wheat goes to the granary, the nearest staffed storage.
            Assert.Same(granary, carrier.DestinationBuilding);
        }

        [Fact]
        public void IrrigatedOverlayOnNileAndMeadowFarms()
        {
            NileFarmBuilding nile = At<NileFarmBuilding>(0, 0);
            SpriteRenderer nileGround = Renderer("Nile land");
            Set(nile, "_groundRenderer", nileGround);
            nile.Initialize();
            // A second Initialize must not add a second overlay: the ground keeps exactly one
            // child, named Irrigated.
            nile.Initialize();
            Transform overlay = nileGround.transform.Find("Irrigated");
            Assert.Single(nileGround.transform.Cast<Transform>());
            // The overlay sprite is 1 pixel wide and copies the 50 pixels per unit, and the ground
            // renderer moves to sorting order -1.
            Assert.Equal((1f, 50f), (overlay.GetComponent<SpriteRenderer>().sprite.rect.width, overlay.GetComponent<SpriteRenderer>().sprite.pixelsPerUnit));
            Assert.Equal(-1, nileGround.sortingOrder);

            // DailyUpdate shows the overlay only while the farm is irrigated.
            nile.DailyUpdate();
            Assert.False(overlay.gameObject.activeSelf);
            nile.Irrigated = true;
            nile.DailyUpdate();
            Assert.True(overlay.gameObject.activeSelf);

            MeadowFarmBuilding meadow = At<MeadowFarmBuilding>(1, 0);
            SpriteRenderer meadowGround = Renderer("Meadow land");
            // The meadow's ground sits under a Farmland parent, and its overlay is expected there
            // as a sibling, not as a child of the ground.
            meadowGround.transform.SetParent(new GameObject("Farmland").transform);
            Set(meadow, "_groundRenderer", meadowGround);
            meadow.Initialize();
            meadow.Irrigated = true;
            meadow.DailyUpdate();
            Assert.True(meadowGround.transform.parent.Find("Irrigated").gameObject.activeSelf);
        }

        [Fact]
        public void DitchesOnDirtAndGrassAreLayeredBelow()
        {
            IrrigationDitch ditch = At<IrrigationDitch>(0, 0);
            SpriteRenderer sprite = ditch.gameObject.AddComponent<SpriteRenderer>();
            sprite.sortingOrder = 5;
            // The terrain is read from the cell at the ditch's south corner, converted to
            // staggered coordinates.
            Cell cell = new Cell { Coordinates = ditch.SouthCornerCell.ToStaggered(), Terrain = TerrainType.Sand };
            GlobalAccessor.Level.Cells.Add(cell);

            ditch.RecomputeSprite();
            // Sand keeps sorting order 5, while grass moves the ditch to -1.
            Assert.Equal(5, sprite.sortingOrder);
            cell.Terrain = TerrainType.Grass;
            ditch.RecomputeSprite();
            Assert.Equal(-1, sprite.sortingOrder);
        }

        [Fact]
        public void CustomPatternsMatchOnlyExactBlockNumbers()
        {
            List<SpritePatternSelector.SPSPair> pairs = new[] { "x_b2_y", "x_b20", "x_b2" }
                .Select(n => new SpritePatternSelector.SPSPair { Sprite = new Sprite { name = n } }).ToList();

            // The pattern _b2 matches x_b2_y but neither x_b20, where more digits follow, nor
            // x_b2, where nothing follows.
            Assert.Equal(new[] { "x_b2_y" }, SpritePatternSelector.GetMatchingSprites(pairs, new RenderSettingContext { CustomPattern = "_b2" }).Select(s => s.name));
            // When no sprite matches, all three are returned.
            Assert.Equal(3, SpritePatternSelector.GetMatchingSprites(pairs, new RenderSettingContext { CustomPattern = "_c2" }).Count);
        }

        [Fact]
        public void FishingWharfFollowsTheFishSetting()
        {
            WharfBuilding wharf = At<WharfBuilding>(0, 0);
            wharf.Type = BuildingType.Fisherman;
            CommerceManager.Instance.DisableGoods.Add(Good.Fish);
            wharf.DailyUpdate();
            // A fisherman wharf is inactive while fish is disabled and becomes active again once
            // the set is cleared.
            Assert.False(wharf.IsActive);

            CommerceManager.Instance.DisableGoods.Clear();
            wharf.DailyUpdate();
            Assert.True(wharf.IsActive);
        }

        [Fact]
        public void WaterLiftFollowsItsStateWaterAndOption()
        {
            WaterLift lift = At<WaterLift>(0, 0);
            lift.Type = BuildingType.WaterLift;
            lift.WaterSourceInReach = At<Building>(1, 0);
            lift.ActivateBuilding(false);
            // Activation links the water source in reach, and pausing deactivates the lift and
            // unlinks the source.
            Assert.Same(lift.WaterSourceInReach, lift.LinkedWaterSource);

            lift.PauseBuilding(true);
            Assert.False(lift.IsActive);
            Assert.Null(lift.LinkedWaterSource);

            lift.MouseHoverIn();
            // Hover info appears only while the OffroadWaterliftOff option is on; the option is
            // turned off again because player options are shared.
            Assert.False(Get<bool>(lift, "_hoverInfoShown"));
            GlobalAccessor.PlayerOptions.Gameplay.OffroadWaterliftOff = true;
            lift.MouseHoverIn();
            Assert.True(Get<bool>(lift, "_hoverInfoShown"));
            GlobalAccessor.PlayerOptions.Gameplay.OffroadWaterliftOff = false;

            lift.ActiveAnimation = new GameObject("BuildingAnimation");
            lift.ActiveAnimation.SetActive(false);
            SkeletonAnimation spine = lift.ActiveAnimation.AddComponent<SkeletonAnimation>();
            Set(lift, "_buildingSpineAnimation", spine);
            lift.RotationIndex = 1;
            lift.ToggleAnimation(true);
            // Rotation 1 selects 04_Working, but the animation stays hidden until the lift has
            // water access.
            Assert.Equal("04_Working", spine.AnimationName);
            Assert.False(lift.ActiveAnimation.activeSelf);
            lift.HasWaterAccess = true;
            lift.ToggleAnimation(true);
            Assert.True(lift.ActiveAnimation.activeSelf);
        }

        [Fact]
        public void MeadowFarmAnimationStateSurvivesALoad()
        {
            MeadowFarmBuilding meadow = At<MeadowFarmBuilding>(0, 0);
            Set(meadow, "_currentState", FarmAnimationState.Ripe);
            // The deserialization flag is set only around Initialize. The saved Ripe state must
            // survive it and be copied to the shown state.
            GlobalAccessor.DeserializationStep = true;
            meadow.Initialize();
            GlobalAccessor.DeserializationStep = false;

            Assert.Equal(FarmAnimationState.Ripe, Get<FarmAnimationState>(meadow, "_currentState"));
            Assert.Equal(FarmAnimationState.Ripe, Get<FarmAnimationState>(meadow, "_shownState"));
        }
    }
}
