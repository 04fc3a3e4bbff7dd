/*
 * Runs a full-map reveal on the local client. TryBegin checks for a world, a local map database,
 * no run already active and room under the save data limit. StartInternal then builds an
 * UncoverVisitor whose per-chunk callbacks write map colours, update the HUD and log progress.
 * Each finished tile may trigger a checkpoint, and completion deletes the snapshot. Pause, Stop
 * and world shutdown each save a checkpoint and drop the visitor and database, which are shared
 * static state that is only set while a run is active. The saved snapshot is cached per save path,
 * so HUD and menu queries normally avoid disk reads.
 */
using System;
using UnityEngine;

namespace Uncover
{
    public static class UncoverProcess
    {
        // Flush the host's map database (and refresh the resume snapshot) at most once per this many
        // finished *tiles* — never per chunk.
        private const int TilesPerCheckpoint = 8;

        private static UncoverVisitor _visitor;
        private static IMapChunkDatabase _mapDb;
        private static double _elapsedBefore;
        private static int _tilesSinceCheckpoint;

        // Cached so saved progress can be shown without touching disk; keyed by the save path so
        // another world never reuses it.
        private static UncoverProgressData _cachedProgress;
        private static string _cachedPath;
        private static bool _cacheValid;

        /// <summary>
        /// This is the only source of truth for a running reveal: a visitor exists and reports
        /// itself running.
        /// </summary>
        public static bool IsRunning => _visitor != null && _visitor.IsRunning;
        public static bool PausedInSession { get; private set; }

        /// <summary>Progress snapshot for the CURRENT world, or null if there is none.</summary>
        public static UncoverProgressData SavedProgress
        {
            // Reloads when the cache is stale or the save path has changed, and caches a null
            // result as well, so a world without a snapshot is not read again on every query.
            get
            {
                string path = UncoverProgressStore.CurrentPath();
                if (!_cacheValid || _cachedPath != path)
                {
                    _cachedProgress = UncoverProgressStore.Load();
                    _cachedPath = path;
                    _cacheValid = true;
                }
                return _cachedProgress;
            }
        }

        /// <summary>
        /// Returns false during a run even when a snapshot exists.
        /// </summary>
        public static bool HasSavedProgress => !IsRunning && SavedProgress != null;
        public static int SavedPercent => SavedProgress?.Percent ?? 0;

        /// <summary>
        /// TryBegin runs before the delete, so a refused start keeps the old snapshot.
        /// StartInternal checks again before building the visitor.
        /// </summary>
        public static bool StartFresh(out string _message)
        {
            if (!TryBegin(out World _, out IMapChunkDatabase _, out _message))
                return false;
            DeleteProgressFile();
            return StartInternal(0, 0.0, out _message);
        }

        public static bool Resume(out string _message)
        {
            if (!TryBegin(out World _world, out IMapChunkDatabase _, out _message))
                return false;

            var progress = SavedProgress;
            // With no valid snapshot, resuming falls back to a fresh start.
            if (progress == null)
                return StartFresh(out _message);

            _world.GetWorldExtent(out Vector3i _ws, out Vector3i _we);
            // The snapshot stores the world rectangle, and any mismatch on one of the four edges
            // discards it rather than resuming into wrong tile indices.
            if (progress.worldMinX != _ws.x || progress.worldMinZ != _ws.z ||
                progress.worldMaxX != _we.x || progress.worldMaxZ != _we.z)
            {
                Log.Warning("[Uncover] Saved uncover progress is for a different world rect; starting over.");
                DeleteProgressFile();
                return StartInternal(0, 0.0, out _message);
            }

            return StartInternal(progress.nextTile, progress.elapsedSeconds, out _message);
        }

        public static bool Pause(out string _message)
        {
            if (!IsRunning)
            {
                _message = "uncover is not running.";
                return false;
            }
            // The checkpoint must come before the visitor is cleared, because WriteCheckpoint
            // returns early when _visitor is null.
            WriteCheckpoint(flushMapDb: true);
            _visitor.Stop();
            // The percent is read before the visitor reference is dropped.
            int pct = Percent(_visitor.ChunksDone, _visitor.TotalChunks);
            _visitor = null;
            _mapDb = null;
            // Unlike Stop, pause keeps the HUD up in its paused state and marks the session as
            // paused.
            PausedInSession = true;
            UncoverHud.SetPaused(true);
            MapZoomPatches.InvalidateOverviews();
            MinimapTexture.MarkDirty();
            _message = $"uncover paused at {pct}% — progress saved. Resume from the map (M) or with \"uncover resume\".";
            Log.Out("[Uncover] " + _message);
            return true;
        }

        public static bool Stop(out string _message)
        {
            if (!IsRunning)
            {
                _message = "uncover is not running.";
                return false;
            }
            WriteCheckpoint(flushMapDb: true);
            _visitor.Stop();
            int pct = Percent(_visitor.ChunksDone, _visitor.TotalChunks);
            _visitor = null;
            _mapDb = null;
            PausedInSession = false;
            UncoverHud.Hide();
            MapZoomPatches.InvalidateOverviews();
            MinimapTexture.MarkDirty();
            _message = $"uncover stopped at {pct}% — progress saved. \"uncover resume\" continues, \"uncover new\" starts over.";
            return true;
        }

        public static void DiscardProgress()
        {
            DeleteProgressFile();
            PausedInSession = false;
            UncoverHud.Hide();
        }

        /// <summary>
        /// Here the checkpoint is written without calling SaveLocalPlayerData. The cache is
        /// invalidated because the next world has a different save path.
        /// </summary>
        public static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData _data)
        {
            if (IsRunning)
            {
                WriteCheckpoint(flushMapDb: false);
                _visitor.Stop();
                Log.Out("[Uncover] World shutting down mid-uncover; progress saved for resume.");
            }
            _visitor = null;
            _mapDb = null;
            PausedInSession = false;
            _cacheValid = false;
            UncoverHud.Hide();
        }

        private static bool TryBegin(out World _world, out IMapChunkDatabase _db, out string _message)
        {
            _db = null;
            GameManager gm = GameManager.Instance;
            _world = gm != null ? gm.World : null;

            if (_world == null)
            {
                _message = "No world is loaded — join or start a game first.";
                return false;
            }
            if (GameManager.IsDedicatedServer)
            {
                _message = "The dedicated server has no map of its own to uncover. Players uncover their own map with the Map Uncover Kit item (or an admin can type \"uncover\" in their own client console).";
                return false;
            }
            EntityPlayerLocal _player = _world.GetPrimaryPlayer();
            _db = _player != null && _player.ChunkObserver != null ? _player.ChunkObserver.mapDatabase : null;
            if (_db == null)
            {
                _message = "Local player map database isn't ready yet — spawn into the world and try again.";
                return false;
            }
            if (IsRunning)
            {
                _message = "uncover is already running.";
                return false;
            }

            // This check runs last, so its message appears only when everything else would allow a
            // start.
            if (SaveLimitBlocksRun(out long _limit, out long _need))
            {
                // The limit is shown in MiB and the need in GiB, each using 1024-based divisors.
                _message =
                    $"uncover refused: the Save Data Limit is {_limit / (1024 * 1024):n0} MB, but " +
                    $"generating the whole map needs roughly {_need / (float)(1024 * 1024 * 1024):0.0} GB. " +
                    "With the cap in place the game deletes freshly generated chunks to make room and " +
                    "eventually hangs. Disable the limit (console: \"sg SaveDataLimit -1\", or the map " +
                    "button offers to do it for you), then run uncover again.";
                return false;
            }

            _message = null;
            return true;
        }

        /// <summary>True when the data cap is on and this world's area at 20 KiB/chunk won't fit.</summary>
        public static bool SaveLimitBlocksRun(out long _limitBytes, out long _neededBytes)
        {
            _limitBytes = SaveDataLimit.GetLimitFromPref();
            _neededBytes = 0;

            World _world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (_limitBytes < 0 || _world == null)
                return false; // no cap, or no world to size against

            _world.GetWorldExtent(out Vector3i _ws, out Vector3i _we);
            long _chunks = (long)((_we.x - _ws.x) / 16 + 1) * ((_we.z - _ws.z) / 16 + 1);
            _neededBytes = _chunks * 20L * 1024L; // 20 KiB per chunk
            return _limitBytes < _neededBytes;
        }

        /// <summary>Turns the cap off in the saved pref.</summary>
        public static void DisableSaveDataLimit()
        {
            SaveDataLimit.SetLimitToPref(-1);
            Log.Out("[Uncover] Save Data Limit disabled (it was blocking a full map reveal).");
        }

        /// <summary>
        /// The caller's elapsed time is stored in the static field named the same way, hence the
        /// class prefix. Any paused hint from a previous run is reset.
        /// </summary>
        private static bool StartInternal(int _fromTile, double _elapsedBefore, out string _message)
        {
            if (!TryBegin(out World _world, out IMapChunkDatabase _db, out _message))
                return false;

            _world.GetWorldExtent(out Vector3i _ws, out Vector3i _we);
            _mapDb = _db;
            UncoverProcess._elapsedBefore = _elapsedBefore;
            _tilesSinceCheckpoint = 0;
            PausedInSession = false;
            UncoverHud.PausedHint = UncoverHud.DefaultPausedHint;

            _visitor = new UncoverVisitor(_ws, _we, _fromTile);
            // Multicast handlers run in subscription order, so each chunk's colours reach the map
            // database before the HUD and log see the new count.
            _visitor.OnVisitChunk += RevealChunk;
            _visitor.OnVisitChunk += UpdateHud;
            _visitor.OnVisitChunk += LogProgress;
            _visitor.OnTileDone += OnTileDone;
            _visitor.OnVisitDone += OnDone;
            _visitor.Start();

            bool _resuming = _fromTile > 0;
            UncoverHud.Show("Uncovering Map");
            // The HUD starts at the chunks already done, so a resumed run does not flash 0%.
            UncoverHud.SetProgress(_visitor.InitialChunksDone, _visitor.TotalChunks, -1f);

            _message = _resuming
                ? $"Resuming uncover at {Percent(_visitor.InitialChunksDone, _visitor.TotalChunks)}% " +
                  $"({_visitor.InitialChunksDone:n0} / {_visitor.TotalChunks:n0} chunks already done)."
                : $"Uncovering the map between {_visitor.WorldPosStart} and {_visitor.WorldPosEnd}. " +
                  "This may take a while — watch the console for progress, then re-open the map (M).";
            return true;
        }

        private static void RevealChunk(Chunk _chunk, int _done, int _total, float _elapsed)
        {
            _mapDb?.Add(_chunk.X, _chunk.Z, _chunk.GetMapColors());
        }

        private static void UpdateHud(Chunk _chunk, int _done, int _total, float _elapsed)
        {
            // Only chunks visited since this start count toward the rate. For example, 1000
            // initial, 1500 done, 5000 total and 50 s elapsed gives 500 chunks at 0.1 s each, so
            // 350 s remain.
            int _doneThisRun = _done - _visitor.InitialChunksDone;
            float _eta = _doneThisRun > 0 ? (_total - _done) * (_elapsed / _doneThisRun) : -1f;
            UncoverHud.SetProgress(_done, _total, _eta);
        }

        private static void LogProgress(Chunk _chunk, int _done, int _total, float _elapsed)
        {
            // Logs on every 200th chunk of the absolute count, so after a resume the first line
            // appears at the next multiple of 200.
            if (_total <= 0 || _done % 200 != 0)
                return;

            int _doneThisRun = _done - _visitor.InitialChunksDone;
            float _eta = _doneThisRun > 0 ? (_total - _done) * (_elapsed / _doneThisRun) : -1f;
            Log.Out("[Uncover] Uncovering map: {0}% ({1}/{2} chunks, ~{3:0}s left)",
                Percent(_done, _total), _done, _total, _eta);
        }

        // Fires once per finished tile; writes a sparse checkpoint every few tiles.
        private static void OnTileDone(int _nextTile, int _tileCount, int _done, int _total, float _elapsed)
        {
            // Tile indices are zero-based, so nextTile equal to tileCount means the last tile just
            // finished.
            if (_nextTile >= _tileCount)
                return; // final tile: OnDone deletes the snapshot moments later, no need to write one

            if (++_tilesSinceCheckpoint >= TilesPerCheckpoint)
                WriteCheckpoint(flushMapDb: true);
        }

        private static void OnDone(int _chunks, float _duration)
        {
            // The visitor is released first, so IsRunning is already false while the rest of the
            // clean-up runs.
            _visitor = null;
            _mapDb = null;
            PausedInSession = false;
            DeleteProgressFile();
            // Full progress is set just before Hide, so the fade-out shows 100%.
            UncoverHud.SetProgress(_chunks, _chunks, 0.0f);
            UncoverHud.Hide();
            MapZoomPatches.InvalidateOverviews();
            MinimapTexture.MarkDirty();
            // The reported time adds the time from earlier sessions to this run's duration.
            Log.Out("[Uncover] Map fully uncovered: {0} chunks in {1:0.0}s.",
                _chunks, _elapsedBefore + _duration);
        }

        private static void WriteCheckpoint(bool flushMapDb)
        {
            if (_visitor == null)
                return;

            // Any write resets the tile counter, so a Pause or Stop checkpoint also restarts the
            // count of 8.
            _tilesSinceCheckpoint = 0;
            if (flushMapDb)
                GameManager.Instance.SaveLocalPlayerData();

            var data = new UncoverProgressData
            {
                nextTile = _visitor.ResumeTileIndex,
                tileCount = _visitor.TileCount,
                chunksDone = _visitor.ChunksDone,
                chunksTotal = _visitor.TotalChunks,
                elapsedSeconds = _elapsedBefore + _visitor.SessionElapsed
            };

            World _world = GameManager.Instance != null ? GameManager.Instance.World : null;
            // If no world extent is available, the rectangle fields stay 0.
            if (_world != null && _world.GetWorldExtent(out Vector3i _ws, out Vector3i _we))
            {
                data.worldMinX = _ws.x;
                data.worldMinZ = _ws.z;
                data.worldMaxX = _we.x;
                data.worldMaxZ = _we.z;
            }

            UncoverProgressStore.Save(data);
            // The cache takes the snapshot just written, avoiding a reload from disk.
            _cachedProgress = data;
            _cachedPath = UncoverProgressStore.CurrentPath();
            _cacheValid = true;
        }

        private static void DeleteProgressFile()
        {
            UncoverProgressStore.Delete();
            _cachedProgress = null;
            // The cache is marked valid with a null snapshot, so SavedProgress reports none
            // without touching disk.
            _cachedPath = UncoverProgressStore.CurrentPath(); // the file was in the current world
            _cacheValid = true;
        }

        private static int Percent(int _done, int _total)
        {
            if (_total <= 0)
                return 0;
            // For example, 1 of 3 gives 33.33, which rounds to 33; a total of zero or less returns
            // 0.
            return Mathf.RoundToInt(100.0f * ((float)_done / _total));
        }
    }
}
