/*
 * Tests for the PANEScreenAspectFix plugin. One test calls a CameraAspectFitter's private
 * UpdateRect through reflection, then checks the camera rect, the stored screen width and the
 * coroutines it started. The other checks that OptionManager's resolution list has one entry per
 * size, largest first.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEScreenAspectFixTests : PluginTest
    {
        [Fact]
        public void CameraFillsTheScreenAtAnyAspect()
        {
            Start<PANEScreenAspectFix.PANEScreenAspectFix>();
            // Chained assignments give the player options and Screen the same 2560×1080 size, an
            // aspect much wider than 16:9.
            GlobalAccessor.PlayerOptions.Graphics.Width = Screen.width = 2560;
            GlobalAccessor.PlayerOptions.Graphics.Height = Screen.height = 1080;
            CameraAspectFitter fitter = new GameObject("Camera").AddComponent<CameraAspectFitter>();
            Camera camera = fitter.gameObject.AddComponent<Camera>();
            // A letterboxed rect with 10% bands at top and bottom, so the test can see it
            // replaced.
            camera.rect = new Rect(0f, 0.1f, 1f, 0.8f);
            Set(fitter, "_cam", camera);

            // UpdateRect is a private instance method, so it is reached through reflection with no
            // arguments.
            typeof(CameraAspectFitter).GetMethod("UpdateRect", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(fitter, null);

            Assert.Equal(new Rect(0f, 0f, 1f, 1f), camera.rect);
            Assert.Equal(2560f, Get<float>(fitter, "_lastScreenWidth"));
            // Exactly one coroutine, ClearScreen, is expected to have been started by the update.
            Assert.Equal(new[] { "ClearScreen" }, Get<List<string>>(fitter, "startedCoroutines"));
        }

        [Fact]
        public void ResolutionsHaveNoRefreshRateDuplicatesAndAreSorted()
        {
            Start<PANEScreenAspectFix.PANEScreenAspectFix>();
            // The first two entries differ only in refresh rate.
            Screen.resolutions = new[]
            {
                new Resolution { width = 1920, height = 1080, refreshRate = 60 },
                new Resolution { width = 1920, height = 1080, refreshRate = 144 },
                new Resolution { width = 1920, height = 1200, refreshRate = 60 },
                new Resolution { width = 2560, height = 1440, refreshRate = 60 },
            };

            IEnumerable<Resolution> list = new GameObject("Options").AddComponent<OptionManager>().GetAvailableResolutions().Cast<Resolution>();

            // The 60 Hz and 144 Hz 1920×1080 entries collapse into one, and the larger sizes come
            // first.
            Assert.Equal(new[] { (2560, 1440), (1920, 1200), (1920, 1080) }, list.Select(r => (r.width, r.height)));
        }
    }
}
