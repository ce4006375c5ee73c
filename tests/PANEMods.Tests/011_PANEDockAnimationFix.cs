/*
 * Tests the dock animation plugin on buildings made by BuildingWithAnimation, each with a child
 * named BuildingAnimation that holds a Spine SkeletonAnimation. The tests follow a dock's clip
 * through docking, undocking and daily updates. They have a dynasty mansion take its animation
 * from the family mansion prefab, and they check the clip renaming for magic research. In these
 * tests clip names begin with the two-digit rotation index, and positions are checked as local
 * offsets.
 */
using Spine.Unity;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEDockAnimationFixTests : PluginTest
    {
        public PANEDockAnimationFixTests() => Start<PANEDockAnimationFix.PANEDockAnimationFix>();

        /// <summary>
        /// Type and rotation are set before the child is attached; the tests find the child again
        /// by its BuildingAnimation name.
        /// </summary>
        private static T BuildingWithAnimation<T>(BuildingType type, int rotation) where T : InteractiveBuilding
        {
            T building = new GameObject(type.ToString()).AddComponent<T>();
            building.Type = type;
            building.RotationIndex = rotation;
            GameObject animation = new GameObject("BuildingAnimation");
            animation.AddComponent<SkeletonAnimation>();
            animation.transform.SetParent(building.transform);
            return building;
        }

        /// <summary>
        /// Reads the private Spine field, so the result is the clip the building itself drives.
        /// </summary>
        private static string Clip(Building building) => Get<SkeletonAnimation>(building, "_buildingSpineAnimation").AnimationName;

        [Fact]
        public void DockAnimationFollowsTheDockedBoatAndWork()
        {
            DockBuilding dock = BuildingWithAnimation<DockBuilding>(BuildingType.Dock, 2);
            dock.Initialize();
            Assert.Same(dock.transform.Find("BuildingAnimation").gameObject, dock.ActiveAnimation);
            // Initialize picks the child as the active animation, and rotation 2 gives the 02_
            // clip prefix.
            Assert.Equal("02_Waiting", Clip(dock));

            dock.SetDockedBoat(new GameObject("Boat").AddComponent<TradeBoatBehavior>());
            // Docking a boat switches the clip to unloading, and undocking returns it to waiting.
            Assert.Equal("02_Unloading", Clip(dock));
            dock.UnDockTradeBoat();
            Assert.Equal("02_Waiting", Clip(dock));

            dock.ToggleAnimation(true);
            Assert.True(dock.ActiveAnimation.activeSelf);
            // Showing the animation also sets the local offset to (0, 0, -0.01).
            Assert.Equal(new Vector3(0f, 0f, -0.01f), dock.ActiveAnimation.transform.localPosition);

            dock.IsWorkReady = false;
            // Without work readiness the daily update hides the animation.
            dock.DailyUpdate();
            Assert.False(dock.ActiveAnimation.activeSelf);
        }

        [Fact]
        public void DynastyMansionBorrowsTheFamilyMansionAnimation()
        {
            GlobalAccessor.CurrentMode = GlobalAccessor.GameMode.InGame;
            // The family mansion prefab must be registered before Initialize, because the dynasty
            // mansion takes its animation from it.
            GlobalAccessor.GameplaySettings.BuildingPrefabs[BuildingType.FamilyMansion] = BuildingWithAnimation<UniqueBuilding>(BuildingType.FamilyMansion, 0).gameObject;
            UniqueBuilding mansion = BuildingWithAnimation<UniqueBuilding>(BuildingType.DynastyMansion, 0);
            GameObject own = mansion.transform.Find("BuildingAnimation").gameObject;

            mansion.Initialize();

            // The mansion's own animation object is hidden and a separate one becomes active, at
            // (-0.39, 0.21, -0.01) for rotation 0.
            Assert.False(own.activeSelf);
            Assert.NotSame(own, mansion.ActiveAnimation);
            Assert.Equal(new Vector3(-0.39f, 0.21f, -0.01f), mansion.ActiveAnimation.transform.localPosition);
            Assert.NotNull(Get<SkeletonAnimation>(mansion, "_buildingSpineAnimation"));

            mansion.RotationIndex = 1;
            mansion.ToggleAnimation(false);
            // Rotation 1 moves x to 0.45, and ToggleAnimation(false) hides the animation.
            Assert.Equal(new Vector3(0.45f, 0.21f, -0.01f), mansion.ActiveAnimation.transform.localPosition);
            Assert.False(mansion.ActiveAnimation.activeSelf);
        }

        [Fact]
        public void MagicResearchDropsTheSymmetryClip()
        {
            InteractiveBuilding research = BuildingWithAnimation<InteractiveBuilding>(BuildingType.MagicResearch, 1);
            // Without Initialize, the active animation and the Spine field are set by hand.
            research.ActiveAnimation = research.transform.Find("BuildingAnimation").gameObject;
            SkeletonAnimation spine = research.ActiveAnimation.GetComponent<SkeletonAnimation>();
            spine.AnimationName = "01_Work_Symmetry";
            Set(research, "_buildingSpineAnimation", spine);

            research.ToggleAnimation(true);

            // The symmetry suffix is dropped, leaving 01_Work at offset (0.69, -0.03, -0.01).
            Assert.Equal("01_Work", spine.AnimationName);
            Assert.Equal(new Vector3(0.69f, -0.03f, -0.01f), research.ActiveAnimation.transform.localPosition);
        }
    }
}
