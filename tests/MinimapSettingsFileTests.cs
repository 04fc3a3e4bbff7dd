/*
 * Tests the JSON settings file in the user data folder. Load reads it into the static
 * MinimapSettings, falls back to defaults for missing keys and clamps out-of-range values; changes
 * made while playing and ResetDefaults write the file back. A JSON null leaves both the settings
 * and the file untouched, a file that fails to parse is logged as a warning, and a missing file
 * keeps the current values. Saved parses the file again on each access, so every assertion sees
 * what is on disk at that moment.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Uncover.Tests
{
    public class MinimapSettingsFileTests : IDisposable
    {
        public void Dispose() => MinimapSettings.ResetDefaults();

        private static string FilePath => Path.Combine(GameIO.GetUserGameDataDir(), "Uncover.minimap.json");
        private static JObject Saved => JObject.Parse(File.ReadAllText(FilePath));

        // Job 13: the settings file in the user data folder.
        [Fact]
        public void SettingsFileIsReadAtLoadAndWrittenByChangesAndReset()
        {
            Mini.Start();
            // Shape 1 reads back as Round and position 2 as TopCenter.
            File.WriteAllText(FilePath, "{\"viewSpan\": 120, \"shape\": 1, \"position\": 2}");
            MinimapSettings.Load();
            Assert.Equal(120f, MinimapSettings.ViewSpan);
            Assert.Equal(MinimapSettings.MapShape.Round, MinimapSettings.Shape);
            Assert.Equal(MinimapSettings.MapPosition.TopCenter, MinimapSettings.Position);

            TestGame.FramesUntil(() => Mini.Map != null);
            TestGame.Press(KeyCode.KeypadMinus);
            // One zoom-out press multiplies the span by 1.25, 120 to 150, and the file is
            // rewritten at once with the other values kept.
            Assert.Equal(150f, (float)Saved["viewSpan"]);
            Assert.Equal(1, (int)Saved["shape"]);

            MinimapSettings.ResetDefaults();
            // ResetDefaults writes the defaults out as well: a 240 span, position 0 and the keypad
            // zoom keys.
            Assert.Equal(240f, (float)Saved["viewSpan"]);
            Assert.Equal(0, (int)Saved["position"]);
            Assert.Equal((int)KeyCode.KeypadPlus, (int)Saved["zoomInKey"]);
        }

        [Fact]
        public void LoadFillsMissingKeysAndClampsValues()
        {
            Mini.Start(256);
            MinimapSettings.Rotate = true;
            MinimapSettings.ZoomInKey = KeyCode.PageUp;
            File.WriteAllText(FilePath, "{\"viewSpan\": 9000, \"sizeIndex\": 7, \"shape\": 3, \"position\": -2, \"zoomOutKey\": 99999}");
            MinimapSettings.Load();
            // Keys missing from the file go back to their defaults instead of keeping the values
            // set just before.
            Assert.False(MinimapSettings.Rotate);
            Assert.Equal(KeyCode.KeypadPlus, MinimapSettings.ZoomInKey);
            // 9000 is clamped to this 256-block world's limit, (256 - 1) x 1.05, about 267.75.
            Assert.Equal(255f * 1.05f, MinimapSettings.ViewSpan, 3); // this world's limit
            // 7 is clamped to 2, the largest size index.
            Assert.Equal(2, MinimapSettings.SizeIndex);
            // Out-of-range enum values fall back to the defaults: shape 3 to Square, and position
            // -2 to BottomRight, which is position 0.
            Assert.Equal(MinimapSettings.MapShape.Square, MinimapSettings.Shape);
            Assert.Equal(MinimapSettings.MapPosition.BottomRight, MinimapSettings.Position);
            // Key codes are taken as stored, with no range check.
            Assert.Equal((KeyCode)99999, MinimapSettings.ZoomOutKey);
        }

        [Fact]
        public void NullFileIsKeptAndBrokenFileIsLogged()
        {
            Mini.Start();
            MinimapSettings.ViewSpan = 100f;
            File.WriteAllText(FilePath, "null");
            MinimapSettings.Load();
            Assert.Equal(100f, MinimapSettings.ViewSpan);
            // A null file is not rewritten either.
            Assert.Equal("null", File.ReadAllText(FilePath));

            File.WriteAllText(FilePath, "{\"viewSpan\": ");
            MinimapSettings.Load();
            Assert.True(TestGame.Logged("WRN [Uncover] Failed to load minimap settings"));
            // The failed load keeps the values already in memory.
            Assert.Equal(100f, MinimapSettings.ViewSpan);
            File.Delete(FilePath);
            MinimapSettings.Load();
            Assert.Equal(100f, MinimapSettings.ViewSpan);
        }
    }
}
