/*
 * Draws the uncover progress panel on the right edge of the screen, centred vertically. Static
 * calls (Show, SetPaused, SetProgress, Hide) write into the single Instance. Update eases _alpha
 * toward the requested visibility, and OnGUI paints the panel from those fields every frame while
 * _alpha is above zero. Sizes are base constants times a scale taken from screen height, and flat
 * colours come from one-pixel textures cached by Solid.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Uncover
{
    // Quiet in-game HUD: nothing is drawn unless uncover is running (or was just paused).
    // Drawn with OnGUI scaled to the screen so it reads at any resolution - no fixed pixels.
    [UnityEngine.Scripting.Preserve]
    public class UncoverHud : MonoBehaviour
    {
        /// <summary>
        /// These are sizes at a 1080-pixel-high screen, and OnGUI multiplies each one by the scale
        /// factor. At 1440 pixels the panel is therefore 352 by about 139.
        /// </summary>
        private const float BaseWidth = 264f;
        private const float BaseHeight = 104f;
        private const float BaseRightMargin = 24f;

        private static readonly Dictionary<int, Texture2D> _solidTex = new Dictionary<int, Texture2D>();
        private static readonly Color AccentRunning = new Color(0.35f, 0.85f, 0.45f, 1f);
        private static readonly Color AccentPaused = new Color(0.95f, 0.75f, 0.25f, 1f);

        /// <summary>
        /// _visible is the requested state and _alpha trails it in Update, so the panel keeps
        /// drawing while it fades out after Hide.
        /// </summary>
        private bool _visible;
        private bool _paused;
        private float _alpha;

        // Text shown while a run is paused.
        public const string DefaultPausedHint = "Paused — resume from the map (M)";
        /// <summary>
        /// This is static and writable so callers can replace the paused line. UncoverProcess
        /// resets it to the default whenever a run starts.
        /// </summary>
        public static string PausedHint = DefaultPausedHint;

        private string _title = "Uncovering Map";
        private int _done;
        private int _total;
        /// <summary>
        /// A negative value means no estimate yet, and FormatEta shows the estimating text for it.
        /// </summary>
        private float _etaSeconds = -1f;

        private GUIStyle _titleStyle;
        private GUIStyle _etaStyle;
        private GUIStyle _pctStyle;

        public static UncoverHud Instance { get; private set; }

        /// <summary>
        /// If no panel exists, AddComponent runs Awake at once, which sets Instance before this
        /// returns.
        /// </summary>
        public static void EnsureCreated()
        {
            if (Instance != null) return;
            var go = new GameObject("UncoverHud");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<UncoverHud>();
        }

        /// <summary>
        /// Zeroes the counters, sets the ETA to estimating and clears the pause, so nothing from an
        /// earlier run shows. The parameter shadows the field, hence the Instance prefix.
        /// </summary>
        public static void Show(string _title)
        {
            EnsureCreated();
            if (Instance == null) return;
            Instance._title = _title;
            Instance._done = 0;
            Instance._total = 0;
            Instance._etaSeconds = -1f;
            Instance._paused = false;
            Instance._visible = true;
        }

        /// <summary>
        /// Pausing also forces the panel visible. Resuming only swaps the title back and leaves
        /// visibility unchanged.
        /// </summary>
        public static void SetPaused(bool _paused)
        {
            if (Instance == null) return;
            Instance._paused = _paused;
            Instance._title = _paused ? "Uncover paused" : "Uncovering Map";
            if (_paused) Instance._visible = true;
        }

        public static void SetProgress(int _done, int _total, float _etaSeconds = -1f)
        {
            if (Instance == null) return;
            Instance._done = _done;
            Instance._total = _total;
            Instance._etaSeconds = _etaSeconds;
        }

        public static void Hide()
        {
            if (Instance != null) Instance._visible = false;
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Fades in at 6 per second (about a sixth of a second) and out at 2 (half a second). It
        /// uses unscaled time, so a zero time scale does not freeze the fade.
        /// </summary>
        private void Update()
        {
            float _target = _visible ? 1f : 0f;
            float _speed = _visible ? 6f : 2f;
            _alpha = Mathf.MoveTowards(_alpha, _target, _speed * Time.unscaledDeltaTime);
        }

        private void OnGUI()
        {
            if (_alpha <= 0.001f) return;
            EnsureStyles();

            // Size everything off the screen (relative to a 1080p baseline) so it reads at any
            // resolution.
            float s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.2f);
            // Because of the clamp, screens under 756 pixels high keep scale 0.7 and those above
            // 2376 stop at 2.2.
            float w = BaseWidth * s;
            float h = BaseHeight * s;
            float pad = 12f * s;

            float x = Screen.width - w - BaseRightMargin * s;
            float y = (Screen.height - h) * 0.5f;

            // The fraction stays 0 until a total is known. For example, 50 of 200 chunks gives
            // 0.25, a quarter-width fill and 25%.
            float frac = _total > 0 ? Mathf.Clamp01(_done / (float)_total) : 0f;
            int pct = Mathf.RoundToInt(frac * 100f);

            Color prev = GUI.color;
            // GUI.color tints every draw below, so one alpha fades panel, bar and text together.
            // The previous colour is restored at the end.
            GUI.color = new Color(1f, 1f, 1f, _alpha);

            Color accent = _paused ? AccentPaused : AccentRunning;

            // Panel background + left accent bar
            GUI.DrawTexture(new Rect(x, y, w, h), Solid(new Color(0.08f, 0.08f, 0.12f, 0.86f)));
            GUI.DrawTexture(new Rect(x, y, 3f * s, h), Solid(accent));

            // Title
            var titleRect = new Rect(x + pad, y + pad * 0.6f, w - pad * 2f, 22f * s);
            // Font sizes are reassigned every frame because the scale follows the current screen
            // height.
            _titleStyle.fontSize = Mathf.RoundToInt(15f * s);
            GUI.Label(titleRect, _title, _titleStyle);

            // ETA / paused status line
            var etaRect = new Rect(x + pad, titleRect.yMax, w - pad * 2f, 20f * s);
            _etaStyle.fontSize = Mathf.RoundToInt(15f * s);
            GUI.Label(etaRect, FormatEta(), _etaStyle);

            // Progress bar
            float barH = 16f * s;
            float barY = y + h - pad - barH;
            var barRect = new Rect(x + pad, barY, w - pad * 2f, barH);
            GUI.DrawTexture(barRect, Solid(new Color(0.18f, 0.18f, 0.22f, 1f)));
            GUI.DrawTexture(new Rect(barRect.x, barRect.y, barRect.width * frac, barRect.height), Solid(accent));
            DrawBorder(barRect, 1f * s, new Color(0f, 0f, 0f, 0.55f));

            // Percentage inside the bar
            _pctStyle.fontSize = Mathf.RoundToInt(12f * s);
            // Chunk counts appear only once a total is known.
            string pctText = _total > 0 ? $"{pct}%   ({_done:n0} / {_total:n0} chunks)" : $"{pct}%";
            GUI.Label(barRect, pctText, _pctStyle);

            GUI.color = prev;
        }

        private void EnsureStyles()
        {
            if (_titleStyle == null)
            {
                _titleStyle = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false
                };
                _titleStyle.normal.textColor = Color.white;
            }
            if (_etaStyle == null)
            {
                _etaStyle = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Normal,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false
                };
                _etaStyle.normal.textColor = new Color(0.78f, 0.85f, 0.95f);
            }
            if (_pctStyle == null)
            {
                _pctStyle = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false
                };
                _pctStyle.normal.textColor = Color.white;
            }
        }

        /// <summary>
        /// The paused hint takes priority over any ETA, and negative, NaN or infinite values show
        /// the estimating text. Otherwise 125.4 rounds to 125 and splits into "~2m 5s remaining";
        /// under a minute, only seconds are shown.
        /// </summary>
        private string FormatEta()
        {
            if (_paused) return PausedHint;
            if (_etaSeconds < 0f || float.IsNaN(_etaSeconds) || float.IsInfinity(_etaSeconds))
                return "Estimating time remaining…";
            int s = Mathf.Max(0, Mathf.RoundToInt(_etaSeconds));
            int m = s / 60;
            int sec = s % 60;
            string span = m > 0 ? $"{m}m {sec}s" : $"{sec}s";
            return $"~{span} remaining";
        }

        /// <summary>
        /// Draws four strips of thickness t along the inside of r's edges, so the border stays
        /// within the rectangle.
        /// </summary>
        private static void DrawBorder(Rect r, float t, Color c)
        {
            var tex = Solid(c);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, t), tex);
            GUI.DrawTexture(new Rect(r.x, r.yMax - t, r.width, t), tex);
            GUI.DrawTexture(new Rect(r.x, r.y, t, r.height), tex);
            GUI.DrawTexture(new Rect(r.xMax - t, r.y, t, r.height), tex);
        }

        /// <summary>
        /// Each channel, truncated to 0–255, fills one byte of the key, so colours closer than a
        /// 255th share a texture. A cached texture that Unity has destroyed compares equal to null
        /// and is rebuilt.
        /// </summary>
        internal static Texture2D Solid(Color c)
        {
            int key = ((int)(c.r * 255f) << 24) | ((int)(c.g * 255f) << 16) | ((int)(c.b * 255f) << 8) | (int)(c.a * 255f);
            if (_solidTex.TryGetValue(key, out var tex) && tex != null) return tex;
            tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.SetPixel(0, 0, c);
            tex.Apply();
            _solidTex[key] = tex;
            return tex;
        }
    }
}
