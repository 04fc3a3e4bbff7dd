/*
 * Tests the corner minimap: when it shows and fades, how map database terrain is rendered into its
 * 224-pixel texture, and how the background worker refreshes and recentres. It also checks where
 * markers land and how they pin to the border, the layout at each position, and the zoom keys.
 * Mini reads back what MinimapWidget drew in the last frame, and Paint writes solid red chunks
 * into the player's map database so pixels can be probed for red. A Harmony prefix on GetMapColors
 * lets one test freeze the worker mid-render and check that a new world's start discards the old
 * world's render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Uncover.Tests
{
    // What the minimap drew in the last frame, on a game started after the widget has faded out.
    public static class Mini
    {
        /// <summary>
        /// The same red that Paint writes, so IsRed can compare for exact equality.
        /// </summary>
        public static readonly Color32 Red = new Color32(255, 0, 0, 255);

        public static GameManager Start(int _worldSize = 512)
        {
            TestGame.Quit();
            // Ten frames with no world between quitting and starting.
            TestGame.Frames(10); // the menu between worlds
            return TestGame.Start(_worldSize);
        }

        public static List<DrawRecord> Drawn => GuiSystem.LastFrame.Where(r => r.Owner == nameof(MinimapWidget)).ToList();
        public static DrawRecord Map => Drawn.FirstOrDefault(r => r.TextureName == "Uncover.minimapDisplay");
        /// <summary>
        /// Unity's GetPixels32 rows run bottom to top, so on an unrotated map y grows northward;
        /// 112 is the centre of the 224-pixel square.
        /// </summary>
        public static Color32 Pixel(int _x, int _y) => ((Texture2D)Map.Texture).GetPixels32()[_y * 224 + _x];
        /// <summary>
        /// Returns false when no map was drawn instead of failing on a null record.
        /// </summary>
        public static bool IsRed(int _x, int _y) => Map != null && Pixel(_x, _y).Equals(Red);
        // Icon centres relative to the map centre, y down (every marker draws a shadow, then the icon).
        public static List<Vector2> Markers => Drawn.Where(r => r.TextureName == "UIAtlas").Where((r, i) => i % 2 == 1)
            .Select(r => r.Rect.center - Map.Rect.center).ToList();
        public static DrawRecord Label(string _text) => Drawn.LastOrDefault(r => r.Text == _text);
        /// <summary>
        /// Each worker render logs one line, so this is the number of renders so far, counted while
        /// holding the log list's lock.
        /// </summary>
        public static int Renders { get { lock (TestGame.Logs) return TestGame.Logs.Count(l => l.Contains("Minimap window rendered")); } }

        public static void Paint(int _cx, int _cz) =>
            GameManager.Instance.Player.ChunkObserver.mapDatabase.Add(_cx, _cz, Enumerable.Repeat(Utils.ToColor5(Red), 256).ToArray());

        /// <summary>
        /// Passes when the two points are within one pixel of each other.
        /// </summary>
        public static void Near(Vector2 _expected, Vector2 _actual) => Assert.True((_expected - _actual).magnitude < 1f, _expected + " " + _actual);
    }

    public class MinimapTests : IDisposable
    {
        public void Dispose() => MinimapSettings.ResetDefaults();

        /// <summary>
        /// Starts open, so HoldRender passes straight through unless a test shuts the gate.
        /// </summary>
        private static readonly ManualResetEventSlim _renderGate = new ManualResetEventSlim(true);
        /// <summary>
        /// Set on the worker thread and polled by the test thread, hence volatile.
        /// </summary>
        private static volatile bool _renderHeld;

        // Holds the minimap worker inside its render while the gate is shut.
        public static void HoldRender()
        {
            // Only the thread named UncoverMinimap can block here; any other caller of
            // GetMapColors passes through.
            if (Thread.CurrentThread.Name != "UncoverMinimap" || _renderGate.IsSet) return;
            _renderHeld = true;
            _renderGate.Wait();
        }

        // Job 11: the corner minimap while playing.
        [Fact]
        public void MinimapShowsTerrainMarkersAndHidesInMenusMapAndDeath()
        {
            GameManager gm = Mini.Start();
            TestGame.Frames(1);
            // On the first frame the widget is still partway through fading in.
            Assert.InRange(Mini.Map.Color.a, 0.1f, 0.5f);
            // Waits until the map is fully opaque and the centre pixel has been rendered.
            TestGame.FramesUntil(() => Mini.Map.Color.a == 1f && Mini.Pixel(112, 112).a == 255);
            Assert.Contains(Mini.Drawn, r => r.TextureName == "Uncover.minimapArrow");
            Assert.All(new[] { "N", "E", "S", "W", "0, 0" }, t => Assert.NotNull(Mini.Label(t)));
            Assert.Equal(2, Mini.Markers.Count); // the trader: its nav object and map object
            gm.AddMapMarker(EnumMapObjectType.Waypoint, new Vector3(30f, 0f, 30f), "ui_game_symbol_waypoint");
            TestGame.Press(KeyCode.KeypadMinus);
            // One zoom-out press takes the 240 default to 300, a factor of 1.25.
            Assert.Equal(300f, MinimapSettings.ViewSpan);
            // After the waypoint is added and the view widened, two more markers are drawn.
            Assert.Equal(4, Mini.Markers.Count);

            // Opening the full map, the pause menu and dying each remove the minimap, and closing
            // the first two brings it back within five frames.
            TestGame.Press(KeyCode.M);
            TestGame.FramesUntil(() => Mini.Map == null, 20);
            TestGame.Press(KeyCode.M);
            TestGame.FramesUntil(() => Mini.Map != null, 5);
            TestGame.Press(KeyCode.Escape);
            TestGame.FramesUntil(() => Mini.Map == null, 20);
            TestGame.Press(KeyCode.Escape);
            TestGame.FramesUntil(() => Mini.Map != null, 5);
            gm.Player.Health = 0f;
            TestGame.FramesUntil(() => Mini.Map == null, 20);
        }

        [Fact]
        public void TerrainComesFromTheMapDatabaseTurnedWithTheCameraAndShaped()
        {
            GameManager gm = Mini.Start();
            Mini.Paint(6, 0); // blocks 96..111 east of the player, beyond what the game reveals
            MinimapTexture.MarkDirty();
            // At a 240 span on 224 pixels, one block is about 0.93 pixels, so blocks 96 to 111
            // east land near x 202 to 215, which takes in 209.
            TestGame.FramesUntil(() => Mini.IsRed(209, 119) && !Mini.IsRed(104, 209));
            MinimapSettings.Rotate = true;
            // Facing east with rotation on, the same chunk moves to the top and north turns left,
            // so (104, 209) turns red and (209, 119) does not.
            gm.Player.Turn(90f); // facing east: east is up
            TestGame.FramesUntil(() => Mini.IsRed(104, 209) && !Mini.IsRed(209, 119), 10);

            // Alpha 235 is the dark fill the square map uses for unrevealed ground.
            Assert.Equal(235, Mini.Pixel(2, 2).a); // square, unrevealed ground: the dark fill
            MinimapSettings.Shape = MinimapSettings.MapShape.Round;
            // The round shape clears the corners but keeps the top middle.
            TestGame.FramesUntil(() => Mini.Pixel(2, 2).a == 0 && Mini.Pixel(112, 2).a > 0, 10);
            // The ring frame is the second record the widget draws.
            Assert.Equal("Uncover.minimapRingFrame", Mini.Drawn[1].TextureName);
            MinimapSettings.ViewSpan = MinimapSettings.MaxViewSpanNow(); // wider than the world
            // Once the span is wider than the world, the pixel near the top edge must hold this
            // exact fill.
            TestGame.FramesUntil(() => Mini.Pixel(112, 3).Equals(new Color32(26, 30, 27, 235)));
        }

        [Fact]
        public void TextureWorkerRefreshesNearThePlayerAndRecentresOnDriftAndZoom()
        {
            Mini.Start();
            var harmony = new Harmony("uncover.tests.minimap");
            // The prefix sends every GetMapColors call through HoldRender first.
            harmony.Patch(AccessTools.Method(typeof(MapChunkDatabaseByRegion), "GetMapColors"), prefix: new HarmonyMethod(typeof(MinimapTests), nameof(HoldRender)));
            // Shutting the gate makes the worker block on its next GetMapColors call.
            _renderGate.Reset();
            GameManager gm;
            try
            {
                // A new span starts a render, which blocks at the gate; the test waits until it
                // has.
                MinimapSettings.ViewSpan = MinimapSettings.AbsoluteMaxViewSpan;
                TestGame.FramesUntil(() => _renderHeld, 30);
                MinimapSettings.ViewSpan = 240f;
                // The next world starts while that world's worker renders: only the new worker may go on.
                gm = TestGame.Start(1024);
                TestGame.Frames(1);
            }
            finally
            {
                // Released even when the hold is never reached, so no later test's worker waits on it.
                _renderGate.Set();
                harmony.UnpatchAll("uncover.tests.minimap");
            }
            // Leaves the new world's worker time to finish its first render.
            TestGame.Frames(40);
            int renders = Mini.Renders;
            Mini.Paint(3, 0); // inside the near patch of 11 x 11 chunks
            Mini.Paint(6, 0); // outside it
            // Chunk 3 covers blocks 48 to 63, about pixels 157 to 171 at this span, so 164 turns
            // red.
            TestGame.FramesUntil(() => Mini.IsRed(164, 119), 40);
            Assert.False(Mini.IsRed(209, 119));
            // The near-patch refresh shows chunk 3 without logging a full render, and chunk 6
            // stays unpainted.
            Assert.Equal(renders, Mini.Renders);
            // Marking the texture dirty forces a full render, which picks up chunk 6 and logs one
            // more render.
            MinimapTexture.MarkDirty();
            TestGame.FramesUntil(() => Mini.IsRed(209, 119));
            Assert.Equal(renders + 1, Mini.Renders);

            // A 60-block drift does not recentre the texture; 10 blocks more (70 in all) does,
            // which logs a render.
            gm.Player.Move(60f, 0f);
            TestGame.Frames(10);
            Assert.Equal(renders + 1, Mini.Renders);
            gm.Player.Move(10f, 0f);
            TestGame.FramesUntil(() => Mini.Renders == renders + 2);
            MinimapSettings.ViewSpan = 700f;
            TestGame.FramesUntil(() => TestGame.Logged("1px = 2 block(s)"));
            // The scale logged by the old world's held render at the widest span never appears.
            Assert.False(TestGame.Logged("1px = 16 block(s)")); // the old world's render was dropped
        }

        [Fact]
        public void MarkersArePlacedFilteredAndPinnedToTheBorder()
        {
            GameManager gm = Mini.Start();
            World w = gm.World;
            // Cleared so that only the markers added below are counted.
            NavObjectManager.Instance.NavObjectList.Clear();
            w.MapObjects.Clear();
            void Nav(float _min, float _max, bool _hidden = false) => NavObjectManager.Instance.NavObjectList.Add(new NavObject
                { WorldPosition = new Vector3(60f, 0f, 0f), hiddenOnCompass = _hidden, CurrentCompassSettings = new NavObjectCompassSettings { SpriteName = "n", MinDistance = _min, MaxDistance = _max } });
            void Obj(EnumMapObjectType _t, float _x, float _z, string _icon, string _mapIcon = null, bool _on = true) =>
                w.AddMapObject(new MapObject { type = _t, position = new Vector3(_x, 0f, _z), compassIcon = _icon, mapIcon = _mapIcon, onCompass = _on });
            Nav(0f, -1f);
            Nav(0f, -1f, true);
            Nav(100f, -1f);
            Nav(0f, 10f);
            Obj(EnumMapObjectType.POI, 1000f, 1000f, "poi");
            Obj(EnumMapObjectType.POI, 5f, 5f, "poi", null, false);
            Obj(EnumMapObjectType.Waypoint, 0f, -60f, null, "map");
            Obj(EnumMapObjectType.Vehicle, 5f, 5f, null);
            Obj(EnumMapObjectType.BuriedTrash, -60f, 0f, "trash");
            TestGame.FramesUntil(() => Mini.Map != null && Mini.Map.Color.a == 1f);

            // The map is 260 pixels across for a 240-block span; edge is the half width less half
            // of 3.5% of that width, where pinned icons stop.
            float px = 260f / 240f, edge = 130f - 260f * 0.035f * 0.5f;
            List<Vector2> m = Mini.Markers;
            // Only the plain nav object, the far POI and the waypoint are drawn; the hidden,
            // too-near and out-of-range nav objects, the off-compass POI, the vehicle with no icon
            // and the buried trash are all left out.
            Assert.Equal(3, m.Count);
            Mini.Near(new Vector2(60f * px, 0f), m[0]);
            // The POI at (1000, 1000) is off the map to the north-east, so it is pinned to the
            // top-right corner of the square.
            Mini.Near(new Vector2(edge, -edge), m[1]);
            // The waypoint has no compass icon and is drawn from its map icon: 60 blocks south, so
            // 60 x 260/240 pixels down.
            Mini.Near(new Vector2(0f, 60f * px), m[2]);

            MinimapSettings.Shape = MinimapSettings.MapShape.Round;
            MinimapSettings.Rotate = true;
            gm.Player.Turn(90f);
            GameStats.Set(EnumGameStats.IsOpenMapWithBuriedTrash, true);
            Origin.position = new Vector3(500f, 0f, 0f); // nav objects sit relative to the floating origin
            try
            {
                TestGame.Frames(2);
                m = Mini.Markers;
                // With the buried trash stat set, the trash marker is drawn as well.
                Assert.Equal(4, m.Count);
                // Turned to face east, the nav object 60 blocks east is straight up, the waypoint
                // to the south is to the right, and the trash to the west is down.
                Mini.Near(new Vector2(0f, -60f * px), m[0]);
                // On the round map the north-east POI is pinned to the circle at 45 degrees toward
                // the upper left, edge over root 2 on each axis.
                Mini.Near(new Vector2(-edge / Mathf.Sqrt(2f), -edge / Mathf.Sqrt(2f)), m[1]);
                Mini.Near(new Vector2(60f * px, 0f), m[2]);
                Mini.Near(new Vector2(0f, 60f * px), m[3]);
            }
            finally
            {
                GameStats.Set(EnumGameStats.IsOpenMapWithBuriedTrash, false);
                Origin.position = default;
            }
        }

        [Fact]
        public void SizesPositionsCoordinatesAndInfoLine()
        {
            GameManager gm = Mini.Start();
            TestGame.FramesUntil(() => Mini.Map != null && Mini.Map.Color.a == 1f);
            MinimapSettings.SizeIndex = 2;
            foreach (MinimapSettings.MapPosition p in Enum.GetValues(typeof(MinimapSettings.MapPosition)))
            {
                MinimapSettings.Position = p;
                TestGame.Frames(1);
                const float s = 340f;
                // Side margin 18, top margin 14, top centre 48 down and bottom margin 15, for a
                // 340-pixel map at size index 2.
                float x = p == MinimapSettings.MapPosition.TopLeft ? 18f : p == MinimapSettings.MapPosition.TopCenter ? (1920f - s) / 2f : 1920f - s - 18f;
                float y = p == MinimapSettings.MapPosition.BottomRight ? 1080f - s - 15f : p == MinimapSettings.MapPosition.TopCenter ? 48f : 14f;
                Assert.Equal(new Rect(x, y, s, s), Mini.Map.Rect);
                Rect c = Mini.Label("0, 0").Rect;
                // The coordinates sit 36 pixels above a bottom-right map and 2 pixels below the
                // map anywhere else.
                Assert.Equal(p == MinimapSettings.MapPosition.BottomRight ? y - 36f : y + s + 2f, c.y, 3);
            }
            MinimapSettings.CoordsInside = true;
            MinimapSettings.CoordsFontSize = 40;
            TestGame.Frames(1);
            DrawRecord coords = Mini.Label("0, 0");
            Assert.Equal(40, coords.FontSize);
            Assert.True(Mini.Map.Rect.Contains(coords.Rect.center));
            MinimapSettings.CoordsShow = false;
            TestGame.Frames(1);
            Assert.Null(Mini.Label("0, 0"));

            MinimapSettings.InfoNearMap = true;
            EntityBuffs buffs = gm.Player.Buffs;
            gm.World.worldTime = 18000UL; // day 1, 18:00
            GameStats.Set(EnumGameStats.BloodMoonDay, 1);
            try
            {
                foreach (var (temp, colour) in new[] { (20f, "0099FF"), (70f, "FFFFFF"), (90f, "FF8000") })
                {
                    buffs.CustomVars["_outsidetemp"] = temp;
                    TestGame.Frames(1);
                    // With blood moon day 1 the day number is red, and the temperature colour
                    // changes across 20, 70 and 90 degrees.
                    Assert.Contains(Mini.Drawn, r => r.Text == $"DAY: <color=#FF0000FF>1</color>   TIME: 18:00   <color=#{colour}FF>{temp}°F</color>");
                }
                World.TemperatureSurvival = false;
                TestGame.Frames(1);
                Assert.Contains(Mini.Drawn, r => r.Text == "DAY: <color=#FF0000FF>1</color>   TIME: 18:00");
                // NoTimeDisplay removes the whole info line.
                buffs.Effects[PassiveEffects.NoTimeDisplay] = 1f;
                TestGame.Frames(1);
                Assert.DoesNotContain(Mini.Drawn, r => r.Text != null && r.Text.StartsWith("DAY"));
            }
            finally
            {
                World.TemperatureSurvival = true;
                // Restored in finally so a failed assertion does not leave temperature off or the
                // blood moon moved for later tests.
                GameStats.Set(EnumGameStats.BloodMoonDay, 7);
            }
        }

        [Fact]
        public void ZoomKeysStayWithinLimitsAndFadeOutStopsDrawing()
        {
            GameManager gm = Mini.Start();
            TestGame.FramesUntil(() => Mini.Map != null && Mini.Map.Color.a == 1f);
            for (int i = 0; i < 12; i++)
                TestGame.Press(KeyCode.KeypadPlus);
            // Twelve presses are enough to reach the lower bound and stop there.
            Assert.Equal(MinimapSettings.MinViewSpan, MinimapSettings.ViewSpan);
            for (int i = 0; i < 12; i++)
                TestGame.Press(KeyCode.KeypadMinus);
            // The upper bound for this 512-block world is (512 - 1) x 1.05.
            Assert.Equal(511f * 1.05f, MinimapSettings.ViewSpan, 3);
            MinimapSettings.ZoomInKey = KeyCode.PageUp; // rebound
            TestGame.Press(KeyCode.KeypadPlus);
            TestGame.Press(KeyCode.PageUp);
            // After rebinding, KeypadPlus does nothing and PageUp zooms in once by 1.25.
            Assert.Equal(511f * 1.05f / 1.25f, MinimapSettings.ViewSpan, 3);

            gm.UI.windowManager.HUDEnabled = false;
            TestGame.Frames(1);
            // Turning the HUD off starts a fade; after one frame the map is still mostly opaque.
            Assert.InRange(Mini.Map.Color.a, 0.8f, 0.9f);
            TestGame.Press(KeyCode.PageUp);
            TestGame.FramesUntil(() => Mini.Map == null, 9);
            // The zoom press during the fade was ignored, and the map is gone within nine frames.
            Assert.Equal(511f * 1.05f / 1.25f, MinimapSettings.ViewSpan, 3);
        }
    }
}
