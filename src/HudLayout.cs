/*
 * Adjusts the native HUD around the minimap and builds the day, time and temperature line shown
 * beside it. Apply sets compass visibility and shifts three named windows down when the map sits
 * top-right. It caches each window's controller and the position it had when first found, so
 * moving the map away puts the windows back. A binding postfix suppresses the native time display
 * while the info line is active. HudStatBarShift separately raises the right-hand stat bars for a
 * bottom-right map plus an external reserve. Apply and Sync can be called repeatedly because they
 * derive targets from settings and write only when the position differs.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Scripting;

namespace Uncover
{
    // Moves native HUD windows out of the minimap's way, hides the compass when the map
    // takes its slot, and builds the day/time/temperature line shown near the map.
    [Preserve]
    [HarmonyPatch(typeof(XUiC_CompassWindow))]
    public static class HudLayout
    {
        /// <summary>
        /// Extra pixels kept between the bottom of the map and the pushed windows.
        /// </summary>
        const int PushGap = 40;

        /// <summary>
        /// With the map disabled, only HideCompass matters. With it enabled at TopCenter, the map
        /// takes the compass slot, so the compass is hidden regardless of HideCompass.
        /// </summary>
        public static bool CompassHidden =>
            MinimapSettings.HideCompass ||
            (MinimapSettings.Enabled && MinimapSettings.Position == MinimapSettings.MapPosition.TopCenter);

        public static void Apply(LocalPlayerUI _ui) {
            // This is set before the xui null check, so compass visibility follows the settings
            // even when no UI tree is available yet.
            XUiC_CompassWindow.ShowCompass = !CompassHidden;
            XUi xui = _ui != null ? _ui.xui : null;
            if (xui == null)
                return;

            // Only TopRight pushes. Every other position, or a disabled map, moves the windows
            // back to their cached originals.
            bool push = MinimapSettings.Enabled && MinimapSettings.Position == MinimapSettings.MapPosition.TopRight;
            // E.g. SizePixels 200 gives offset 240, so each pushed window's y becomes its original
            // y minus 240.
            int offset = MinimapSettings.SizePixels + PushGap;
            foreach (PushedWindow window in Pushed) {
                // The controller is looked up again when it was never found or its view or
                // transform is gone, as after the UI is rebuilt. The position read at that moment
                // becomes the new original.
                if (window.controller == null || window.controller.ViewComponent == null || window.controller.ViewComponent.UiTransform == null) {
                    window.controller = xui.GetChildById(window.id);
                    if (window.controller == null || window.controller.ViewComponent == null) {
                        // A window that is absent or has no view is cleared so the next Apply
                        // retries the lookup. It is skipped this time.
                        window.controller = null;
                        continue;
                    }
                    window.originalPos = window.controller.ViewComponent.Position;
                }

                // The target comes from the cached original, not the current position, so repeated
                // calls never stack the offset.
                Vector2i target = push ? window.originalPos + new Vector2i(0, -offset) : window.originalPos;
                XUiView view = window.controller.ViewComponent;
                // The position is assigned only on a mismatch, so steady-state calls change
                // nothing.
                if (view.Position != target)
                    view.Position = target;
            }
        }

        /// <summary>
        /// Runs after the compass window resolves a binding. When __result is false the binding was
        /// not handled and is left alone. While the info line is shown beside an enabled map, both
        /// native time bindings read "False" so time is not shown twice.
        /// </summary>
        [HarmonyPatch("GetBindingValueInternal")]
        [HarmonyPostfix]
        public static void GetBindingValueInternal_Postfix(ref string value, string bindingName, bool __result) {
            if (!__result || !MinimapSettings.InfoNearMap || !MinimapSettings.Enabled)
                return;
            if (bindingName == "showtimecompass" || bindingName == "showtimenocompass")
                value = "False";
        }

        /// <summary>
        /// Returns false with both outputs null when there is no world or player, when the
        /// NoTimeDisplay passive is nonzero, or when the ShowTime sandbox option is off. _plain
        /// carries no tags, and _rich wraps the day and temperature values in colour tags.
        /// </summary>
        public static bool TryGetInfoText(EntityPlayerLocal _player, float _alpha, out string _plain, out string _rich) {
            _plain = null;
            _rich = null;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null || _player == null)
                return false;

            if (EffectManager.GetValue(PassiveEffects.NoTimeDisplay, null, 0f, _player, null, default(FastTags<TagGroup.Global>), true, true, true, true, true, 1, true, false) != 0f
                || !SandboxOptions.SandboxOptionManager.GetBool(SandboxOptions.SandboxOptions.ShowTime))
                return false;

            // The world time is split into day, hour and minute. E.g. hour 7 and minute 5 format
            // as "07:05".
            var (day, hour, minute) = GameUtils.WorldTimeToElements(world.worldTime);
            string dayLabel = Localization.Get("xuiDay", false, null).ToUpperInvariant();
            string timeLabel = Localization.Get("xuiTime", false, null).ToUpperInvariant();
            string time = string.Format("{0:00}:{1:00}", hour, minute);

            string dayColor = "FFFFFF";
            int warningHour = World.BloodMoonWarningHour;
            // The day number turns red once the hour reaches the warning hour on the blood-moon
            // day. A warning hour of -1 disables this.
            if (warningHour != -1 && GameStats.GetInt(EnumGameStats.BloodMoonDay) == day && warningHour <= hour)
                dayColor = "FF0000";

            string temperature = "";
            string temperatureColor = "FFFFFF";
            if (World.TemperatureSurvival) {
                temperature = XUiM_Player.GetOutsideTemp(_player);
                // The shown text comes from GetOutsideTemp, while the colour is chosen from the
                // "_outsidetemp" buff variable.
                temperatureColor = TemperatureColor(_player.Buffs.GetCustomVar("_outsidetemp"));
            }

            // Alpha is clamped to 0..1, scaled to 0..255 and written as two hex digits, then
            // appended to an RGB colour to give RRGGBBAA. E.g. 0.5 gives 127, "7F", so white
            // becomes "FFFFFF7F".
            string alpha = ((int)(Mathf.Clamp01(_alpha) * 255f)).ToString("X2");
            _plain = string.Format("{0}: {1}   {2}: {3}", dayLabel, day, timeLabel, time);
            _rich = string.Format("{0}: <color=#{1}{2}>{3}</color>   {4}: {5}", dayLabel, dayColor, alpha, day, timeLabel, time);
            // Temperature is appended only when temperature survival produced a non-empty string.
            // Both outputs get the same three-space separator so their layouts match.
            if (temperature.Length > 0) {
                _plain = _plain + "   " + temperature;
                _rich = _rich + "   <color=#" + temperatureColor + alpha + ">" + temperature + "</color>";
            }
            return true;
        }

        /// <summary>
        /// Thresholds are tested in order: at most 32 is blue, at most 50 is cyan, at least 100 is
        /// red, at least 85 is orange, and anything else is white. E.g. 90 gives orange and 60
        /// gives white.
        /// </summary>
        static string TemperatureColor(float _temp) {
            if (_temp <= 32f)
                return "0099FF";
            if (_temp <= 50f)
                return "00FFFF";
            if (_temp >= 100f)
                return "FF0000";
            if (_temp >= 85f)
                return "FF8000";
            return "FFFFFF";
        }

        /// <summary>
        /// Window ids are resolved with GetChildById. The entries are mutable and carry the cached
        /// controller and original position from one Apply call to the next.
        /// </summary>
        static readonly PushedWindow[] Pushed = {
            new PushedWindow { id = "windowLocation" },
            new PushedWindow { id = "windowQuestTracker" },
            new PushedWindow { id = "windowRecipeTracker" },
        };

        /// <summary>
        /// This is a class, not a struct, so the foreach in Apply can store the controller and
        /// position on the shared entry itself.
        /// </summary>
        sealed class PushedWindow
        {
            public string id;
            public XUiController controller;
            public Vector2i originalPos;
        }
    }

    // Keeps the right-hand stat bars above a bottom-right minimap.
    [Preserve]
    public static class HudStatBarShift
    {
        const string WindowName = "HUDRightStatBars";
        const int Gap = 60;

        /// <summary>
        /// The cached controller is reused across calls and dropped when Sync is given no UI.
        /// </summary>
        static XUiController _cached;

        public static void Sync(XUi _xui) {
            if (_xui == null) {
                _cached = null;
                return;
            }
            // A new lookup runs when nothing is cached or the cached controller's view is gone.
            if (_cached == null || _cached.ViewComponent == null)
                _cached = _xui.GetChildById(WindowName);

            XUiView view = _cached?.ViewComponent;
            if (view == null)
                return;   // window not built (main menu etc.)

            // The external reserve is scaled to the screen's pixel ratio and rounded, so the
            // comparison below settles on a whole-pixel y.
            int reserve = Mathf.RoundToInt(MinimapSettings.ExternalBottomReservePx * _xui.GetPixelRatioFactor());
            // E.g. a 200-pixel bottom-right map with no reserve gives y 260. Any other position
            // leaves only the reserve.
            int target = (MinimapSettings.Enabled && MinimapSettings.Position == MinimapSettings.MapPosition.BottomRight ? MinimapSettings.SizePixels + Gap : 0) + reserve;
            Vector2i actual = view.Position;
            // Only y is moved, and the window's current x is kept.
            if (actual.y != target)
                view.Position = new Vector2i(actual.x, target);
        }
    }
}
