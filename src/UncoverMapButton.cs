/*
 * Shows a scaled control panel over the map screen and turns clicks into UncoverProcess calls on
 * the host, or into a kit use on a client. EnsureCreated makes one persistent object whose Awake
 * registers it as Instance. OnGUI then handles each GUI event: it reads the run state once, sizes
 * the backdrop from the number of rows that state produces, and lays the buttons out inside it.
 * Any message a host action returns is shown as a tooltip after the area closes.
 */
using UnityEngine;

namespace Uncover
{
    // The map button: a small panel at the top-left of the screen, drawn with OnGUI only while the
    // map window (M) is open. It starts, pauses, resumes or discards the reveal and opens the
    // minimap settings. On a client it sends the kit's toggle request to the server.
    [UnityEngine.Scripting.Preserve]
    public class UncoverMapButton : MonoBehaviour
    {
        private const float BaseWidth = 300f;
        private const float BaseButtonHeight = 32f;
        private const float BaseMargin = 24f;

        private GUIStyle _btnStyle;

        public static UncoverMapButton Instance { get; private set; }

        /// <summary>
        /// Does nothing while an instance is registered; otherwise the new component's Awake sets
        /// Instance, and DontDestroyOnLoad keeps the object across scene loads.
        /// </summary>
        public static void EnsureCreated()
        {
            if (Instance != null) return;
            var go = new GameObject("UncoverMapButton");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<UncoverMapButton>();
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            // Cleared only when this is the registered instance, so destroying a second copy does
            // not drop the live one.
            if (Instance == this) Instance = null;
        }

        private void OnGUI()
        {
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPrimaryPlayer();
            EntityPlayerLocal player = ui != null ? ui.entityPlayer : null;
            if (player == null || ui.windowManager == null || !ui.windowManager.IsWindowOpen("map")) return;
            var cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (cm == null) return;
            EnsureStyles();

            // The state is read once per pass, so a click that changes it cannot change the
            // buttons between this pass's layout and its drawing.
            bool host = cm.IsServer;
            bool running = host && UncoverProcess.IsRunning;
            // These flags are only read on the host; on a client all three stay false, so only the
            // toggle and settings rows are drawn.
            bool progress = host && !running && (UncoverProcess.PausedInSession || UncoverProcess.HasSavedProgress);
            bool blocked = host && !running && UncoverProcess.SaveLimitBlocksRun(out long _, out long _);
            int rows = 2;
            // Two rows are always drawn: the main button and Minimap settings. Progress adds
            // Discard plus Start over, and blocked replaces Start over. For example, progress
            // without a block gives Resume, Start over, Discard and settings, which is 4 rows;
            // progress with a block gives 3.
            if (progress) rows += blocked ? 1 : 2;

            // Scales to a 1080-pixel screen height; at 1440 pixels s is about 1.33, so the panel
            // is 400 wide and buttons about 43 high. The clamp bounds s to 0.7..2.2.
            float s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.2f);
            float pad = 10f * s;
            float bh = BaseButtonHeight * s;
            // The height matches what Button takes per row (bh plus a 4*s gap) plus the padding
            // above and below; at s = 1 with two rows that is 2 * 36 + 20 = 92.
            var area = new Rect(BaseMargin * s, BaseMargin * s, BaseWidth * s, rows * (bh + 4f * s) + pad * 2f);
            GUI.DrawTexture(area, UncoverHud.Solid(new Color(0.08f, 0.08f, 0.12f, 0.86f)));
            _btnStyle.fontSize = Mathf.RoundToInt(15f * s);

            GUILayout.BeginArea(new Rect(area.x + pad, area.y + pad, area.width - pad * 2f, area.height - pad * 2f));
            string message = null;
            if (!host)
            {
                if (Button(ClientLabel(UncoverClient.LastState), bh))
                    ItemActionUncoverMapKit.Use(player, UncoverRequest.Toggle);
            }
            else if (running)
            {
                if (Button("Pause uncover", bh)) UncoverProcess.Pause(out message);
            }
            else if (blocked)
            {
                // The limit would refuse the run, so the one start choice offers to lift it first.
                if (Button("Disable Save Data Limit and uncover", bh))
                {
                    UncoverProcess.DisableSaveDataLimit();
                    // Once the limit is lifted, existing progress is continued; otherwise a fresh
                    // run starts.
                    if (progress) UncoverProcess.Resume(out message);
                    else UncoverProcess.StartFresh(out message);
                }
            }
            else if (progress)
            {
                if (Button($"Resume uncover ({UncoverProcess.SavedPercent}%)", bh)) UncoverProcess.Resume(out message);
                if (Button("Start over", bh)) UncoverProcess.StartFresh(out message);
            }
            else if (Button("Uncover map", bh))
            {
                UncoverProcess.StartFresh(out message);
            }

            // Offered beside whichever start choice is shown; it can only appear on the host,
            // since progress requires host.
            if (progress && Button("Discard progress", bh))
            {
                UncoverProcess.DiscardProgress();
                message = "Uncover progress discarded.";
            }
            if (Button("Minimap settings", bh))
                MinimapSettingsDialog.Toggle();
            GUILayout.EndArea();

            // Shown after EndArea, at most once per pass, and only for host actions that set a
            // message.
            if (!string.IsNullOrEmpty(message))
                GameManager.ShowTooltip(player, message, false, false, 0f);
        }

        private static string ClientLabel(UncoverRemoteState _state)
        {
            switch (_state)
            {
                case UncoverRemoteState.Running:
                // Resyncing and Queued count as a run in progress, so the client is offered a
                // pause.
                case UncoverRemoteState.Resyncing:
                case UncoverRemoteState.Queued:
                    return "Pause uncover";
                case UncoverRemoteState.Paused:
                    return "Resume uncover";
                default:
                    return "Uncover map";
            }
        }

        private bool Button(string _text, float _height)
        {
            bool clicked = GUILayout.Button(_text, _btnStyle, GUILayout.Height(_height));
            // _height / BaseButtonHeight is the scale s, so the gap is 4*s, the same gap the area
            // height assumes.
            GUILayout.Space(4f * _height / BaseButtonHeight);
            return clicked;
        }

        private void EnsureStyles()
        {
            // Built on first use inside OnGUI, since Unity's GUI.skin may only be used there; the
            // font size is then reset every pass from the scale.
            if (_btnStyle == null)
                _btnStyle = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
        }
    }
}
