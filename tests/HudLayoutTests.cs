/*
 * Checks that the game's HUD windows move out of the minimap's way for each screen position, and
 * that the compass strip and clock are shown or hidden according to MinimapSettings. Window
 * positions are read by id from the XUi view components once a frame or two has passed for the
 * layout to apply. The second test also covers a new game's HUD, a larger map size, and a bottom
 * reserve at a non-default pixel ratio.
 */
using System;
using UnityEngine;
using Xunit;

namespace Uncover.Tests
{
    public class HudLayoutTests : IDisposable
    {
        /// <summary>
        /// MinimapSettings is static, so without this reset one test's position, size or compass
        /// choice would leak into the next.
        /// </summary>
        public void Dispose() => MinimapSettings.ResetDefaults();

        private static Vector2i At(string _id) => GameManager.Instance.UI.xui.GetChildById(_id).ViewComponent.Position;

        // Job 12: the native HUD makes room for the minimap.
        [Fact]
        public void HudMakesRoomForTheMinimap()
        {
            GameManager gm = Mini.Start();
            TestGame.Frames(2);
            Assert.Equal(new Vector2i(-140, 320), At("HUDRightStatBars"));
            // While the minimap is on, the compass gets no nav object or marker updates at all;
            // turning the minimap off later restarts both.
            Assert.Equal(0, gm.Compass.navObjectUpdates + gm.Compass.markerUpdates);
            Assert.True(gm.Compass.clockShown);

            MinimapSettings.Position = MinimapSettings.MapPosition.TopRight;
            MinimapSettings.InfoNearMap = true;
            TestGame.Frames(2);
            // With the info line near a top-right map, the three windows stack downward: -320,
            // then 60 lower, then a further 120 lower.
            Assert.Equal(new Vector2i(-320, -320), At("windowLocation"));
            Assert.Equal(new Vector2i(-320, -380), At("windowQuestTracker"));
            Assert.Equal(new Vector2i(-320, -500), At("windowRecipeTracker"));
            // With the map no longer at the bottom, the stat bars drop back to their unpushed
            // place.
            Assert.Equal(new Vector2i(-140, 0), At("HUDRightStatBars"));
            Assert.False(gm.Compass.clockShown);

            MinimapSettings.Position = MinimapSettings.MapPosition.TopCenter;
            TestGame.Frames(1);
            // At top centre the compass strip is hidden although HideCompass is still false.
            Assert.False(XUiC_CompassWindow.ShowCompass);
            Assert.Equal(new Vector2i(-320, -20), At("windowLocation"));
            MinimapSettings.Position = MinimapSettings.MapPosition.BottomRight;
            MinimapSettings.HideCompass = true;
            TestGame.Frames(1);
            // At bottom right only the HideCompass setting hides the strip.
            Assert.False(XUiC_CompassWindow.ShowCompass);

            MinimapSettings.Enabled = false;
            TestGame.Frames(1);
            Assert.True(gm.Compass.navObjectUpdates > 0 && gm.Compass.markerUpdates > 0);
            Assert.True(gm.Compass.clockShown); // shown on its own while the strip is hidden
            Assert.Equal(new Vector2i(-140, 0), At("HUDRightStatBars"));
            MinimapSettings.HideCompass = false;
            MinimapSettings.Position = MinimapSettings.MapPosition.TopCenter;
            TestGame.Frames(1);
            // With the minimap disabled, neither its top-centre position nor anything else keeps
            // the compass hidden.
            Assert.True(XUiC_CompassWindow.ShowCompass);
        }

        [Fact]
        public void PushesFollowTheMapSizeTheReserveAndANewGamesHud()
        {
            Mini.Start();
            MinimapSettings.Position = MinimapSettings.MapPosition.TopRight;
            TestGame.Frames(1);
            Assert.Equal(new Vector2i(-320, -320), At("windowLocation"));

            // The second start replaces the HUD, so the pushes must be measured from the new
            // windows' own places and not added onto stale offsets.
            Mini.Start(); // a new HUD: its windows are found again and pushed from their own places
            MinimapSettings.SizeIndex = 2;
            TestGame.Frames(1);
            // The larger size pushes the location window 80 pixels further down than at the
            // default size.
            Assert.Equal(new Vector2i(-320, -400), At("windowLocation"));
            MinimapSettings.Position = MinimapSettings.MapPosition.TopLeft;
            TestGame.Frames(1);
            // At top left the location window is back at -20, the same place it had at top centre.
            Assert.Equal(new Vector2i(-320, -20), At("windowLocation"));

            MinimapSettings.Position = MinimapSettings.MapPosition.BottomRight;
            MinimapSettings.ExternalBottomReservePx = 10f;
            // Set together so that the reserve and the pixel ratio are checked in one layout pass.
            GameManager.Instance.UI.xui.PixelRatio = 1.5f;
            try
            {
                TestGame.Frames(1);
                Assert.Equal(new Vector2i(-140, 340 + 60 + 15), At("HUDRightStatBars"));
                // The map's top is the 1080-pixel screen height less its 340-pixel size, the
                // 15-pixel bottom margin and the 10-pixel reserve.
                Assert.Equal(1080f - 340f - 15f - 10f, Mini.Map.Rect.y);
            }
            finally
            {
                // Cleared even when an assertion fails, so later tests start with no bottom
                // reserve.
                MinimapSettings.ExternalBottomReservePx = 0f;
            }
        }
    }
}
