/*
 * Boots the mod: applies Harmony patches, arms a stall probe, hooks world and player events, and
 * creates the HUD and minimap UI. StallProbe wraps selected engine methods with timing prefix and
 * postfix patches. Its per-frame Update reports those timings whenever a frame gap exceeds a
 * threshold, and a watchdog thread logs the main thread's stack during longer freezes.
 * UncoverClient turns status updates from the server into HUD changes, tooltips, map saves and
 * minimap refreshes, and is reset when a world shuts down.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using UnityEngine.Scripting;

namespace Uncover
{
    [Preserve]
    public class ModApi : IModApi
    {
        public void InitMod(Mod _modInstance)
        {
            // PatchAll applies the attribute-declared patches in this assembly; StallProbe.Install
            // then adds its timing patches through the same Harmony instance.
            Harmony harmony = new Harmony("com.nortezo.uncover");
            harmony.PatchAll(typeof(ModApi).Assembly);
            StallProbe.Install(harmony);

            AppDomain.CurrentDomain.AssemblyResolve += ResolveModAssembly;

            // Fires when a world closes (quit-to-menu, new game).
            ModEvents.WorldShuttingDown.RegisterHandler(UncoverProcess.OnWorldShuttingDown);
            ModEvents.WorldShuttingDown.RegisterHandler(UncoverRemoteJobs.OnWorldShuttingDown);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDownClient);
            ModEvents.PlayerDisconnected.RegisterHandler(UncoverRemoteJobs.OnPlayerDisconnected);
            ModEvents.PlayerSpawnedInWorld.RegisterHandler(UncoverRemoteJobs.OnPlayerSpawned);

            UncoverHud.EnsureCreated();
            UncoverMapButton.EnsureCreated();
            MinimapSettings.Load();
            MinimapWidget.EnsureCreated();
            MinimapSettingsDialog.EnsureCreated();

            Log.Out("[Uncover] Loaded. Type \"uncover\" in the console (F1) to reveal the whole map; the map (M) can now zoom out to show the entire world.");
        }

        private static void OnWorldShuttingDownClient(ref ModEvents.SWorldShuttingDownData _data)
        {
            // Clear client state so the next world starts clean.
            UncoverClient.Reset();
        }

        // Resolves requests for this mod's own assembly by name.
        private static Assembly ResolveModAssembly(object _sender, ResolveEventArgs _args)
        {
            Assembly self = typeof(ModApi).Assembly;
            // Compares simple names only, so a request for any version of this assembly gets the
            // loaded copy; other names return null.
            if (new AssemblyName(_args.Name).Name != self.GetName().Name)
                return null;
            return self;
        }
    }
    // ---------------------------------------------------------------------
    // Stall probe - times a handful of chunk-display methods and reports
    // them whenever a main-thread frame gap exceeds ReportFrameSeconds.
    //
    // A 1-second watchdog thread also runs, because Update stops running
    // exactly during the stalls this exists to explain; it logs the main
    // thread's stack when the heartbeat goes quiet.
    // ---------------------------------------------------------------------
    [Preserve]
    public sealed class StallProbe : UnityEngine.MonoBehaviour
    {
        // Per-method accumulators, updated on the main thread only.
        private sealed class Acc
        {
            /// <summary>
            /// label is "Type.Method"; ticks and calls sum elapsed time and call count since the
            /// last reset.
            /// </summary>
            public string label;
            public long ticks;
            public int calls;
        }

        /// <summary>
        /// ByMethod lets the single shared postfix find the accumulator for whichever patched
        /// method just returned; All keeps report order, which is patch order.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<System.Reflection.MethodBase, Acc> ByMethod
            = new System.Collections.Generic.Dictionary<System.Reflection.MethodBase, Acc>();
        private static readonly System.Collections.Generic.List<Acc> All = new System.Collections.Generic.List<Acc>();

        // Frame gaps longer than this earn a report line.
        private const double ReportFrameSeconds = 0.25;

        // Main thread pets this every Update frame.
        private static long _heartbeat;
        /// <summary>
        /// Cleared in OnDestroy to stop the watchdog loop.
        /// </summary>
        private static volatile bool _alive;
        private const double WatchdogSeconds = 1.0;

        /// <summary>
        /// Zero until the first Update, which therefore skips gap measurement.
        /// </summary>
        private long _lastUpdate;
        private int _lastGcCount;
        private long _lastHeapBytes;

        /// <summary>
        /// Captured in Install; the watchdog suspends this thread to read its stack.
        /// </summary>
        private static Thread _mainThread;

        public static void Install(Harmony _harmony)
        {
            // The thread that calls Install is recorded as the one to sample.
            _mainThread = Thread.CurrentThread;
            // Seeds the heartbeat so the watchdog does not measure from zero and report a stall
            // before the first Update.
            Interlocked.Exchange(ref _heartbeat, Stopwatch.GetTimestamp());

            // A null argument list lets AccessTools pick the method by name alone.
            PatchTarget(_harmony, typeof(ChunkManager), "CopyChunksToUnity", null);
            PatchTarget(_harmony, typeof(ChunkManager), "BakeMeshAssign", null);
            PatchTarget(_harmony, typeof(Chunk), "OnDisplay", new Type[] { typeof(World), typeof(UnityEngine.Transform), typeof(ChunkCluster) });
            PatchTarget(_harmony, typeof(Chunk), "OnDisplayBlockEntities", new Type[] { typeof(World), typeof(UnityEngine.Transform), typeof(ChunkCluster) });
            PatchTarget(_harmony, typeof(Origin), "DoReposition", new Type[] { typeof(UnityEngine.Vector3) });
            PatchTarget(_harmony, typeof(ChunkCluster), "OnChunkDisplayed", null);
            PatchTarget(_harmony, typeof(MinimapWidget), "Update", null);

            // The host object survives scene loads, so Update keeps beating across world changes.
            UnityEngine.GameObject probeHost = new UnityEngine.GameObject("UncoverStallProbe");
            UnityEngine.Object.DontDestroyOnLoad(probeHost);
            probeHost.AddComponent<StallProbe>();

            _alive = true;
            Thread watchdog = new Thread(WatchdogLoop) { IsBackground = true, Name = "UncoverStallProbe" };
            watchdog.Start();

            Log.Out("[Uncover][Probe] Stall probe armed ({0} methods timed).", All.Count);
        }

        private static void PatchTarget(Harmony _harmony, Type _type, string _method, Type[] _args)
        {
            try
            {
                MethodBase target = AccessTools.Method(_type, _method, _args);
                if (target == null)
                {
                    Log.Warning("[Uncover][Probe] {0}.{1} not found; skipping.", _type.Name, _method);
                    return;
                }
                Acc acc = new Acc { label = _type.Name + "." + _method };
                // The accumulator is registered before patching, so a method whose Patch call
                // throws still appears in All, with zero time.
                ByMethod[target] = acc;
                All.Add(acc);
                _harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(StallProbe), "TimerPrefix"),
                    postfix: new HarmonyMethod(typeof(StallProbe), "TimerPostfix"));
            }
            catch (Exception ex)
            {
                Log.Warning("[Uncover][Probe] Failed to patch {0}.{1}: {2}", _type.Name, _method, ex.Message);
            }
        }

        /// <summary>
        /// Harmony passes __state from this prefix to the postfix, giving each call its own start
        /// timestamp.
        /// </summary>
        public static void TimerPrefix(out long __state)
        {
            __state = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// __originalMethod is the patched method and serves as the lookup key; methods without an
        /// accumulator are ignored.
        /// </summary>
        public static void TimerPostfix(MethodBase __originalMethod, long __state)
        {
            Acc acc;
            if (ByMethod.TryGetValue(__originalMethod, out acc))
            {
                acc.ticks += Stopwatch.GetTimestamp() - __state;
                acc.calls++;
            }
        }

        private void Update()
        {
            long now = Stopwatch.GetTimestamp();
            // Interlocked because the watchdog reads the value from another thread, and a plain
            // 64-bit write need not be atomic on every platform.
            Interlocked.Exchange(ref _heartbeat, now);
            // Generation-0 collection count and heap size are sampled every frame so a report
            // shows only the change across the gap.
            int gcCount = GC.CollectionCount(0);
            long heapBytes = GC.GetTotalMemory(false);
            if (_lastUpdate != 0L)
            {
                double gap = (now - _lastUpdate) / (double)Stopwatch.Frequency;
                // Example: a frame 0.4s after the previous one exceeds 0.25s and logs; a 0.02s
                // frame only resets the counters.
                if (gap > ReportFrameSeconds)
                {
                    // Accumulators span the whole gap, not one frame.
                    Log.Out("[Uncover][Probe] Main-thread stall {0:0.00}s; GCs during gap: {1}, heap {2:+0.0;-0.0}MB; {3}",
                        gap, gcCount - _lastGcCount, (heapBytes - _lastHeapBytes) / (1024.0 * 1024.0), ReportAndReset());
                    _lastGcCount = gcCount;
                    _lastHeapBytes = heapBytes;
                    // Restart timing after the report so writing it is not counted in the next gap.
                    _lastUpdate = Stopwatch.GetTimestamp();
                    return;
                }
            }
            // Normal frame: drop what it accumulated so a report covers only the stalled frame.
            foreach (Acc acc in All)
            {
                acc.ticks = 0L;
                acc.calls = 0;
            }
            _lastGcCount = gcCount;
            _lastHeapBytes = heapBytes;
            _lastUpdate = now;
        }

        private static string ReportAndReset()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("inside timed methods: ");
            bool any = false;
            foreach (Acc acc in All)
            {
                double innerSeconds = acc.ticks / (double)Stopwatch.Frequency;
                // Methods under 5 ms in total are left out of the line.
                if (innerSeconds >= 0.005)
                {
                    if (any) sb.Append(", ");
                    sb.AppendFormat("{0}={1:0.000}s/{2}x", acc.label, innerSeconds, acc.calls);
                    any = true;
                }
                // Cleared unconditionally so nothing carries into the next gap.
                acc.ticks = 0L;
                acc.calls = 0;
            }
            if (!any)
                sb.Append("none >5ms (stall is elsewhere)");
            return sb.ToString();
        }

        private void OnDestroy()
        {
            // The watchdog sees this at its next wake-up and exits.
            _alive = false;
        }

        private static void WatchdogLoop()
        {
            bool capturedThisStall = false;
            while (_alive)
            {
                // Polls four times a second; idle is the seconds since the last heartbeat.
                Thread.Sleep(250);
                double idle = (Stopwatch.GetTimestamp() - Interlocked.Read(ref _heartbeat)) / (double)Stopwatch.Frequency;
                // Logs once per stall. Example: idle 1.2s logs, 1.7s on the next poll stays quiet,
                // and an idle under 0.5s rearms it.
                if (idle > WatchdogSeconds)
                {
                    if (!capturedThisStall)
                    {
                        capturedThisStall = true;
                        string stack = TryCaptureMainThreadStack();
                        Log.Out("[Uncover][Probe] Main thread unresponsive for {0:0.0}s (still stalled){1}",
                            idle, stack != null ? "; stack:\n" + stack : "; stack capture unsupported");
                    }
                }
                else if (idle < WatchdogSeconds * 0.5)
                {
                    capturedThisStall = false; // rearm once the main thread breathes
                }
            }
        }

        // Suspend / StackTrace(Thread, bool) / Resume, resolved via reflection
        // so a runtime without these members degrades to the one-line
        // "unsupported" above instead of killing the watchdog.
        private static string TryCaptureMainThreadStack()
        {
            try
            {
                // Looked up by exact public instance signatures; a missing member yields null
                // rather than an exception.
                MethodInfo suspend = typeof(Thread).GetMethod("Suspend", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                MethodInfo resume = typeof(Thread).GetMethod("Resume", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                ConstructorInfo stackCtor = typeof(StackTrace).GetConstructor(new Type[] { typeof(Thread), typeof(bool) });
                if (suspend == null || resume == null || stackCtor == null)
                    return null;
                // Resumed in finally so a failing stack capture never leaves the main thread
                // suspended.
                suspend.Invoke(_mainThread, null);
                try
                {
                    return stackCtor.Invoke(new object[] { _mainThread, false }).ToString();
                }
                finally
                {
                    resume.Invoke(_mainThread, null);
                }
            }
            catch
            {
                // Any exception during lookup, suspend or capture is reported as unsupported.
                return null;
            }
        }
    }

    // Client-side handling of uncover status sent by the server.
    public static class UncoverClient
    {
        /// <summary>
        /// Hint shown while the server reports Paused; HideHud and Reset put back the default.
        /// </summary>
        private const string KitPausedHint = "Paused — use the Map Uncover Kit to resume";
        private static bool _hudUp;
        /// <summary>
        /// Last non-refused state; EnsureHud reads it before ApplyStatus overwrites it, so a state
        /// change re-shows the HUD with the new title.
        /// </summary>
        private static UncoverRemoteState _lastState;

        public static UncoverRemoteState LastState { get { return _lastState; } }

        // Applies a server-reported state to the local HUD and shows its message as a tooltip.
        public static void ApplyStatus(
            UncoverRemoteState _state,
            int _done,
            int _total,
            float _eta,
            bool _checkpoint,
            string _message)
        {
            // States with no case here, such as Refused, leave the HUD as it is.
            switch (_state)
            {
                case UncoverRemoteState.Running:
                    EnsureHud("Uncovering Map", _state);
                    UncoverHud.SetPaused(false);
                    // Progress is only set for a positive total; the ETA is passed while running,
                    // -1 while resyncing or paused, and 0 on completion.
                    if (_total > 0)
                        UncoverHud.SetProgress(_done, _total, _eta);
                    break;
                case UncoverRemoteState.Resyncing:
                    EnsureHud("Receiving Map", _state);
                    if (_total > 0)
                        UncoverHud.SetProgress(_done, _total, -1f);
                    break;
                case UncoverRemoteState.Paused:
                    EnsureHud("Uncover paused", _state);
                    UncoverHud.PausedHint = KitPausedHint;
                    UncoverHud.SetPaused(true);
                    if (_total > 0)
                        UncoverHud.SetProgress(_done, _total, -1f);
                    RefreshViews();
                    break;
                case UncoverRemoteState.Queued:
                    HideHud();
                    break;
                case UncoverRemoteState.Done:
                    // Fills the bar before hiding, and only if the HUD was showing.
                    if (_hudUp && _total > 0)
                        UncoverHud.SetProgress(_total, _total, 0f);
                    HideHud();
                    RefreshViews();
                    break;
                case UncoverRemoteState.Idle:
                    HideHud();
                    break;
            }

            // A refusal does not replace the last known state.
            if (_state != UncoverRemoteState.Refused)
                _lastState = _state;

            // A checkpoint saves the local map database; Paused and Done already refreshed views
            // above, so only Running refreshes here.
            if (_checkpoint)
            {
                FlushLocalMapDb();
                if (_state == UncoverRemoteState.Running)
                    RefreshViews();
            }

            if (!string.IsNullOrEmpty(_message))
            {
                // A tooltip needs a local player; the message is logged either way.
                EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();
                if (player != null)
                    GameManager.ShowTooltip(player, _message, false, false, 0f);
                Log.Out("[Uncover] " + _message);
            }
        }

        public static void Reset()
        {
            // Hides the HUD if shown, returns to Idle and restores the default paused hint.
            if (_hudUp)
                UncoverHud.Hide();
            _hudUp = false;
            _lastState = UncoverRemoteState.Idle;
            UncoverHud.PausedHint = UncoverHud.DefaultPausedHint;
        }

        private static void EnsureHud(string _title, UncoverRemoteState _state)
        {
            // Shows the HUD when it is hidden or when the state differs from the previous one, so
            // a switch from Running to Paused retitles it.
            if (!_hudUp || _lastState != _state)
            {
                UncoverHud.Show(_title);
                _hudUp = true;
            }
        }

        private static void HideHud()
        {
            if (_hudUp)
            {
                UncoverHud.Hide();
                _hudUp = false;
            }
            // The hint is reset even when the HUD was already hidden.
            UncoverHud.PausedHint = UncoverHud.DefaultPausedHint;
        }

        // Saves the local player's map database in the background.
        private static void FlushLocalMapDb()
        {
            GameManager gm = GameManager.Instance;
            IMapChunkDatabase db = gm?.World?.GetPrimaryPlayer()?.ChunkObserver?.mapDatabase;
            // Skips saving when there is no map database, no persistent local player, or saving is
            // turned off.
            if (db == null || gm.persistentLocalPlayer == null || !GameManager.bSavingActive)
                return;
            // Queues db.SaveAsync on ThreadManager with the local player data directory and the
            // player's combined id.
            ThreadManager.AddSingleTask(
                db.SaveAsync,
                new IMapChunkDatabase.DirectoryPlayerId(
                    GameIO.GetPlayerDataLocalDir(),
                    gm.persistentLocalPlayer.PrimaryId.CombinedString),
                null,
                true);
        }

        private static void RefreshViews()
        {
            // Invalidates the map overviews and bumps the minimap dirty stamp, so each
            // MinimapTexture schedules a full render on its next Update.
            MapZoomPatches.InvalidateOverviews();
            MinimapTexture.MarkDirty();
        }
    }
}
