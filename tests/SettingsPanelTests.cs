/*
 * Drives the minimap settings panel with simulated clicks, drags and key presses, and checks both
 * the live setting values and what reached the settings JSON file. Each test starts from
 * OpenPanel, which builds a fresh 256 world, resets the settings to defaults, opens the map with M
 * and clicks its settings button. Saved reads the file again on every call, so each check sees
 * what was actually written to disk. Controls are located in the last drawn GUI frame, either by
 * control name for the number fields or by label text for button rows.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Uncover.Tests
{
    public class SettingsPanelTests
    {
        // Job 14: the panel opened from the map button saves each change, freezes the player and
        // lets the game's input go one frame after Esc.
        [Fact]
        public void PanelSavesFreezesAndUnlocksAFrameAfterEsc()
        {
            OpenPanel();
            EntityPlayerLocal player = GameManager.Instance.Player;
            GUIWindowManager wm = GameManager.Instance.UI.windowManager;
            // Move returning false shows the player is frozen while the panel is open; the same
            // call must return true once input unlocks at the end.
            Assert.False(player.Move(1f, 0f));
            Assert.True(Cursor.visible);

            TestGame.Click(RowButtons("Show minimap")[0].Rect);
            Assert.False((bool)Saved()["enabled"]);

            TestGame.Press(KeyCode.Escape);
            Assert.False(MinimapSettingsDialog.IsOpen);
            // Directly after Esc the panel is gone but input is still locked and the map stays
            // open; the lock lifts only after one more frame.
            Assert.True(wm.IsInputLocked);
            Assert.True(wm.IsWindowOpen("map"));
            TestGame.Frames(1);
            Assert.False(wm.IsInputLocked);
            Assert.True(player.Move(1f, 0f));
        }

        // Toggles and choices save at once, a slider once the mouse is released; Reset writes the
        // defaults back and Close closes.
        [Fact]
        public void EveryControlSavesAndResetRestoresDefaults()
        {
            OpenPanel();
            Rect field = Field("uncnum_opacity").Rect;
            // The press lands 370 px left of the opacity field and the drag moves to 190 px left
            // of it; the test expects that point to give 0.6.
            float midX = field.x - 190f;
            Engine.QueueEvent(new Event { type = EventType.MouseDown, mousePosition = new Vector2(field.x - 370f, field.center.y) });
            Engine.QueueEvent(new Event { type = EventType.MouseDrag, mousePosition = new Vector2(midX, field.center.y) });
            TestGame.Frames(2);
            Assert.Equal(0.6f, MinimapSettings.Opacity, 3);
            // Mid-drag the live value is already 0.6 while the file still holds the default of 1.
            Assert.Equal(1f, (float)Saved()["opacity"]);
            Engine.QueueEvent(new Event { type = EventType.MouseUp, mousePosition = new Vector2(midX, field.center.y) });
            TestGame.Frames(2);
            Assert.Equal(0.6f, (float)Saved()["opacity"], 3);

            // Clicking the coordinate font row at the same x as the opacity midpoint is expected
            // to give 30.
            TestGame.Click(midX, Field("uncnum_coordfont").Rect.center.y);
            // The first button on each row toggles it; the checks below expect four rows to turn
            // on and "Show coordinates" to turn off, so that one starts enabled.
            foreach (string row in new[] { "Rotate with player", "Hide compass", "Day / time / temp at minimap", "Show coordinates", "Coordinates inside map" })
                TestGame.Click(RowButtons(row)[0].Rect);
            // These choices are expected to save as sizeIndex 2, shape 1 and position 3.
            foreach (string choice in new[] { "Large", "Round", "Top right" })
                TestGame.Click(GuiSystem.Find(choice).Rect);
            TestGame.Frames(1);
            JObject j = Saved();
            Assert.Equal(30, (int)j["coordsFontSize"]);
            Assert.True((bool)j["rotate"] && (bool)j["hideCompass"] && (bool)j["infoNearMap"] && (bool)j["coordsInside"]);
            Assert.False((bool)j["coordsShow"]);
            Assert.Equal(new[] { 2, 1, 3 }, new[] { (int)j["sizeIndex"], (int)j["shape"], (int)j["position"] });

            TestGame.Click(GuiSystem.Find("Reset").Rect);
            j = Saved();
            // The defaults are sizeIndex 1, shape 0, position 0, font size 26 and opacity 1.
            Assert.Equal(new[] { 1, 0, 0, 26 }, new[] { (int)j["sizeIndex"], (int)j["shape"], (int)j["position"], (int)j["coordsFontSize"] });
            Assert.Equal(1f, (float)j["opacity"]);
            TestGame.Click(GuiSystem.Find("×  Close  (Esc)").Rect);
            Assert.False(MinimapSettingsDialog.IsOpen);
        }

        // A typed number commits on Enter: a comma is a decimal point, out of range is clamped,
        // junk keeps the old value; Esc while typing drops the text and only a second Esc closes.
        [Fact]
        public void NumberFieldsCommitCommaClampAndIgnoreJunk()
        {
            OpenPanel();
            TypeInto("uncnum_opacity", "0,5", KeyCode.Return);
            Assert.Equal(0.5f, (float)Saved()["opacity"], 3);
            TypeInto("uncnum_coordfont", "5", KeyCode.Return);
            // A font size of 5 is below the range and is clamped up to 12.
            Assert.Equal(12, (int)Saved()["coordsFontSize"]);
            TypeInto("uncnum_coordfont", "abc", KeyCode.Return);
            Assert.Equal(12, MinimapSettings.CoordsFontSize);
            // Junk leaves both the setting and the field's shown text at the last good value.
            Assert.Equal("12", Field("uncnum_coordfont").Text);

            TypeInto("uncnum_coordfont", "40", KeyCode.Escape);
            // Esc throws away the typed "40", so the field shows 12 again and the panel stays
            // open.
            Assert.Equal("12", Field("uncnum_coordfont").Text);
            Assert.True(MinimapSettingsDialog.IsOpen);
            Assert.Equal(12, MinimapSettings.CoordsFontSize);
            TestGame.Press(KeyCode.Escape);
            Assert.False(MinimapSettingsDialog.IsOpen);
        }

        // Capture binds the next key and saves it; Esc cancels a capture without closing; Clear
        // unbinds.
        [Fact]
        public void KeyCaptureBindsCancelsAndClears()
        {
            OpenPanel();
            TestGame.Click(RowButtons("Zoom in key")[0].Rect);
            Assert.NotNull(GuiSystem.Find("press a key…"));
            TestGame.Press(KeyCode.Escape);
            Assert.True(MinimapSettingsDialog.IsOpen);
            // The cancelled capture leaves the default binding, shown as "Numpad +".
            Assert.NotNull(GuiSystem.Find("Numpad +"));

            TestGame.Click(RowButtons("Zoom in key")[0].Rect);
            TestGame.Press(KeyCode.F5);
            Assert.Equal((int)KeyCode.F5, (int)Saved()["zoomInKey"]);
            Assert.NotNull(GuiSystem.Find("F5"));
            // The second button on a key row clears the binding, which saves as 0 and shows
            // "None".
            TestGame.Click(RowButtons("Zoom out key")[1].Rect);
            Assert.Equal(0, (int)Saved()["zoomOutKey"]);
            Assert.Equal("None", RowButtons("Zoom out key")[0].Text);
            TestGame.Press(KeyCode.Escape);
        }

        // A dead player's panel closes and saves.
        [Fact]
        public void PanelClosesWhenThePlayerDies()
        {
            OpenPanel();
            TestGame.Click(RowButtons("Rotate with player")[0].Rect);
            // The file is deleted before the death, so finding rotate true in it afterwards proves
            // closing on death writes it again.
            File.Delete(SettingsPath());
            GameManager.Instance.Player.Health = 0f;
            TestGame.Frames(1);
            Assert.False(MinimapSettingsDialog.IsOpen);
            Assert.True((bool)Saved()["rotate"]);
        }

        private static void OpenPanel()
        {
            MapButtonTests.NewGame(256);
            // Resetting first stops one test's saved changes from leaking into the next.
            MinimapSettings.ResetDefaults();
            TestGame.Frames(1);
            TestGame.Press(KeyCode.M, 'm');
            MapButtonTests.ClickButton("Minimap settings");
            Assert.True(MinimapSettingsDialog.IsOpen);
        }

        private static string SettingsPath() => Path.Combine(GameIO.GetUserGameDataDir(), "Uncover.minimap.json");

        private static JObject Saved() => JObject.Parse(File.ReadAllText(SettingsPath()));

        private static DrawRecord Field(string _name) => GuiSystem.LastFrame.Single(r => r.ControlName == _name);

        // The buttons drawn on the same row as the label, left to right.
        private static DrawRecord[] RowButtons(string _label)
        {
            DrawRecord l = GuiSystem.Find(_label);
            // A row is every button of the same owner at approximately the same y as the label, in
            // drawn order, so index 0 is the leftmost.
            return GuiSystem.LastFrame.Where(r => r.Kind == DrawKind.Button && r.Owner == l.Owner && Mathf.Approximately(r.Rect.y, l.Rect.y)).ToArray();
        }

        // Clicks the field, erases it, types the text and ends with the given key, then lets the
        // deferred save run.
        private static void TypeInto(string _field, string _text, KeyCode _end)
        {
            TestGame.Click(Field(_field).Rect);
            // Six backspaces clear a field's old text of up to six characters before typing.
            for (int i = 0; i < 6; i++)
                Engine.QueueEvent(new Event { type = EventType.KeyDown, keyCode = KeyCode.Backspace });
            foreach (char c in _text)
                Engine.QueueEvent(new Event { type = EventType.KeyDown, character = c });
            // This frame handles the typed characters before the ending key is pressed.
            TestGame.Frames(1);
            TestGame.Press(_end);
            TestGame.Frames(1);
        }
    }
}
