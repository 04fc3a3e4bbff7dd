/*
 * Runs an in-game IMGUI panel that edits the values held by MinimapSettings. The static Open,
 * Close and Toggle methods create one persistent component on demand and route to _Open and
 * _Close. Update re-applies the frozen state every frame, handles Escape and key capture, and
 * flushes deferred saves. OnGUI lays out the rows in a virtual space 1080 units high that is
 * scaled to the screen. Toggles, segmented rows and key bindings save at once, while slider and
 * number-field edits only set _pendingSave. Number fields keep their typed text in _editField and
 * _editText, and hand an unfinished edit to _commitField and _commitText when focus jumps to
 * another field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Uncover
{
    /// In-game settings for the corner minimap.
    ///
    /// While open, the panel freezes the player, locks the game's input and shows
    /// the cursor. The input lock is released one frame after the panel closes.
    [UnityEngine.Scripting.Preserve]
    public sealed class MinimapSettingsDialog : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; OnDestroy clears it only while it still points at the component being
        /// destroyed.
        /// </summary>
        public static MinimapSettingsDialog Instance { get; private set; }
        /// <summary>
        /// Reports false when no instance exists, so callers can ask without creating the panel.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance._open;
        private bool _open;

        /// <summary>
        /// Virtual layout height. OnGUI scales so that 1080 units fill the screen height; a 720 px
        /// screen gives a scale of about 0.667.
        /// </summary>
        private const float ReferenceHeight = 1080f;

        private static readonly Color Accent = new Color(0.30f, 0.72f, 0.45f);
        private static readonly Color OffTint = new Color(0.32f, 0.32f, 0.36f);
        /// <summary>
        /// Says which binding, if any, waits for the next key press. Update passes it to
        /// PollCapture until a key arrives or Escape cancels it.
        /// </summary>
        private enum Capture { None, ZoomIn, ZoomOut }
        private Capture _capture;

        /// <summary>
        /// Built on the first OnGUI pass by EnsureStyles. A non-null _title marks all of them as
        /// built.
        /// </summary>
        private GUIStyle _title, _section, _lbl, _hint, _wrap, _stat, _btn, _btnSmall, _field;
        /// <summary>
        /// _editField holds the control name of the number field being edited and _editText its raw
        /// typed text. Both are null when no field is being edited.
        /// </summary>
        private string _editField, _editText;
        /// <summary>
        /// Holds the unfinished text of a field that lost focus straight to another field. The next
        /// NumberField call for that name parses it and clears _commitField.
        /// </summary>
        private string _commitField, _commitText;
        /// <summary>
        /// Clears keyboard focus at the start of the next OnGUI pass, before any control is laid
        /// out.
        /// </summary>
        private bool _blurQueued;
        /// <summary>
        /// Set by slider and number-field changes. Update saves once button 0 is no longer held.
        /// </summary>
        private bool _pendingSave;
        // Released one frame after close.
        private bool _pendingInputUnlock;

        /// <summary>
        /// Does nothing when an instance already exists. AddComponent runs Awake during the call,
        /// so Instance is set by the time this returns.
        /// </summary>
        public static void EnsureCreated()
        {
            if (Instance != null) return;
            GameObject go = new GameObject("UncoverMinimapSettings");
            DontDestroyOnLoad(go);
            go.AddComponent<MinimapSettingsDialog>();
        }

        /// <summary>
        /// EnsureCreated guarantees Instance is non-null before _Open is called.
        /// </summary>
        public static void Open() { EnsureCreated(); Instance._Open(); }
        public static void Close() { if (Instance != null) Instance._Close(); }
        public static void Toggle()
        {
            EnsureCreated();
            if (Instance._open) Instance._Close(); else Instance._Open();
        }

        void Awake() { Instance = this; }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Clears _pendingInputUnlock so that a close and reopen within one frame cannot let Update
        /// lift the lock set below. Each game call sits in an empty try/catch, so a failure there
        /// still lets the cursor be shown.
        /// </summary>
        private void _Open()
        {
            if (_open) return;
            _open = true;
            _capture = Capture.None;
            _pendingInputUnlock = false;
            ResetEditState();

            LocalPlayerUI ui = LocalPlayerUI.GetUIForPrimaryPlayer();
            EntityPlayerLocal player = ui != null ? ui.entityPlayer : null;
            if (player != null)
            {
                try { player.SetControllable(false); } catch { }
            }
            if (ui != null && ui.windowManager != null)
            {
                try { ui.windowManager.IsInputLocked = true; } catch { }
            }
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        /// <summary>
        /// Saves on every close path, including Escape, the Close button and the player dying. Also
        /// drops any half-finished key capture.
        /// </summary>
        private void _Close()
        {
            if (!_open) return;
            _open = false;
            _capture = Capture.None;
            MinimapSettings.Save();
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPrimaryPlayer();
            EntityPlayerLocal player = ui != null ? ui.entityPlayer : null;
            if (player != null)
            {
                try { player.SetControllable(true); } catch { }
            }
            // Released in Update, one frame later.
            _pendingInputUnlock = true;
            // Locks and hides the cursor again for normal play.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        /// <summary>
        /// Forgets all number-field editing state. It runs on open and after Reset, so stale typed
        /// text is never committed over fresh values.
        /// </summary>
        private void ResetEditState()
        {
            _editField = null;
            _editText = null;
            _commitField = null;
            _commitText = null;
            _blurQueued = false;
        }

        /// <summary>
        /// The unlock check comes before the open check because it has to run while the panel is
        /// already closed.
        /// </summary>
        void Update()
        {
            if (_pendingInputUnlock)
            {
                _pendingInputUnlock = false;
                LocalPlayerUI ui = LocalPlayerUI.GetUIForPrimaryPlayer();
                if (ui != null && ui.windowManager != null)
                {
                    try { ui.windowManager.IsInputLocked = false; } catch { }
                }
            }
            if (!_open) return;

            LocalPlayerUI playerUi = LocalPlayerUI.GetUIForPrimaryPlayer();
            EntityPlayerLocal player = playerUi != null ? playerUi.entityPlayer : null;
            // playerUi is non-null past this line, since player can only come from it. A missing
            // or dead player closes the panel, which also saves.
            if (player == null || player.IsDead()) { _Close(); return; }

            // Applied every frame, so anything else that regains control or hides the cursor while
            // the panel is open is overridden on the next Update.
            try { player.SetControllable(false); } catch { }
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            if (playerUi.windowManager != null) playerUi.windowManager.IsInputLocked = true;

            // While capturing, Escape only cancels the capture and never closes the panel. Escape
            // is also left out of Bindable, so it cannot become a binding.
            if (_capture != Capture.None)
            {
                if (Input.GetKeyDown(KeyCode.Escape)) _capture = Capture.None;
                else PollCapture();
            }
            else if (Input.GetKeyDown(KeyCode.Escape))
            {
                // The first Escape in a number field drops its edit state without parsing, so the
                // typed text is thrown away and the stored value shows again. A second Escape
                // closes the panel.
                if (_editField != null) { _editField = null; _blurQueued = true; }
                else { _Close(); return; }
            }

            // Sliders write the settings live; the config file is only touched
            // once the drag has ended.
            if (_pendingSave && !Input.GetMouseButton(0))
            {
                _pendingSave = false;
                MinimapSettings.Save();
            }
        }

        /// <summary>
        /// Walks the bindable keys in enum order. The first one pressed this frame becomes the
        /// binding, is saved and ends the capture.
        /// </summary>
        private void PollCapture()
        {
            KeyCode[] all = Bindable();
            for (int i = 0; i < all.Length; i++)
            {
                if (!Input.GetKeyDown(all[i])) continue;
                if (_capture == Capture.ZoomIn) MinimapSettings.ZoomInKey = all[i];
                else MinimapSettings.ZoomOutKey = all[i];
                MinimapSettings.Touch();
                MinimapSettings.Save();
                _capture = Capture.None;
                return;
            }
        }

        private void OnGUI()
        {
            if (!_open) return;
            // Lower depth values draw on top of other OnGUI output.
            GUI.depth = 0;
            EnsureStyles();

            // Runs before any control is created, so focus is already cleared when NumberField
            // checks it this pass.
            if (_blurQueued)
            {
                GUIUtility.keyboardControl = 0;
                _blurQueued = false;
            }
            // A mouse press drops keyboard focus from any number field being edited.
            if (Event.current.type == EventType.MouseDown)
                GUIUtility.keyboardControl = 0;

            // At 1920x1080 s = 1 and vw = 1920. At 2560x1440 s is about 1.333 and vw is still
            // 1920. At 1280x1024 s is about 0.948 and vw is about 1350.
            float s = Screen.height / ReferenceHeight;
            Matrix4x4 prev = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));

            float vw = Screen.width / s, vh = ReferenceHeight;
            // Centres a 640x960 panel in virtual space. With vw = 1920 it sits at x = 640, y = 60.
            Rect r = new Rect((vw - 640f) * 0.5f, (vh - 960f) * 0.5f, 640f, 960f);
            Dim(new Rect(0f, 0f, vw, vh), 0.55f);
            FillRect(r, new Color(0.090f, 0.100f, 0.120f, 0.96f));
            FillRect(new Rect(r.x, r.y, 4f, r.height), Accent);
            FrameRect(r, 1f, new Color(0.30f, 0.40f, 0.34f, 1f));

            GUILayout.BeginArea(new Rect(r.x + 22f, r.y + 18f, r.width - 44f, r.height - 36f));
            GUILayout.Label("MINIMAP SETTINGS", _title);
            GUILayout.Space(10);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Reset", _btn, GUILayout.Width(120f), GUILayout.Height(34f)))
            {
                MinimapSettings.ResetDefaults();
                // Dropping edit state keeps a focused field from committing its old text over the
                // defaults.
                ResetEditState();
            }
            GUILayout.Space(12);
            // ViewSpan is rounded to whole blocks. The "n0" format adds group separators from the
            // current culture, so 1500 shows as "1,500" in some cultures.
            GUILayout.Label(Mathf.RoundToInt(MinimapSettings.ViewSpan).ToString("n0") + " blocks across", _stat, GUILayout.Height(34f));
            GUILayout.EndHorizontal();
            GUILayout.Space(8);

            GUILayout.Label("MINIMAP", _section);
            // ToggleRow returns the flipped value only when clicked. A mismatch with the stored
            // setting means a click, and the change is written and saved at once.
            bool en = ToggleRow("Show minimap", MinimapSettings.Enabled);
            if (en != MinimapSettings.Enabled) { MinimapSettings.Enabled = en; MinimapSettings.Touch(); MinimapSettings.Save(); }
            bool rot = ToggleRow("Rotate with player", MinimapSettings.Rotate);
            if (rot != MinimapSettings.Rotate) { MinimapSettings.Rotate = rot; MinimapSettings.Touch(); MinimapSettings.Save(); }
            OpacityRow();
            GUILayout.Space(10);
            SizeRow();
            ShapeRow();

            GUILayout.Space(12);
            GUILayout.Label("LAYOUT", _section);
            PositionRow();
            bool comp = ToggleRow("Hide compass", MinimapSettings.HideCompass);
            if (comp != MinimapSettings.HideCompass) { MinimapSettings.HideCompass = comp; MinimapSettings.Touch(); MinimapSettings.Save(); }
            bool day = ToggleRow("Day / time / temp at minimap", MinimapSettings.InfoNearMap);
            if (day != MinimapSettings.InfoNearMap) { MinimapSettings.InfoNearMap = day; MinimapSettings.Touch(); MinimapSettings.Save(); }

            GUILayout.Space(12);
            GUILayout.Label("COORDINATES", _section);
            bool sc = ToggleRow("Show coordinates", MinimapSettings.CoordsShow);
            if (sc != MinimapSettings.CoordsShow) { MinimapSettings.CoordsShow = sc; MinimapSettings.Touch(); MinimapSettings.Save(); }
            bool inside = ToggleRow("Coordinates inside map", MinimapSettings.CoordsInside);
            if (inside != MinimapSettings.CoordsInside) { MinimapSettings.CoordsInside = inside; MinimapSettings.Touch(); MinimapSettings.Save(); }
            CoordsFontSizeRow();

            GUILayout.Space(12);
            GUILayout.Label("KEY BINDINGS", _section);
            KeyRow("Zoom in key", Capture.ZoomIn, MinimapSettings.ZoomInKey);
            KeyRow("Zoom out key", Capture.ZoomOut, MinimapSettings.ZoomOutKey);
            GUILayout.Space(8);
            GUILayout.Label("The minimap sits in the bottom-right of the HUD and shows whenever the compass is visible (it hides in menus). Zoom keys work whenever the minimap is on screen. Changes preview live behind this panel.", _wrap);

            GUILayout.FlexibleSpace();
            // The Close button takes the same path as Escape, so the settings are saved there too.
            if (GUILayout.Button("×  Close  (Esc)", _btn, GUILayout.Width(200f), GUILayout.Height(38f))) _Close();
            GUILayout.EndArea();

            GUI.matrix = prev;

            // Marks any leftover key or mouse event as used, so IMGUI code that runs after this
            // pass sees it as consumed.
            Event ev = Event.current;
            if (ev != null && (ev.isKey || ev.isMouse)) ev.Use();
        }

        // ------------------------------------------------------------------
        // Controls
        // ------------------------------------------------------------------

        private bool ToggleRow(string label, bool value)
        {
            // Uses the Accent tint for ON and OffTint for OFF, and puts the old background colour
            // back after drawing.
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _lbl, GUILayout.Width(420f));
            Color prev = GUI.backgroundColor;
            GUI.backgroundColor = value ? Accent : OffTint;
            bool clicked = GUILayout.Button(value ? "ON" : "OFF", _btn, GUILayout.Width(84f), GUILayout.Height(32f));
            GUI.backgroundColor = prev;
            GUILayout.EndHorizontal();
            // A click inverts the value; otherwise the input comes back unchanged.
            return clicked ? !value : value;
        }

        private void OpacityRow()
        {
            // The stored opacity is clamped before display. When both controls differ from cur in
            // one event, the slider wins. Approximately keeps float noise in the slider's echoed
            // value from being mistaken for a drag.
            float cur = Mathf.Clamp(MinimapSettings.Opacity, MinimapSettings.MinOpacity, MinimapSettings.MaxOpacity);
            GUILayout.Label("Opacity", _lbl);
            GUILayout.BeginHorizontal();
            float slid = Slider("opacity", cur, MinimapSettings.MinOpacity, MinimapSettings.MaxOpacity, 380f);
            float fromKeyboard = NumberField("opacity", cur, MinimapSettings.MinOpacity, MinimapSettings.MaxOpacity, "0.0", 78f);
            // The percent label follows cur, so 0.45 shows as "45%".
            GUILayout.Label(Mathf.RoundToInt(cur * 100f).ToString() + "%", _hint, GUILayout.Width(58f));
            GUILayout.EndHorizontal();
            float next = cur;
            if (!Mathf.Approximately(slid, cur)) next = slid;
            else if (!Mathf.Approximately(fromKeyboard, cur)) next = fromKeyboard;
            next = Mathf.Clamp(next, MinimapSettings.MinOpacity, MinimapSettings.MaxOpacity);
            // Only marks the value dirty. Update writes the file once the mouse button is
            // released.
            if (!Mathf.Approximately(next, MinimapSettings.Opacity))
            {
                MinimapSettings.Opacity = next;
                MinimapSettings.Touch();
                _pendingSave = true;
            }
        }

        private void CoordsFontSizeRow()
        {
            // The integer size is handed to the float controls and rounded back, so a slider
            // position of 13.6 stores 14.
            int cur = Mathf.Clamp(MinimapSettings.CoordsFontSize, MinimapSettings.MinCoordsFontSize, MinimapSettings.MaxCoordsFontSize);
            GUILayout.Label("Font size", _lbl);
            GUILayout.BeginHorizontal();
            float slid = Slider("coordfont", cur, MinimapSettings.MinCoordsFontSize, MinimapSettings.MaxCoordsFontSize, 380f);
            float fromKeyboard = NumberField("coordfont", cur, MinimapSettings.MinCoordsFontSize, MinimapSettings.MaxCoordsFontSize, "0", 78f);
            GUILayout.Label("px", _hint, GUILayout.Width(58f));
            GUILayout.EndHorizontal();
            float next = cur;
            if (!Mathf.Approximately(slid, cur)) next = slid;
            else if (!Mathf.Approximately(fromKeyboard, cur)) next = fromKeyboard;
            // The value is clamped before rounding, so typed text outside the range cannot get
            // past the limits.
            int n = Mathf.RoundToInt(Mathf.Clamp(next, MinimapSettings.MinCoordsFontSize, MinimapSettings.MaxCoordsFontSize));
            if (n != MinimapSettings.CoordsFontSize)
            {
                MinimapSettings.CoordsFontSize = n;
                MinimapSettings.Touch();
                _pendingSave = true;
            }
        }

        private void SizeRow()
        {
            // The index is clamped to SizePresets before it is stored, in case the label count and
            // the preset count differ.
            int idx = Segmented("Size", MinimapSettings.SizeIndex, new[] { "Small", "Medium", "Large" });
            if (idx != MinimapSettings.SizeIndex)
            {
                MinimapSettings.SizeIndex = Mathf.Clamp(idx, 0, MinimapSettings.SizePresets.Length - 1);
                MinimapSettings.Touch();
                MinimapSettings.Save();
            }
        }

        private void PositionRow()
        {
            // The enum's integer values are used as button indices, so the label order maps
            // directly onto them.
            int cur = (int)MinimapSettings.Position;
            int next = Segmented("Position", cur, new[] { "Bottom right", "Top left", "Top center", "Top right" });
            if (next != cur)
            {
                MinimapSettings.Position = (MinimapSettings.MapPosition)next;
                MinimapSettings.Touch();
                MinimapSettings.Save();
            }
        }

        private void ShapeRow()
        {
            int cur = (int)MinimapSettings.Shape;
            int next = Segmented("Shape", cur, new[] { "Square", "Round" });
            if (next != cur)
            {
                // Any index other than 1 maps to 0.
                MinimapSettings.Shape = (MinimapSettings.MapShape)(next == 1 ? 1 : 0);
                MinimapSettings.Touch();
                MinimapSettings.Save();
            }
        }

        /// <summary>
        /// Highlights the current option and returns the clicked index, or current when nothing was
        /// clicked.
        /// </summary>
        private int Segmented(string label, int current, string[] options)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _lbl, GUILayout.Width(110f));
            int result = current;
            for (int i = 0; i < options.Length; i++)
            {
                Color prev = GUI.backgroundColor;
                if (i == current) GUI.backgroundColor = Accent;
                if (GUILayout.Button(options[i], _btn, GUILayout.MinWidth(110f), GUILayout.Height(32f))) result = i;
                GUI.backgroundColor = prev;
            }
            GUILayout.EndHorizontal();
            return result;
        }

        /// <summary>
        /// The key button toggles capture for its own row. Clicking the other row's button moves
        /// capture over to that row. Each click also queues a blur that drops focus from any number
        /// field.
        /// </summary>
        private void KeyRow(string label, Capture target, KeyCode cur)
        {
            bool cap = _capture == target;
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _lbl, GUILayout.Width(190f));
            Color prev = GUI.backgroundColor;
            if (cap) GUI.backgroundColor = Accent;
            if (GUILayout.Button(cap ? "press a key…" : KeyName(cur), _btn, GUILayout.Width(230f), GUILayout.Height(32f)))
            {
                _capture = cap ? Capture.None : target;
                _blurQueued = true;
            }
            GUI.backgroundColor = prev;
            // Clear stores KeyCode.None, which KeyName shows as "None", and cancels any capture in
            // progress.
            if (GUILayout.Button("Clear", _btnSmall, GUILayout.Width(74f), GUILayout.Height(32f)))
            {
                if (target == Capture.ZoomIn) MinimapSettings.ZoomInKey = KeyCode.None;
                else MinimapSettings.ZoomOutKey = KeyCode.None;
                MinimapSettings.Touch();
                MinimapSettings.Save();
                _capture = Capture.None;
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// A custom control: a press inside rect makes it the hot control, so drags keep updating
        /// even when the pointer leaves the rect. Any other event returns the value unchanged.
        /// </summary>
        private float Slider(string id, float value, float min, float max, float width)
        {
            Rect rect = GUILayoutUtility.GetRect(width, 30f, GUILayout.Width(width));
            int controlId = GUIUtility.GetControlID(FocusType.Passive, rect);
            Event e = Event.current;
            float pad = 8f;
            float trackX = rect.x + pad;
            // The minimum of 1 keeps ValueFromMouse from dividing by zero when the rect is
            // narrower than the padding.
            float trackW = Mathf.Max(1f, rect.width - 2f * pad);
            switch (e.GetTypeForControl(controlId))
            {
                case EventType.MouseDown:
                    if (rect.Contains(e.mousePosition))
                    {
                        GUIUtility.hotControl = controlId;
                        value = ValueFromMouse(e.mousePosition.x, trackX, trackW, min, max);
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == controlId)
                    {
                        value = ValueFromMouse(e.mousePosition.x, trackX, trackW, min, max);
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == controlId)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    // With min 0.2, max 1 and value 0.6, t = 0.5; on a 364-unit track the fill is
                    // 182 wide and the 10-wide thumb is centred at that point.
                    float t = Mathf.InverseLerp(min, max, value);
                    float cy = rect.y + rect.height * 0.5f;
                    Rect track = new Rect(trackX, cy - 3f, trackW, 6f);
                    FillRect(track, new Color(0.18f, 0.19f, 0.22f, 1f));
                    FillRect(new Rect(track.x, track.y, trackW * t, track.height), Accent);
                    FillRect(new Rect(track.x + trackW * t - 5f, cy - 11f, 10f, 22f), new Color(0.85f, 0.90f, 0.85f, 1f));
                    break;
            }
            return value;
        }

        private static float ValueFromMouse(float mouseX, float trackX, float trackW, float min, float max)
        {
            // With trackX 100, trackW 364 and mouse at 282, t = 0.5, and with min 0.2 and max 1
            // the result is 0.6. Clamp01 maps presses on the padding to min or max.
            float t = Mathf.Clamp01((mouseX - trackX) / trackW);
            return Mathf.Lerp(min, max, t);
        }

        /// <summary>
        /// Returns v unless an edit is committed during this call. Commits happen through a
        /// handed-over edit, Enter, or losing focus.
        /// </summary>
        private float NumberField(string id, float v, float min, float max, string fmt, float width)
        {
            string name = "uncnum_" + id;
            if (_commitField == name)
            {
                _commitField = null;
                // Applies text handed over when focus jumped from this field to another one on an
                // earlier pass.
                v = ParseCommit(_commitText, v, min, max);
            }
            bool editing = _editField == name;
            // Shows the raw typed text while editing, otherwise v formatted with the invariant
            // culture.
            string shown = editing ? _editText : v.ToString(fmt, CultureInfo.InvariantCulture);
            GUI.SetNextControlName(name);
            string typed = GUILayout.TextField(shown, _field, GUILayout.Width(width), GUILayout.Height(30f));
            if (GUI.GetNameOfFocusedControl() == name)
            {
                if (!editing)
                {
                    // Focus just arrived. If another field was still mid-edit, its text is passed
                    // on so that field commits it on its next call.
                    if (_editField != null) { _commitField = _editField; _commitText = _editText; }
                    _editField = name;
                    _editText = v.ToString(fmt, CultureInfo.InvariantCulture);
                }
                else
                {
                    _editText = typed;
                }
                Event e = Event.current;
                // Enter parses the typed text at once and ends the edit.
                if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
                {
                    v = ParseCommit(_editText, v, min, max);
                    _editField = null;
                    _blurQueued = true;  // focus is released on the next OnGUI pass
                    e.Use();
                }
            }
            else if (editing)
            {
                // Focus was lost by other means, such as a click that cleared it, so the typed
                // text is parsed and kept.
                _editField = null;
                v = ParseCommit(_editText, v, min, max);
            }
            return v;
        }

        private float ParseCommit(string text, float fallback, float min, float max)
        {
            // Trims the text and turns commas into dots before parsing with the invariant culture.
            // On failure it returns fallback and leaves _pendingSave untouched.
            if (!float.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                return fallback;
            // Marks a save after any successful parse, even when the value did not change. "1,5"
            // with range 0.2 to 1 gives 1.5, which is clamped to 1.
            _pendingSave = true;
            return Mathf.Clamp(parsed, min, max);
        }

        /// <summary>
        /// Gives readable labels for punctuation and numpad keys; every other key uses its enum
        /// name.
        /// </summary>
        private static string KeyName(KeyCode kc)
        {
            switch (kc)
            {
                case KeyCode.None: return "None";
                case KeyCode.KeypadPlus: return "Numpad +";
                case KeyCode.KeypadMinus: return "Numpad -";
                case KeyCode.KeypadMultiply: return "Numpad *";
                case KeyCode.KeypadDivide: return "Numpad /";
                case KeyCode.Equals: return "= (equals)";
                case KeyCode.Minus: return "- (minus)";
                case KeyCode.RightBracket: return "] (bracket)";
                case KeyCode.LeftBracket: return "[ (bracket)";
                case KeyCode.Period: return ". (period)";
                case KeyCode.Comma: return ", (comma)";
                case KeyCode.PageUp: return "Page Up";
                case KeyCode.PageDown: return "Page Down";
                default: return kc.ToString();
            }
        }

        /// <summary>
        /// Built once, on the first PollCapture call, and reused after that.
        /// </summary>
        private static KeyCode[] _bindable;
        private static KeyCode[] Bindable()
        {
            if (_bindable != null) return _bindable;
            // Enum values that share a number are added only once.
            HashSet<int> seen = new HashSet<int>();
            List<KeyCode> keys = new List<KeyCode>();
            foreach (KeyCode kc in Enum.GetValues(typeof(KeyCode)))
            {
                if (kc == KeyCode.None || kc == KeyCode.Escape) continue;
                string name = kc.ToString();
                // Mouse and joystick codes are skipped by name prefix, so only keyboard keys can
                // be bound.
                if (name.StartsWith("Mouse", StringComparison.Ordinal) ||
                    name.StartsWith("Joystick", StringComparison.Ordinal)) continue;
                if (seen.Add((int)kc)) keys.Add(kc);
            }
            _bindable = keys.ToArray();
            return _bindable;
        }

        // ------------------------------------------------------------------
        // IMGUI helpers
        // ------------------------------------------------------------------

        private static void Dim(Rect r, float a)
        {
            // Covers the rectangle with black at alpha a; 0.55 is used behind the panel.
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, a);
            GUI.DrawTexture(r, WhiteTex());
            GUI.color = prev;
        }

        private static void FillRect(Rect r, Color c)
        {
            // Tints the shared white texture through GUI.color and then restores the previous
            // colour.
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, WhiteTex());
            GUI.color = prev;
        }

        private static void FrameRect(Rect r, float t, Color c)
        {
            // Draws four strips of thickness t along the inside edges of r.
            FillRect(new Rect(r.x, r.y, r.width, t), c);
            FillRect(new Rect(r.x, r.yMax - t, r.width, t), c);
            FillRect(new Rect(r.x, r.y, t, r.height), c);
            FillRect(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        /// <summary>
        /// A 1x1 white texture shared by all the fill helpers and created the first time one is
        /// needed.
        /// </summary>
        private static Texture2D _white;
        private static Texture2D WhiteTex()
        {
            if (_white == null)
            {
                _white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }
            return _white;
        }

        private void EnsureStyles()
        {
            // Every style is derived from the active GUI.skin.
            if (_title != null) return;
            _title = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold };
            _title.normal.textColor = Color.white;
            _section = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
            _section.normal.textColor = new Color(0.55f, 0.82f, 0.62f);
            _lbl = new GUIStyle(GUI.skin.label) { fontSize = 17, alignment = TextAnchor.MiddleLeft, fixedHeight = 32f };
            _lbl.normal.textColor = new Color(0.90f, 0.95f, 1f);
            _hint = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleLeft, fixedHeight = 30f };
            _hint.normal.textColor = new Color(0.72f, 0.82f, 0.95f);
            _wrap = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true };
            _wrap.normal.textColor = new Color(0.68f, 0.76f, 0.88f);
            _stat = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            _stat.normal.textColor = Accent;
            _btn = new GUIStyle(GUI.skin.button) { fontSize = 16, padding = new RectOffset(8, 8, 6, 6) };
            _btnSmall = new GUIStyle(GUI.skin.button) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
            _field = new GUIStyle(GUI.skin.textField) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
        }
    }
}
