/*
 * Tests that the UI_UX_Fixes plugin turns back the mirrored flag on Symmetry building animations,
 * and sorts the guide index by translated title. Each feature has a config switch, and a matching
 * test turns that switch off to check that the game's own behavior stays. The building and
 * encyclopedia are built by hand. Their private fields are filled through PluginTest's reflection
 * helpers before the game methods are called.
 */
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using Spine;
using Spine.Unity;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class UIUXFixesTests : PluginTest
    {
        /// <summary>
        /// The switch is written as false before Start because the plugin reads its config file
        /// when the loader runs its Awake. With no name given, no file is written and every feature
        /// keeps its default.
        /// </summary>
        private void StartPlugin(string switchedOff = null)
        {
            if (switchedOff != null) WriteConfig("PANE_UI_UX_Fixes", "Settings", switchedOff, false);
            Start<UI_UX_Fixes.PANE_UI_UX_Fixes_Plugin>();
        }

        /// <summary>
        /// Builds a barracks whose running animation is a Symmetry one with a mirrored flag bone.
        /// The returned timeline lets tests watch Frames[1], which starts at -1.
        /// </summary>
        private static (InteractiveBuilding, ScaleTimeline) MirroredFlag()
        {
            InteractiveBuilding building = new GameObject("Barracks").AddComponent<InteractiveBuilding>();
            SkeletonAnimation spine = building.gameObject.AddComponent<SkeletonAnimation>();
            spine.AnimationName = "01_Work_Symmetry";
            spine.Skeleton = new Skeleton { Bones = { new Bone { Name = "flag", ScaleX = -1f } } };
            ScaleTimeline scale = new ScaleTimeline { Frames = new[] { 0f, -1f, 1f } };
            spine.AnimationState.Tracks[0] = new TrackEntry { Animation = new Spine.Animation { Timelines = { new Timeline(), scale } } };
            // The building reads its Spine animation from this private field, so it must point at
            // the one built here.
            Set(building, "_buildingSpineAnimation", spine);
            return (building, scale);
        }

        [Fact]
        public void MirroredAnimationsGetTheirFlagTurnedBack()
        {
            StartPlugin();
            (InteractiveBuilding building, ScaleTimeline scale) = MirroredFlag();
            // Stopping the animation leaves the value alone, and only starting it turns -1 into 1.
            building.ToggleAnimation(false);
            Assert.Equal(-1f, scale.Frames[1]);
            building.ToggleAnimation(true);
            Assert.Equal(1f, scale.Frames[1]);
        }

        [Fact]
        public void FlagsStayMirroredWithTheSwitchOff()
        {
            StartPlugin("Flag orientation");
            (InteractiveBuilding building, ScaleTimeline scale) = MirroredFlag();
            building.ToggleAnimation(true);
            Assert.Equal(-1f, scale.Frames[1]);
        }

        /// <summary>
        /// The terms are added in the order Nile, Farms, Bazaar. English titles sort to Farms,
        /// Market, Nile and French ones to Fermes, Nil, Souk, so the two languages give different
        /// orders.
        /// </summary>
        private Encylopedia Encyclopedia()
        {
            LocalizationManager.UpdateSources();
            Dictionary<string, Dictionary<string, string>> terms = LocalizationManager.Sources[0].Terms;
            terms["Guide/Nile_Title"] = new Dictionary<string, string> { ["English"] = "Nile", ["French"] = "Nil" };
            terms["Guide/Farms_Title"] = new Dictionary<string, string> { ["English"] = "Farms", ["French"] = "Fermes" };
            terms["Guide/Bazaar_Title"] = new Dictionary<string, string> { ["English"] = "Market", ["French"] = "Souk" };
            terms["Guide/Farms_Text"] = new Dictionary<string, string> { ["English"] = "About farms" };
            Encylopedia encyclopedia = new GameObject("Encyclopedia").AddComponent<Encylopedia>();
            Set(encyclopedia, "_localeTabSource", "Guide");
            Set(encyclopedia, "_indexLinkTemplate", new GameObject("Link").AddComponent<EncyclopediaLink>());
            Set(encyclopedia, "_indexTransform", new GameObject("Index").transform);
            return encyclopedia;
        }

        private static List<string> Index(Encylopedia encyclopedia) => Get<List<EncyclopediaLink>>(encyclopedia, "_links").Select(l => l.Term).ToList();

        [Fact]
        public void GuideIsSortedByTranslatedTitleAndRebuiltOnLanguageChange()
        {
            StartPlugin();
            Encylopedia encyclopedia = Encyclopedia();
            // Called by reflection, as Unity would do when the guide is enabled.
            Call(encyclopedia, "OnEnable");
            Assert.Equal(new[] { "Guide/Farms_Title", "Guide/Bazaar_Title", "Guide/Nile_Title" }, Index(encyclopedia));
            EncyclopediaLink old = Get<List<EncyclopediaLink>>(encyclopedia, "_links")[0];

            // Only the language changes here, and the index must rebuild itself without another
            // call.
            LocalizationManager.CurrentLanguage = "French";

            Assert.Equal(new[] { "Guide/Farms_Title", "Guide/Nile_Title", "Guide/Bazaar_Title" }, Index(encyclopedia));
            // A destroyed Unity object converts to false, so this shows the old links were
            // destroyed rather than reused.
            Assert.False(old);
            // The current language is static state that later tests share, so it is set back.
            LocalizationManager.CurrentLanguage = "English";
        }

        [Fact]
        public void GuideKeepsTheGamesOrderWithTheSwitchOff()
        {
            StartPlugin("Guide/Encyclopedia Sorting");
            Encylopedia encyclopedia = Encyclopedia();
            Call(encyclopedia, "OnEnable");
            Assert.Equal(new[] { "Guide/Nile_Title", "Guide/Farms_Title", "Guide/Bazaar_Title" }, Index(encyclopedia));
        }
    }
}
