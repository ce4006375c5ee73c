/*
 * Tests for a plugin that zooms the camera toward the mouse cursor. The constructor sets an
 * orthographic camera of size 10 on a 1920 by 1080 screen, with the cursor away from the centre at
 * (1500, 800), so a zoom toward the cursor has to move the camera. The first test records the
 * world point under the cursor, runs one scroll Update, then shrinks the view to size 9, and
 * expects the same world point under the cursor. The second expects the camera to stay at the
 * origin with no scroll, and also when the pointer is over the interface.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace PANEMods.Tests
{
    public class PANEZoomToCursorTests : PluginTest
    {
        private readonly CameraManager cameras = new GameObject("Cameras").AddComponent<CameraManager>();

        public PANEZoomToCursorTests()
        {
            cameras.ActiveCam = cameras.gameObject.AddComponent<Camera>();
            cameras.ActiveCam.orthographicSize = 10f;
            EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
            Screen.width = 1920;
            Screen.height = 1080;
            Input.mousePosition = new Vector3(1500f, 800f, 0f);
            Start<PANEZoomToCursor.PANEZoomToCursor>();
        }

        [Fact]
        public void PointUnderTheCursorStaysWhileZooming()
        {
            Vector3 underCursor = cameras.ActiveCam.ScreenToWorldPoint(Input.mousePosition);
            Input.axes["Mouse ScrollWheel"] = 0.1f;

            Call(cameras, "Update");
            // The size is set by hand after Update, so the camera position chosen during Update
            // must already fit size 9.
            cameras.ActiveCam.orthographicSize = 9f;

            Input.axes.Clear();
            Vector3 after = cameras.ActiveCam.ScreenToWorldPoint(Input.mousePosition);
            Assert.Equal(underCursor.x, after.x, 3);
            Assert.Equal(underCursor.y, after.y, 3);
        }

        [Fact]
        public void NoMoveWithoutScrollOrOverTheInterface()
        {
            Call(cameras, "Update");
            // The first Update runs without scroll. Then the pointer is put over a UI object and a
            // scroll is given, and neither should move the camera.
            EventSystem.current.pointerOverGameObject = true;
            Input.axes["Mouse ScrollWheel"] = 0.1f;
            Call(cameras, "Update");
            Input.axes.Clear();
            Assert.Equal(Vector3.zero, cameras.ActiveCam.transform.position);
        }
    }
}
