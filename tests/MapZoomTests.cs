using System.Linq;
using UnityEngine;
using Xunit;

namespace Uncover.Tests
{
    // Job 9: the map window zoomed out to the whole world.
    public class MapZoomTests
    {
        private static XUiC_MapArea Area => GameManager.Instance.MapArea;

        private static void ToggleMap() => TestGame.Press(KeyCode.M, 'm');

        // A wheel step as the start program sends it, then frames until the view has eased there.
        private static void Scroll(float _delta, bool _shift = false)
        {
            Input.HoldKey(KeyCode.LeftShift, _shift);
            GameManager.Instance.ScrollMap(_delta);
            Input.HoldKey(KeyCode.LeftShift, false);
            TestGame.FramesUntil(() => Area.zoomScale == Area.targetZoomScale, 200);
            TestGame.Frames(1);
        }

        private static int Builds() { lock (TestGame.Logs) return TestGame.Logs.Count(l => l.Contains("Map overview built")); }

        // Overview pixel of a world block: 4096-block world, 2 blocks a pixel, a 128 px margin.
        private static Color32 Pixel(int _x, int _z) => ((Texture2D)Area.xuiTexture.Texture).GetPixel32((_x + 2304) / 2, (_z + 2304) / 2);

        private static Color32 Revealed(int _x, int _z) => Utils.FromColor5To32(GameManager.Instance.Player.ChunkObserver.mapDatabase
            .GetMapColors(WorldChunkCache.MakeChunkKey(_x >> 4, _z >> 4))[(_z & 15) * 16 + (_x & 15)]);

        private static float Limit4096 => 4095f * 1.05f / 336f;

        [Fact]
        public void WheelZoomsOutToTheWholeWorldOverview()
        {
            TestGame.Start(4096);
            TestGame.Frames(10);
            ToggleMap();
            Scroll(-1);
            Scroll(-1);
            Assert.Equal(Limit4096, Area.zoomScale, 3);
            Assert.Equal("Uncover.mapOverview", Area.xuiTexture.Texture.name);
            // The whole world fits the view, so the view sits on its centre.
            Assert.Equal(new Vector2(-0.5f, -0.5f), Area.mapMiddlePosPixel);
            Assert.Equal(Revealed(20, 40), Pixel(20, 40));
            Assert.Equal(0, Pixel(1500, 1500).a);
            Texture overview = Area.xuiTexture.Texture;

            Scroll(3);
            Assert.Same(Area.mapTexture, Area.xuiTexture.Texture);
            ToggleMap();
            Assert.True(overview == null, "closing the map frees the overview");
        }

        // Wheel steps (Shift: five times the zoom; past 6.15 the step grows), the world-sized limit,
        // the vanilla floor of a small world, and the gamepad limit raised by the Update transpiler.
        [Fact]
        public void ZoomStepsAndLimits()
        {
            TestGame.Start(4096);
            ToggleMap();
            Scroll(-1, true);
            Assert.Equal(6f, Area.zoomScale, 3);
            Assert.Same(Area.mapTexture, Area.xuiTexture.Texture);
            Scroll(-1);
            Assert.Equal(12f, Area.zoomScale, 3);
            Scroll(-1);
            Assert.Equal(Limit4096, Area.zoomScale, 3);
            Scroll(100);
            Assert.Equal(0.7f, Area.zoomScale, 3);

            Area.gamepadZoom = 1f;
            TestGame.Frames(150);
            Area.gamepadZoom = 0f;
            Assert.Equal(Limit4096, Area.targetZoomScale, 3);

            TestGame.Start(256);
            ToggleMap();
            Scroll(-5, true);
            Assert.Equal(6.15f, Area.zoomScale, 3);
        }

        // Framing inside the world when the view is narrower than it, and the static world map.
        [Fact]
        public void OverviewFramingAndStaticMap()
        {
            TestGame.Start(4096);
            GameManager.Instance.Player.Move(1900f, -1900f);
            // A revealed chunk whose 256 colours all differ.
            var pattern = new ushort[256];
            for (int i = 0; i < 256; i++)
                pattern[i] = (ushort)(i * 97 + 1);
            GameManager.Instance.Player.ChunkObserver.mapDatabase.Add(10, -5, pattern);
            TestGame.Frames(2);
            ToggleMap();
            Scroll(-1);
            float half = 336f * 7f / 2f;
            Assert.Equal("Uncover.mapOverview", Area.xuiTexture.Texture.name);
            Assert.Equal(2047f - half, Area.mapMiddlePosPixel.x, 2);
            Assert.Equal(-2048f + half, Area.mapMiddlePosPixel.y, 2);
            Assert.Equal(336f * 7f / (2304f * 2f), Area.mapScale, 4);
            Assert.Equal(0, Pixel(0, 0).a);
            Assert.Equal(Utils.FromColor5To32(pattern[10 * 16 + 6]), Pixel(10 * 16 + 6, -5 * 16 + 10));
            Assert.Equal(Utils.FromColor5To32(pattern[4 * 16 + 14]), Pixel(10 * 16 + 14, -5 * 16 + 4));

            // A 512-block world: 1 block a pixel, texture origin at -384.
            TestGame.Start(512);
            Area.showStaticData = true;
            ToggleMap();
            Scroll(-5, true);
            var tex = (Texture2D)Area.xuiTexture.Texture;
            Assert.Equal(768, tex.width);
            World world = GameManager.Instance.World;
            Color32 expected = Utils.FromColor5To32(new Chunk(world, 200 >> 4, -200 >> 4).GetMapColors()[(-200 & 15) * 16 + (200 & 15)]);
            Assert.Equal(expected, tex.GetPixel32(200 + 384, -200 + 384));
            Assert.Equal(0, tex.GetPixel32(256 + 384, 0 + 384).a);
            Assert.Equal(0, tex.GetPixel32(5, 5).a);
        }

        // While the overview shows, chunk-map updates are skipped and the overview is rebuilt
        // instead; a reveal refreshes it; zooming back in restores the chunk map.
        [Fact]
        public void OverviewTakesMapUpdatesUntilZoomedBackIn()
        {
            TestGame.Start(4096);
            TestGame.Frames(10);
            ToggleMap();
            TestGame.Frames(40);
            Scroll(-1);
            Scroll(-1);
            int updates = Area.fullMapUpdates, builds = Builds();
            GameManager.Instance.Player.Move(300f, 0f);
            TestGame.Frames(90);
            Assert.Equal(updates, Area.fullMapUpdates);
            Assert.True(Builds() > builds);
            Assert.Equal(255, Pixel(300, 0).a);

            Assert.Contains("Uncovering the map", TestGame.Console("uncover"));
            TestGame.Frames(120);
            Assert.Equal(Revealed(-2048, -2048), Pixel(-2048, -2048));
            Assert.Equal(updates, Area.fullMapUpdates);
            TestGame.Console("uncover stop");

            Scroll(3);
            Assert.Same(Area.mapTexture, Area.xuiTexture.Texture);
            Assert.Equal(336f * 0.7f / 2048f, Area.mapScale, 4);
            TestGame.Frames(40);
            Assert.True(Area.fullMapUpdates > updates);
        }
    }
}
