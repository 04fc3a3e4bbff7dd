/*
 * Keeps one persistent minimap object that fades in and out each frame and resamples the shared
 * terrain texture into a 224×224 display texture. OnGUI then draws that texture with a frame,
 * markers, a player arrow, cardinal letters, coordinates and an info bar. Update first finds a
 * view center, clamped to the world extent where possible, and lets MinimapTexture refresh around
 * it. It recomposes the display only when a quantized view key changes, and at most about 30 times
 * a second. The composed terrain and every on-screen projection read the same stored
 * _viewCenterX/_viewCenterZ and camera yaw, so markers and letters line up with the terrain.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Uncover
{
    /// <summary>
    /// Persistent minimap widget: terrain from the shared <see cref="MinimapTexture"/> plus compass markers.
    ///
    /// Renders in OnGUI. Composes a fixed 224px world view into a round or square texture. When rotation
    /// is on, the view turns with the camera. The four cardinals sit around the rim.
    /// </summary>
    [UnityEngine.Scripting.PreserveAttribute]
    public sealed class MinimapWidget : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still refers to that component;
        /// EnsureCreated checks it so a second widget is not built.
        /// </summary>
        public static MinimapWidget Instance { get; private set; }

        /// <summary>
        /// Cap on markers gathered per repaint across nav objects and all map object types; every
        /// collection loop stops as soon as the list holds this many.
        /// </summary>
        private const int MaxMarkers = 50;
        /// <summary>
        /// Side length in texels of the composed display texture; the on-screen size comes from
        /// settings, and GUI.DrawTexture stretches this square to fit.
        /// </summary>
        private const int CompositeDim = 224;
        /// <summary>
        /// Margins in 1080p pixels, multiplied by the screen scale in ComputeWidgetRect; the right
        /// margin also serves as the left margin for TopLeft.
        /// </summary>
        private const float BaseRightMargin = 18f;
        private const float BaseBottomMargin = 15f;

        /// <summary>
        /// Reused on each repaint: CollectMarkers clears and refills it, and it is preallocated to
        /// MaxMarkers.
        /// </summary>
        private readonly List<MarkerDraw> _markers = new List<MarkerDraw>(MaxMarkers);
        /// <summary>
        /// Only successful lookups are stored, so a name that fails to resolve is looked up again
        /// on every draw.
        /// </summary>
        private readonly Dictionary<string, SpriteRef> _spriteCache = new Dictionary<string, SpriteRef>();

        private readonly MinimapTexture _source = new MinimapTexture();
        /// <summary>
        /// Created together with _displayPixels by EnsureDisplay; _displayPixels is the CPU buffer
        /// uploaded to it after each Compose.
        /// </summary>
        private Texture2D _display;
        private Color32[] _displayPixels;
        /// <summary>
        /// Key of the last composed view. The MinValue and -1 starts differ from any real bucket or
        /// stamp, and a null _display forces the first rebuild anyway.
        /// </summary>
        private int _lastBlockX = int.MinValue;
        private int _lastBlockZ = int.MinValue;
        private int _lastHeadingBucket = int.MinValue;
        private int _lastViewSpanBucket = int.MinValue;
        private bool _lastRotate;
        private int _lastShape = -1;
        private int _lastContentStamp = -1;
        /// <summary>
        /// Fade level between 0 and 1, stepped in Update; DrawAlpha multiplies it by the opacity
        /// setting for every draw.
        /// </summary>
        private float _alpha;
        private bool _visibleNow;
        /// <summary>
        /// World X/Z the composed texture is centered on; Update writes it, and Compose and
        /// WorldToWidget read it.
        /// </summary>
        private float _viewCenterX;
        private float _viewCenterZ;
        /// <summary>
        /// Unscaled time before which no rebuild runs, even if the key is dirty.
        /// </summary>
        private float _nextRebuildTime;
        /// <summary>
        /// Styles are built lazily inside OnGUI code paths, where GUI.skin can be read; font sizes
        /// are reset on each draw to follow the scale.
        /// </summary>
        private GUIStyle _coordStyle;
        private GUIStyle _infoStyle;
        private GUIStyle _cardinalStyle;

        private float DrawAlpha { get { return _alpha * MinimapSettings.Opacity; } }

        // Map object types shown as markers on the minimap.
        private static readonly EnumMapObjectType[] CompassMapObjectTypes =
        {
            EnumMapObjectType.POI,
            EnumMapObjectType.Waypoint,
            EnumMapObjectType.Trader,
            EnumMapObjectType.Vendor,
            EnumMapObjectType.Schematic,
            EnumMapObjectType.Entrance,
            EnumMapObjectType.LandClaim,
            EnumMapObjectType.Bedroll,
            EnumMapObjectType.Party,
            EnumMapObjectType.DewCollector,
            EnumMapObjectType.Vehicle,
            EnumMapObjectType.Sleeper
        };

        /// <summary>
        /// Returns at once when Instance is already set; otherwise it builds an object that
        /// survives scene loads, and Awake on the new component sets Instance.
        /// </summary>
        public static void EnsureCreated()
        {
            if (Instance != null) return;
            GameObject go = new GameObject("UncoverMinimap");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<MinimapWidget>();
        }

        private void Awake() { Instance = this; }

        /// <summary>
        /// Releases the terrain source and the display texture; Instance is cleared only if it
        /// still points here.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            _source.Destroy();
            if (_display != null)
            {
                UnityEngine.Object.Destroy(_display);
                _display = null;
            }
        }

        private void Update()
        {
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPrimaryPlayer();
            EntityPlayerLocal player = ui != null ? ui.entityPlayer : null;

            // These HUD helpers run every frame before the visibility test, so they also run while
            // the map is hidden.
            HudStatBarShift.Sync(ui != null ? ui.xui : null);
            HudLayout.Apply(ui);

            // Visible when enabled and the local player is alive, and either the settings dialog
            // is open, or the HUD is on with the compass window open and the in-game menu closed.
            _visibleNow = MinimapSettings.Enabled && player != null && !player.IsDead() &&
                          (MinimapSettingsDialog.IsOpen ||
                           (ui.windowManager != null && ui.windowManager.IsHUDEnabled() &&
                            ui.windowManager.IsWindowOpen("compass") && !ui.windowManager.IsWindowOpen("ingameMenu")));

            // Fade-in takes 1/8 s and fade-out 1/4 s: from 0 the step is 8×dt, reaching 1 after
            // 0.125 s. Unscaled time keeps the fade moving when the time scale is 0.
            float target = _visibleNow ? 1f : 0f;
            float step = (_visibleNow ? 8f : 4f) * Time.unscaledDeltaTime;
            _alpha = Mathf.MoveTowards(_alpha, target, step);

            // While hidden, only the alpha keeps changing; OnGUI keeps drawing the last composed
            // display until the fade reaches zero.
            if (!_visibleNow || player == null) return;

            PollZoomKeys();

            Vector2 viewCenter = ComputeViewCenter(player);
            _viewCenterX = viewCenter.x;
            _viewCenterZ = viewCenter.y;

            // When the source update returns false, the display is not rebuilt this frame.
            if (!_source.Update(player, _viewCenterX, _viewCenterZ)) return;
            MaybeRebuildDisplay(player);
        }

        /// <summary>
        /// Returns the player's X/Z, pushed inward so the view stays inside the world extent where
        /// it fits; without a world or extent, the raw position is used.
        /// </summary>
        private Vector2 ComputeViewCenter(EntityPlayerLocal _player)
        {
            Vector3 p = _player.GetPosition();
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (w == null || !w.GetWorldExtent(out Vector3i min, out Vector3i max))
                return new Vector2(p.x, p.z);

            float halfView = MinimapSettings.ViewSpan * 0.5f;
            float halfExtent = halfView;
            // A square view turned by theta reaches halfView·(|cos|+|sin|) along each axis, so at
            // 45° with ViewSpan 200 the half extent grows from 100 to about 141. A round view
            // reaches halfView in every direction.
            if (MinimapSettings.Shape != MinimapSettings.MapShape.Round)
            {
                float theta = (MinimapSettings.Rotate && _player.playerCamera != null)
                    ? _player.playerCamera.transform.eulerAngles.y * Mathf.Deg2Rad
                    : 0f;
                halfExtent = halfView * (Mathf.Abs(Mathf.Cos(theta)) + Mathf.Abs(Mathf.Sin(theta)));
            }

            return new Vector2(
                ClampAxis(p.x, min.x, max.x, halfExtent),
                ClampAxis(p.z, min.z, max.z, halfExtent));
        }

        /// <summary>
        /// Keeps [p−half, p+half] inside [min, max]; e.g. min 0, max 1000, half 100 clamps p 50 to
        /// 100 and p 990 to 900. When the world is narrower than the view (lo ≥ hi), it centers on
        /// the world midpoint.
        /// </summary>
        private static float ClampAxis(float _p, float _min, float _max, float _halfExt)
        {
            float lo = _min + _halfExt;
            float hi = _max - _halfExt;
            return lo >= hi ? (_min + _max) * 0.5f : Mathf.Clamp(_p, lo, hi);
        }

        /// <summary>
        /// GetKeyDown gives one zoom step per press; KeyCode.None disables a binding, and settings
        /// are saved only when a step happened.
        /// </summary>
        private void PollZoomKeys()
        {
            bool changed = false;
            if (MinimapSettings.ZoomInKey != KeyCode.None && Input.GetKeyDown(MinimapSettings.ZoomInKey))
            { MinimapSettings.ZoomIn(); changed = true; }
            if (MinimapSettings.ZoomOutKey != KeyCode.None && Input.GetKeyDown(MinimapSettings.ZoomOutKey))
            { MinimapSettings.ZoomOut(); changed = true; }
            if (changed) MinimapSettings.Save();
        }

        /// <summary>
        /// Rebuilds only when the key changes: the block under the view center, heading in 2°
        /// buckets (always 0 without rotation), ViewSpan rounded, shape, rotate flag and the source
        /// content stamp. For example, headings 179.2 and 180.9 both round to bucket 90, so no
        /// rebuild happens.
        /// </summary>
        private void MaybeRebuildDisplay(EntityPlayerLocal _player)
        {
            int blockX = Mathf.FloorToInt(_viewCenterX);
            int blockZ = Mathf.FloorToInt(_viewCenterZ);
            float headingDeg = _player.playerCamera != null ? _player.playerCamera.transform.eulerAngles.y : 0f;
            bool rotate = MinimapSettings.Rotate;
            int headingBucket = rotate ? Mathf.RoundToInt(headingDeg / 2f) : 0;
            int viewSpanBucket = Mathf.RoundToInt(MinimapSettings.ViewSpan);
            int shape = (int)MinimapSettings.Shape;
            int contentStamp = _source.ContentStamp;
            bool dirty = _display == null || blockX != _lastBlockX || blockZ != _lastBlockZ ||
                         headingBucket != _lastHeadingBucket || viewSpanBucket != _lastViewSpanBucket ||
                         rotate != _lastRotate || shape != _lastShape || contentStamp != _lastContentStamp;

            // Throttles to about 30 rebuilds a second; a change inside the interval is not
            // recorded, so it still reads as dirty on a later frame.
            float now = Time.unscaledTime;
            const float minRebuildInterval = 1f / 30f;
            if (!dirty || now < _nextRebuildTime) return;
            _nextRebuildTime = now + minRebuildInterval;

            // The key is stored only when a rebuild actually runs.
            _lastBlockX = blockX;
            _lastBlockZ = blockZ;
            _lastHeadingBucket = headingBucket;
            _lastViewSpanBucket = viewSpanBucket;
            _lastRotate = rotate;
            _lastShape = shape;
            _lastContentStamp = contentStamp;

            // Passes the unrounded center and heading, so the buckets decide only when to redraw,
            // not what is drawn.
            Compose(_viewCenterX, _viewCenterZ, rotate ? headingDeg : 0f,
                MinimapSettings.ViewSpan, shape == (int)MinimapSettings.MapShape.Round);
        }

        /// <summary>
        /// Inverse mapping: for each output texel, its offset from the center is scaled to world
        /// units, rotated by the heading, and looked up in the nearest source texel. The shape mask
        /// gives a one-texel soft edge.
        /// </summary>
        private void Compose(float _centerX, float _centerZ, float _headingDeg, float _viewSpan, bool _round)
        {
            EnsureDisplay();
            Color32[] srcPixels = _source.Pixels;
            // With no source pixels yet, the display keeps its previous contents.
            if (srcPixels == null) return;

            // _source.Pixels is WindowSpan × WindowSpan texels, row-major by Z.
            const int S = MinimapTexture.WindowSpan;
            int originX = _source.OriginX, originZ = _source.OriginZ, bpt = _source.BlocksPerTexel;
            float c = CompositeDim * 0.5f;   // = 112, dead center
            // ViewSpan 224 gives one world block per output texel; 448 gives two.
            float worldPerOut = _viewSpan / CompositeDim;
            float theta = _headingDeg * Mathf.Deg2Rad;
            float cos = Mathf.Cos(theta), sin = Mathf.Sin(theta);
            // Alpha is radius minus distance, clamped, so it falls from 1 to 0 across the last
            // texel; a texel at distance 110.5 gets 0.5.
            float radius = c - 1f;

            // Out-of-world fill: nearly opaque dark, not transparent, so an unsurveyed corner reads as
            // "unexplored" rather than as a hole in the widget.
            Color32 darkFill = new Color32(26, 30, 27, 235);
            Color32 transparent = new Color32(0, 0, 0, 0);

            for (int outY = 0; outY < CompositeDim; outY++)
            {
                float dy = outY + 0.5f - c;
                int dstRow = outY * CompositeDim;
                for (int outX = 0; outX < CompositeDim; outX++)
                {
                    float dx = outX + 0.5f - c;

                    float alpha;
                    if (_round)
                    {
                        float r = Mathf.Sqrt(dx * dx + dy * dy);
                        alpha = Mathf.Clamp01(radius - r);
                    }
                    else
                    {
                        // Uses the larger axis distance, so the square gets the same one-texel
                        // falloff along its four edges.
                        alpha = Mathf.Clamp01(radius - Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)));
                    }
                    if (alpha <= 0f) { _displayPixels[dstRow + outX] = transparent; continue; }

                    float worldDx = dx * worldPerOut, worldDy = dy * worldPerOut;
                    // Rotates the output offset into world axes; with theta 0, outY grows with
                    // world Z, and since Unity textures store row 0 at the bottom, north is drawn
                    // up. WorldToWidget applies the inverse rotation.
                    float worldX = worldDx * cos + worldDy * sin;
                    float worldZ = -worldDx * sin + worldDy * cos;
                    // Source index is (world − origin) / BlocksPerTexel, rounded; with origin 1000
                    // and 2 blocks per texel, world 1010 maps to texel 5.
                    int texelX = Mathf.RoundToInt((_centerX + worldX - originX) / bpt);
                    int texelZ = Mathf.RoundToInt((_centerZ + worldZ - originZ) / bpt);

                    // Texels outside the source window and fully transparent source texels both
                    // get darkFill; any nonzero source alpha becomes opaque.
                    Color32 picked = darkFill;
                    if (texelX >= 0 && texelX < S && texelZ >= 0 && texelZ < S)
                    {
                        Color32 src = srcPixels[texelZ * S + texelX];
                        if (src.a > 0) picked = new Color32(src.r, src.g, src.b, 255);
                    }
                    // Final alpha is the picked alpha times the edge mask: darkFill's 235 at mask
                    // 0.5 gives 117.
                    byte outA = (byte)(picked.a * alpha);
                    _displayPixels[dstRow + outX] = new Color32(picked.r, picked.g, picked.b, outA);
                }
            }

            // Apply(false) uploads without generating mipmaps, matching the texture created
            // without them.
            _display.SetPixels32(_displayPixels);
            _display.Apply(false);
        }

        private void EnsureDisplay()
        {
            if (_display != null) return;
            _display = new Texture2D(CompositeDim, CompositeDim, TextureFormat.RGBA32, false);
            _display.name = "Uncover.minimapDisplay";
            // Clamp keeps bilinear filtering at the edges from sampling the opposite side.
            _display.wrapMode = TextureWrapMode.Clamp;
            _display.filterMode = FilterMode.Bilinear;
            _displayPixels = new Color32[CompositeDim * CompositeDim];
        }

        private void OnGUI()
        {
            if (_alpha <= 0.001f || _display == null) return;
            bool dlgOpen = MinimapSettingsDialog.IsOpen;
            // Unity GUI draws lower depth on top, so -10 puts the widget in front while the
            // settings dialog is open.
            GUI.depth = dlgOpen ? -10 : 0;
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPrimaryPlayer();
            EntityPlayerLocal player = ui != null ? ui.entityPlayer : null;

            // Scale is relative to 1080 rows, clamped: 720p gives 0.667, raised to 0.7; 2160p
            // gives 2.0.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.2f);
            float size = MinimapSettings.SizePixels * scale;
            Rect rect = ComputeWidgetRect(scale, size);
            bool round = MinimapSettings.Shape == MinimapSettings.MapShape.Round;

            Color prev = GUI.color;

            GUI.color = new Color(1f, 1f, 1f, DrawAlpha);
            GUI.DrawTexture(rect, _display);
            GUI.DrawTexture(rect, round ? MinimapArt.RingFrame() : MinimapArt.SquareFrame());

            if (player != null)
            {
                // With rotation on, the same camera yaw turns the terrain, markers and cardinal
                // letters, while the arrow stays upright.
                float iconRad = (MinimapSettings.Rotate && player.playerCamera != null)
                    ? player.playerCamera.transform.eulerAngles.y * Mathf.Deg2Rad
                    : 0f;

                Vector3 worldPos = player.GetPosition();
                // The arrow follows the player's projected position, which leaves the center when
                // the view is clamped at the world edge.
                Vector2 playerWidgetPos = WorldToWidget(rect, worldPos.x, worldPos.z, iconRad);
                // Draw order sets stacking: markers, then the arrow over them, then letters,
                // coordinates and the info bar.
                DrawMarkers(rect, scale, round, player, ui != null ? ui.xui : null, iconRad);
                DrawPlayerArrow(rect, round, player, playerWidgetPos);
                DrawCompassDirections(rect, scale, round, iconRad);
                DrawCoords(rect, scale, player);
                DrawInfoBar(rect, scale, player);
            }

            GUI.color = prev;
        }

        private static bool IsTopPosition { get { return MinimapSettings.Position != MinimapSettings.MapPosition.BottomRight; } }

        /// <summary>
        /// The three top positions use TopMargin; the default branch is bottom-right and also lifts
        /// the map by ExternalBottomReservePx.
        /// </summary>
        private static Rect ComputeWidgetRect(float _scale, float _sizePx)
        {
            float x, y;
            switch (MinimapSettings.Position)
            {
                case MinimapSettings.MapPosition.TopLeft:
                    x = BaseRightMargin * _scale;
                    y = TopMargin(_scale);
                    break;
                case MinimapSettings.MapPosition.TopCenter:
                    x = (Screen.width - _sizePx) * 0.5f;
                    y = TopMargin(_scale);
                    break;
                case MinimapSettings.MapPosition.TopRight:
                    x = Screen.width - _sizePx - BaseRightMargin * _scale;
                    y = TopMargin(_scale);
                    break;
                default:
                    x = Screen.width - _sizePx - BaseRightMargin * _scale;
                    y = Screen.height - _sizePx - BaseBottomMargin * _scale - MinimapSettings.ExternalBottomReservePx;
                    break;
            }
            return new Rect(x, y, _sizePx, _sizePx);
        }

        private static float TopMargin(float _scale)
        {
            float m = 14f;
            // TopCenter without the info bar near the map gets 48 px instead of 14 at scale 1.
            if (MinimapSettings.Position == MinimapSettings.MapPosition.TopCenter && !MinimapSettings.InfoNearMap)
                m = 48f;
            return m * _scale;
        }

        // Height of the coords line when drawn outside the map (above or below), else 0.
        private static float CoordsOutsideHeight(float _scale)
        {
            if (!MinimapSettings.CoordsShow || MinimapSettings.CoordsInside) return 0f;
            // The +10 is the coords line height (font + 8) plus its 2 px gap, so the info bar
            // clears the coordinates exactly.
            return (MinimapSettings.CoordsFontSize + 10f) * _scale;
        }


        // Status strip centred above the map (or below it when the map sits at the top).
        private void DrawInfoBar(Rect _rect, float _scale, EntityPlayerLocal _player)
        {
            if (!MinimapSettings.InfoNearMap) return;
            string plain, rich;
            if (!HudLayout.TryGetInfoText(_player, DrawAlpha, out plain, out rich)) return;
            if (_infoStyle == null) _infoStyle = new GUIStyle(GUI.skin.label)
                { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false };
            _infoStyle.fontSize = Mathf.RoundToInt(19f * _scale);
            float barH = 26f * _scale;
            float coordsH = CoordsOutsideHeight(_scale);
            // Goes on the side away from the screen edge, beyond the coords line: at the top with
            // font 14 and scale 1, coordsH is 24 and the bar starts at yMax + 26.
            float barY = IsTopPosition ? _rect.yMax + coordsH + 2f * _scale : _rect.y - coordsH - barH - 2f * _scale;
            // Centered on the map and at least 320 scaled pixels wide, so unwrapped text has room.
            float barW = Mathf.Max(_rect.width * 1.8f, 320f * _scale);
            Rect barRect = new Rect(_rect.center.x - barW * 0.5f, barY, barW, barH);
            // Dark drop shadow from the plain text, then the rich text on top. The text colours
            // carry DrawAlpha, so GUI.color stays white here.
            Color prevColor = GUI.color;
            GUI.color = Color.white;
            // The shadow draws the plain string with rich text off, so its colour comes only from
            // textColor.
            _infoStyle.richText = false;
            _infoStyle.normal.textColor = new Color(0f, 0f, 0f, 0.85f * DrawAlpha);
            GUI.Label(new Rect(barRect.x + 1.5f, barRect.y + 1.5f, barRect.width, barRect.height), plain, _infoStyle);
            _infoStyle.richText = true;
            _infoStyle.normal.textColor = new Color(0.95f, 0.97f, 0.92f, DrawAlpha);
            GUI.Label(barRect, rich, _infoStyle);
            GUI.color = prevColor;
        }

        private void DrawPlayerArrow(Rect _rect, bool _round, EntityPlayerLocal _player, Vector2 _playerPos)
        {
            float angle = 0f;
            // The arrow turns with the yaw only when the map does not rotate; in rotate mode the
            // terrain turns instead and the arrow points up.
            if (!MinimapSettings.Rotate && _player.playerCamera != null)
                angle = _player.playerCamera.transform.eulerAngles.y;
            float arrowSize = _rect.width * 0.14f;
            Vector2 pivot = _playerPos;
            Rect arrowRect = new Rect(pivot.x - arrowSize * 0.5f, pivot.y - arrowSize * 0.5f, arrowSize, arrowSize);
            Matrix4x4 prevMatrix = GUI.matrix;
            // RotateAroundPivot changes GUI.matrix, so prevMatrix is restored afterwards to keep
            // later draws unrotated.
            GUIUtility.RotateAroundPivot(angle, pivot);
            Color prevColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.55f * DrawAlpha);
            GUI.DrawTexture(new Rect(arrowRect.x + 1f, arrowRect.y + 1f, arrowRect.width, arrowRect.height), MinimapArt.Arrow());
            GUI.color = new Color(1f, 0.95f, 0.55f, DrawAlpha);
            GUI.DrawTexture(arrowRect, MinimapArt.Arrow());
            GUI.color = prevColor;
            GUI.matrix = prevMatrix;
        }

        // Coords line: above or below the map, or inside it when CoordsInside.
        private void DrawCoords(Rect _rect, float _scale, EntityPlayerLocal _player)
        {
            if (!MinimapSettings.CoordsShow) return;
            if (_coordStyle == null) _coordStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, wordWrap = false };
            _coordStyle.fontSize = Mathf.RoundToInt(MinimapSettings.CoordsFontSize * _scale);
            Vector3 pos = _player.GetPosition();
            // Shows X and Z rounded to whole blocks.
            string txt = string.Format("{0}, {1}", Mathf.RoundToInt(pos.x), Mathf.RoundToInt(pos.z));
            float lineH = (MinimapSettings.CoordsFontSize + 8f) * _scale;
            Rect coordsRect;
            if (MinimapSettings.CoordsInside)
            {
                // Inside the map near its lower edge, text left-aligned; outline for readability.
                _coordStyle.alignment = TextAnchor.MiddleLeft;
                // The frame border is taken as 3.5% of the width, the same factor used for the
                // marker and letter margins.
                float nBar = _rect.width * 0.035f;
                float inset = nBar + 6f * _scale;
                float yN = _rect.yMax - nBar - 9f * _scale;
                coordsRect = new Rect(_rect.x + inset, yN - lineH * 0.5f, _rect.width - 2f * inset, lineH);
            }
            else
            {
                _coordStyle.alignment = TextAnchor.MiddleCenter;
                float cw = _rect.width * 1.6f;
                // Below the map when it sits at the top, above it otherwise.
                float cy = IsTopPosition ? _rect.yMax + 2f * _scale : _rect.y - lineH - 2f * _scale;
                coordsRect = new Rect(_rect.center.x - cw * 0.5f, cy, cw, lineH);
            }
            DrawTextOutlined(coordsRect, txt, _coordStyle, new Color(0.95f, 0.97f, 0.92f), Color.black, Mathf.Max(1.5f, 2f * _scale));
        }

        // ---- markers ----------------------------

        private struct MarkerDraw { public float WorldX; public float WorldZ; public string Sprite; public Color Color; }

        private void DrawMarkers(Rect _rect, float _scale, bool _round, EntityPlayerLocal _player, XUi _xui, float _rad)
        {
            // OnGUI runs for several event types per frame; limiting marker work to Repaint
            // collects and draws them once per frame.
            if (_xui == null || Event.current == null || Event.current.type != EventType.Repaint) return;

            CollectMarkers(_player);
            if (_markers.Count == 0) return;

            Vector2 center = _rect.center;
            float halfWidget = _rect.width * 0.5f;
            float iconMargin = _rect.width * 0.035f;
            float iconSize = Mathf.Clamp(_rect.width * 0.11f, 14f, 40f);
            float radial = halfWidget - iconMargin * 0.5f;
            Color prevColor = GUI.color;

            for (int i = 0; i < _markers.Count; i++)
            {
                MarkerDraw m = _markers[i];
                Vector2 off = WorldToWidget(_rect, m.WorldX, m.WorldZ, _rad) - center;
                // A marker outside the visible disc or square is pinned to the rim along its
                // direction, so distant targets still show at the edge.
                if (!(_round ? off.magnitude <= radial : Mathf.Abs(off.x) <= radial && Mathf.Abs(off.y) <= radial))
                    off = ClampToBorder(off, _round, radial);
                DrawSprite(_xui, m.Sprite, center + off, iconSize, m.Color);
            }
            GUI.color = prevColor;
        }

        /// <summary>
        /// Order decides what survives the cap: nav objects first, then map objects in
        /// CompassMapObjectTypes order, then buried trash when that game stat is on.
        /// </summary>
        private void CollectMarkers(EntityPlayerLocal _player)
        {
            _markers.Clear();

            Vector3 pp = _player.GetPosition();
            if (NavObjectManager.HasInstance)
            {
                List<NavObject> navs = NavObjectManager.Instance.NavObjectList;
                for (int n = 0; n < navs.Count && _markers.Count < MaxMarkers; n++)
                {
                    NavObject nav = navs[n];
                    if (nav.hiddenOnCompass || !nav.IsValid()) continue;
                    NavObjectCompassSettings cs = nav.CurrentCompassSettings;
                    if (cs == null) continue;
                    Vector3 navPos = nav.GetPosition();
                    // Adds Origin.position to the nav position before it is compared with the
                    // player position and stored as a marker.
                    float wx = navPos.x + Origin.position.x;
                    float wz = navPos.z + Origin.position.z;
                    // Distance is on the XZ plane only; MinDistance hides nearby objects, and a
                    // maximum of -1 means no upper limit.
                    float mapDist = new Vector2(wx - pp.x, wz - pp.z).magnitude;
                    if (mapDist < cs.MinDistance) continue;
                    float mx = nav.GetMaxDistance(cs, _player);
                    if (mx != -1f && mapDist > mx) continue;
                    string spr = nav.GetSpriteName(cs);
                    if (string.IsNullOrEmpty(spr)) continue;
                    Color col = nav.UseOverrideColor ? nav.OverrideColor : cs.Color;
                    _markers.Add(new MarkerDraw { WorldX = wx, WorldZ = wz, Sprite = spr, Color = col });
                }
            }

            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (w == null) return;
            for (int t = 0; t < CompassMapObjectTypes.Length && _markers.Count < MaxMarkers; t++)
                CollectMapObjects(w, CompassMapObjectTypes[t]);

            if (GameStats.GetBool(EnumGameStats.IsOpenMapWithBuriedTrash))
                CollectMapObjects(w, EnumMapObjectType.BuriedTrash);
        }

        /// <summary>
        /// Calls RefreshData before IsOnCompass, falls back to the map icon when no compass icon
        /// exists, and stores positions as returned.
        /// </summary>
        private void CollectMapObjects(World _world, EnumMapObjectType _type)
        {
            List<MapObject> objs = _world.GetObjectOnMapList(_type);
            if (objs == null) return;
            for (int i = 0; i < objs.Count && _markers.Count < MaxMarkers; i++)
            {
                MapObject mo = objs[i];
                mo.RefreshData();
                if (!mo.IsOnCompass()) continue;
                string spr = mo.GetCompassIcon();
                if (string.IsNullOrEmpty(spr)) spr = mo.GetMapIcon();
                if (string.IsNullOrEmpty(spr)) continue;
                Vector3 p = mo.GetPosition();
                _markers.Add(new MarkerDraw { WorldX = p.x, WorldZ = p.z, Sprite = spr, Color = mo.GetMapIconColor() });
            }
        }

        // Resolved sprites are cached by name.
        private struct SpriteRef { public INGUIAtlas Atlas; public UISpriteData Sprite; }

        private void DrawSprite(XUi _xui, string _sprite, Vector2 _pos, float _size, Color _color)
        {
            SpriteRef sref;
            if (!ResolveSprite(_xui, _sprite, out sref)) return;
            Texture tex = sref.Atlas.texture;
            if (tex == null) return;
            float tw = tex.width, th = tex.height;
            if (tw <= 0 || th <= 0) return;
            // Sprite y counts from the atlas top while texture coordinates count from the bottom:
            // a 64-px sprite at y 0 in a 1024-px atlas gives uv.y = 1 − 64/1024 = 0.9375.
            Rect uv = new Rect(sref.Sprite.x / tw, 1f - (sref.Sprite.y + sref.Sprite.height) / th,
                sref.Sprite.width / tw, sref.Sprite.height / th);
            Rect dr = new Rect(_pos.x - _size * 0.5f, _pos.y - _size * 0.5f, _size, _size);
            // A half-black copy 1 px down-right acts as a shadow before the tinted icon.
            GUI.color = new Color(0f, 0f, 0f, 0.5f * DrawAlpha);
            GUI.DrawTextureWithTexCoords(new Rect(dr.x + 1f, dr.y + 1f, dr.width, dr.height), tex, uv);
            Color tint = _color; tint.a *= DrawAlpha;
            GUI.color = tint;
            GUI.DrawTextureWithTexCoords(dr, tex, uv);
        }

        private bool ResolveSprite(XUi _xui, string _sprite, out SpriteRef _ref)
        {
            // A cache hit always holds a resolved atlas and sprite, because only those entries are
            // stored.
            if (_spriteCache.TryGetValue(_sprite, out _ref)) return _ref.Atlas != null && _ref.Sprite != null;
            INGUIAtlas atlas = _xui.GetAtlasByName("UIAtlas", _sprite);
            UISpriteData s = atlas != null ? atlas.GetSprite(_sprite) : null;
            _ref = new SpriteRef { Atlas = atlas, Sprite = s };
            if (atlas != null && s != null) { _spriteCache[_sprite] = _ref; return true; }
            return false;
        }

        // ---------- compass directions around the rim ----------

        private void DrawCompassDirections(Rect _rect, float _scale, bool _round, float _rad)
        {
            EnsureCardinalStyle(_scale);
            float cos = Mathf.Cos(_rad), sin = Mathf.Sin(_rad);
            Vector2 center = _rect.center;
            float halfWidget = _rect.width * 0.5f;
            float iconMargin = _rect.width * 0.035f;
            // Letters sit inside the rim by the icon margin plus 9 scaled pixels.
            float limit = halfWidget - iconMargin - 9f * _scale;     // inset so letters aren't clipped at the art's hole
            DrawCardinal("N", 0f, 1f, cos, sin, center, limit, _round, new Color(1f, 0.55f, 0.42f), _scale); // north accent
            DrawCardinal("E", 1f, 0f, cos, sin, center, limit, _round, Color.white, _scale);
            DrawCardinal("S", 0f, -1f, cos, sin, center, limit, _round, Color.white, _scale);
            DrawCardinal("W", -1f, 0f, cos, sin, center, limit, _round, Color.white, _scale);
        }

        private void DrawCardinal(string _label, float _east, float _north, float _cos, float _sin,
            Vector2 _center, float _limit, bool _round, Color _color, float _scale)
        {
            // Rotates the unit direction by the yaw and flips Y for screen space. At 45° north
            // becomes (−0.707, −0.707), and on a square map ClampToBorder pushes it to the
            // top-left corner.
            float rx = _east * _cos - _north * _sin;
            float ry = _east * _sin + _north * _cos;
            Vector2 off = ClampToBorder(new Vector2(rx, -ry), _round, _limit);
            float px = 24f * _scale;
            Rect r = new Rect(_center.x + off.x - px * 0.5f, _center.y + off.y - px * 0.5f, px, px);
            DrawTextOutlined(r, _label, _cardinalStyle, _color, Color.black, Mathf.Max(1f, _scale));
        }

        private void EnsureCardinalStyle(float _scale)
        {
            if (_cardinalStyle == null)
                _cardinalStyle = new GUIStyle(GUI.skin.label)
                    { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false };
            // Font size follows the screen scale.
            _cardinalStyle.fontSize = Mathf.RoundToInt(15f * _scale);
        }

        private Vector2 WorldToWidget(Rect _rect, float _worldX, float _worldZ, float _rad)
        {
            // Pixels per world block is width / ViewSpan, with ViewSpan at least 1; with width 256
            // and ViewSpan 512, a point 100 blocks east at yaw 0 lands 50 px right of center.
            float mapPxPerWorld = _rect.width / Mathf.Max(1f, MinimapSettings.ViewSpan);
            float dx = _worldX - _viewCenterX;
            float dz = _worldZ - _viewCenterZ;
            float cos = Mathf.Cos(_rad), sin = Mathf.Sin(_rad);
            float rx = dx * cos - dz * sin;
            float rz = dx * sin + dz * cos;
            return new Vector2(_rect.center.x + rx * mapPxPerWorld, _rect.center.y - rz * mapPxPerWorld);
        }

        /// <summary>
        /// Scales any nonzero offset out to the rim: length _limit on a circle, or larger axis
        /// equal to _limit on a square. It is used both to pin markers and to place letters, and
        /// near-zero input returns zero instead of dividing.
        /// </summary>
        private static Vector2 ClampToBorder(Vector2 _off, bool _round, float _limit)
        {
            if (_round)
            {
                float m = _off.magnitude;
                return m < 1e-3f ? Vector2.zero : _off * (_limit / m);
            }
            float ax = Mathf.Max(Mathf.Abs(_off.x), Mathf.Abs(_off.y));
            return ax < 1e-3f ? Vector2.zero : _off * (_limit / ax);
        }

        // 8-direction outline so text stays readable on bright ground.
        private void DrawTextOutlined(Rect _rect, string _text, GUIStyle _style, Color _textColor, Color _outlineColor, float _px)
        {
            // Eight copies offset by _px in the outline colour, then the text on top; GUI.color
            // carries the fade alpha, and the style's textColor is left set to _textColor.
            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, DrawAlpha);
            _style.normal.textColor = _outlineColor;
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dy == 0) continue;
                    GUI.Label(new Rect(_rect.x + dx * _px, _rect.y + dy * _px, _rect.width, _rect.height), _text, _style);
                }
            }
            _style.normal.textColor = _textColor;
            GUI.Label(_rect, _text, _style);
            GUI.color = prev;
        }
    }
}
