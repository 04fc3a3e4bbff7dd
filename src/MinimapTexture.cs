/*
 * Keeps a 1024x1024 RGBA texture of the player's revealed map around a view centre: a background
 * thread renders it and the main thread uploads it. Update runs each frame. It picks a
 * blocks-per-texel scale from the view span and decides whether to move the window, refresh it in
 * full or patch the chunks near the player, then enqueues a Job snapshot under _sync. WorkerLoop
 * takes one job at a time and renders into a private scratch array. It copies into _pixels under
 * the lock only if that window is still current, and _uploadReady tells the next Update to push
 * _pixels to the GPU. Allocate must run before any job, and a world change reruns it, which
 * restarts the worker.
 */
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace Uncover
{
    // ---------------------------------------------------------------------
    // Large world-map texture for the minimap zoom slider.
    //
    // The texture is NOT recentred every frame. The window is WindowSpan texels
    // at a block scale that steps from 1 block/px out to 16 blocks/px. Once the
    // view centre drifts more than RecenterSlack texels from the window centre,
    // the whole window re-centres on it. Texels are drawn from the player's map
    // database on a worker thread.
    // ---------------------------------------------------------------------
    public sealed class MinimapTexture
    {
        /// <summary>
        /// Texels per window side; every index into _pixels and the scratch array is row *
        /// WindowSpan + column.
        /// </summary>
        public const int WindowSpan = 1024;
        /// <summary>
        /// Chunks per window side at 1 block per texel (1024 texels / 16 blocks per chunk); at bpt
        /// blocks per texel a full render covers ChunkSpan * bpt chunks per side.
        /// </summary>
        private const int ChunkSpan = 64;
        /// <summary>
        /// Caps the scale and also serves as the chunk width in blocks: chunk indices are
        /// multiplied by it to get block coordinates, and a chunk covers 16 / bpt texels, so bpt
        /// must divide 16.
        /// </summary>
        private const int MaxBlocksPerTexel = 16;

        // Block size per texel for a view span.
        private static int BlocksPerTexelFor(float _viewSpan)
        {
            // Doubles from 1 until it reaches texelsNeeded or 16, so the result is 1, 2, 4, 8 or
            // 16. Example: span 1000 gives 1000 * 0.70710678 / 448 ≈ 1.58, so 1 becomes 2 and
            // stops; span 10000 gives about 15.8 and climbs to the cap of 16.
            float texelsNeeded = _viewSpan * 0.70710678f / 448f;
            int bpt = 1;
            while (bpt < MaxBlocksPerTexel && bpt < texelsNeeded)
                bpt *= 2;
            return bpt;
        }

        // Recentre once the view centre drifts this many texels from the window centre.
        private const int RecenterSlack = 64;
        /// <summary>
        /// Seconds between near-player partial refreshes, which Update only issues at 1 block per
        /// texel.
        /// </summary>
        private const float NearRefreshSeconds = 0.75f;
        /// <summary>
        /// While UncoverProcess is running, a full re-render is forced at most this often so newly
        /// uncovered chunks appear.
        /// </summary>
        private const float RevealRefreshSeconds = 3f;
        /// <summary>
        /// A partial job covers 2 * 5 + 1 = 11 chunks square centred on the player's chunk, which
        /// is 176 x 176 texels at 1 block per texel.
        /// </summary>
        private const int NearRefreshChunkRadius = 5;

        /// <summary>
        /// Scale of the target window chosen by Update; _committedBpt is the scale of the pixels
        /// actually in _pixels and lags until a full job at the new scale commits.
        /// </summary>
        private int _blocksPerTexel = 1;

        /// <summary>
        /// Inclusive chunk bounds of the world, filled by CaptureWorldExtent and copied into full
        /// jobs so the worker never touches the live World.
        /// </summary>
        private int _worldCX0, _worldCZ0, _worldCX1, _worldCZ1;
        private bool _hasWorldExtent;

        private float _nextRevealRefresh;
        /// <summary>
        /// Static so MarkDirty needs no instance; each instance compares it with its own
        /// _seenDirtyStamp, so one bump triggers one full refresh per instance.
        /// </summary>
        private static int _dirtyStamp = 1;       // MarkDirty-driven refresh (shared: someone else revealed map data)
        private int _seenDirtyStamp;

        // One off-main render at a time; a newer request replaces the queued one.
        private readonly object _sync = new object();
        /// <summary>
        /// _jobQueued, _jobRunning and _queuedJob are read and written under _sync; the worker
        /// clears _jobQueued when it takes the job and holds _jobRunning until that render
        /// finishes.
        /// </summary>
        private bool _jobQueued;
        private bool _jobRunning;
        private Job _queuedJob;
        /// <summary>
        /// Scale of the committed pixels, exposed as BlocksPerTexel so readers convert texels to
        /// blocks with the scale that matches OriginX/OriginZ.
        /// </summary>
        private int _committedBpt = 1;

        /// <summary>
        /// Full jobs use origin, bpt and the world clamp; partial jobs use only the chunk rectangle
        /// and render against whatever origin is committed when they run.
        /// </summary>
        private struct Job
        {
            public bool full;         // full refresh vs a partial patch around the player
            public int originX;       // snapshot at enqueue: never read mutable state off-main
            public int originZ;
            public int bpt;
            // world extent clamp, full renders only
            public bool clampWorld;
            public int wcx0, wcz0, wcx1, wcz1;
            public int cx0, cz0, cw, ch;   // partial: chunks to recolour
        }

        private Texture2D _tex;
        /// <summary>
        /// Written by the worker only inside _sync on commit and uploaded by the main thread;
        /// replacing this array is what tells an older worker to exit.
        /// </summary>
        private Color32[] _pixels;
        // world data for the off-thread renderer
        private volatile IMapChunkDatabase _db;
        /// <summary>
        /// Committed origin; it is chunk-aligned because targets are a chunk's block origin minus
        /// 512 * bpt blocks.
        /// </summary>
        private int _originX;          // block coords of texel (0,0)
        private int _originZ;
        private volatile bool _hasContent;
        /// <summary>
        /// Set by the worker after a commit and cleared by Update when it uploads, so several
        /// commits between frames collapse into one upload.
        /// </summary>
        private volatile bool _uploadReady;
        private World _world;
        private float _nextNearRefresh;
        /// <summary>
        /// Where the window should be; it changes at once on recentre, while _originX/_originZ
        /// change only when the matching full job commits.
        /// </summary>
        private int _targetOriginX;
        private int _targetOriginZ;
        private bool _hasTarget;

        /// <summary>
        /// The worker exits when this is false; Destroy clears it and Allocate sets it again before
        /// starting a new thread.
        /// </summary>
        private volatile bool _workerAlive;
        private Thread _worker;

        public Texture2D Texture { get { return _tex; } }
        public Color32[] Pixels { get { return _pixels; } }
        public int OriginX { get { return _originX; } }
        public int OriginZ { get { return _originZ; } }
        public int BlocksPerTexel { get { return _committedBpt; } }
        /// <summary>
        /// Bumped after each GPU upload so consumers can tell that the texture contents changed.
        /// </summary>
        public int ContentStamp { get; private set; }

        /// Called by patches that learn of newly-revealed map data.
        public static void MarkDirty() { _dirtyStamp++; }

        private void CaptureWorldExtent(World _liveWorld)
        {
            // max is treated as exclusive, hence max - 1 for the last chunk inside the world; with
            // no extent, full renders are not clamped.
            if (_liveWorld != null && _liveWorld.GetWorldExtent(out Vector3i min, out Vector3i max))
            {
                _worldCX0 = World.toChunkXZ(min.x);
                _worldCZ0 = World.toChunkXZ(min.z);
                _worldCX1 = World.toChunkXZ(max.x - 1);
                _worldCZ1 = World.toChunkXZ(max.z - 1);
                _hasWorldExtent = true;
                return;
            }
            _hasWorldExtent = false;
        }

        public bool Update(EntityPlayerLocal _player, float _centerX, float _centerZ)
        {
            // Returns false without touching anything until a world and the player's map database
            // exist; otherwise it returns true after any upload and enqueue.
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null || _player == null ||
                _player.ChunkObserver == null || _player.ChunkObserver.mapDatabase == null)
            {
                return false; // let the vanilla map run this frame
            }

            // A first call or a different world tears down the old texture and worker and starts
            // fresh ones, so stale jobs never write into the new pixels.
            if (_tex == null || world != _world)
                Allocate(world);

            _db = _player.ChunkObserver.mapDatabase;

            // hand the worker's finished pixels to the GPU
            if (_uploadReady)
            {
                // Cleared before copying, so a commit that lands during the upload sets it again
                // and is picked up next frame.
                _uploadReady = false;
                _tex.SetPixels32(_pixels);
                _tex.Apply(false);
                ContentStamp++;
            }

            Vector3 player = _player.GetPosition();
            int playerBx = Mathf.FloorToInt(player.x);
            int playerBz = Mathf.FloorToInt(player.z);
            int centerBx = Mathf.FloorToInt(_centerX);
            int centerBz = Mathf.FloorToInt(_centerZ);

            float now = Time.unscaledTime;
            int desired = BlocksPerTexelFor(MinimapSettings.ViewSpan);
            // True when MarkDirty ran since this instance last consumed the stamp.
            bool dirty = _seenDirtyStamp != _dirtyStamp;
            if (UncoverProcess.IsRunning && now >= _nextRevealRefresh)
            {
                dirty = true;
                _nextRevealRefresh = now + RevealRefreshSeconds;
            }
            // halfSpan is the window half-width in blocks at the current scale, anchoredX/Z the
            // block at the target window centre, and lagBlocks is RecenterSlack texels in blocks.
            // Example at bpt 2: halfSpan 1024, lagBlocks 128.
            int halfSpan = WindowSpan * _blocksPerTexel / 2;
            int lagBlocks = RecenterSlack * _blocksPerTexel;
            int anchoredX = _targetOriginX + halfSpan;
            int anchoredZ = _targetOriginZ + halfSpan;
            // Recentres when there is no target yet, the scale must change, or the view centre has
            // moved more than lagBlocks on either axis.
            if (!_hasTarget ||
                desired != _blocksPerTexel ||
                Mathf.Abs(centerBx - anchoredX) > lagBlocks ||
                Mathf.Abs(centerBz - anchoredZ) > lagBlocks)
            {
                // Pan/zoom-driven recentre.
                _blocksPerTexel = desired;
                CaptureWorldExtent(world);
                // Takes the block origin of the centre's chunk and subtracts half the window,
                // which keeps the origin chunk-aligned. Example: a centre in the chunk starting at
                // block 96, at bpt 2, gives 96 - 1024 = -928.
                _targetOriginX = World.toChunkXZ(centerBx) * MaxBlocksPerTexel - WindowSpan * _blocksPerTexel / 2;
                _targetOriginZ = World.toChunkXZ(centerBz) * MaxBlocksPerTexel - WindowSpan * _blocksPerTexel / 2;
                _hasTarget = true;
                // Consumes any pending dirty mark, since this full job already reads the newest
                // data.
                _seenDirtyStamp = _dirtyStamp;
                // Postpones the near pass so it does not run right behind a full render.
                _nextNearRefresh = now + NearRefreshSeconds;
                EnqueueFull();
            }
            else if (dirty)
            {
                _seenDirtyStamp = _dirtyStamp;
                _nextNearRefresh = now + NearRefreshSeconds;
                EnqueueFull();
            }
            else if (now >= _nextNearRefresh && _blocksPerTexel == 1)
            {
                _nextNearRefresh = now + NearRefreshSeconds;
                // Near pass: re-colour the chunks around the player once the
                // committed window matches the target and nothing is pending.
                bool idle;
                lock (_sync)
                    idle = !_jobQueued && !_jobRunning && _originX == _targetOriginX && _originZ == _targetOriginZ;
                // _hasContent keeps partial patches off a window that no full render has filled
                // yet.
                if (idle && _hasContent)
                    EnqueuePartial(World.toChunkXZ(playerBx), World.toChunkXZ(playerBz));
            }
            return true;
        }

        public void Destroy()
        {
            lock (_sync)
            {
                // Cleared and pulsed under the lock so a waiting worker wakes, sees _workerAlive
                // false (or, once Allocate has set it again, a pixel array not its own) and exits.
                // A render in progress drops its result at commit.
                _workerAlive = false;
                _jobQueued = false;
                Monitor.PulseAll(_sync);
            }
            // The old thread is not joined; it leaves on its own once it sees the cleared flag or
            // a replaced pixel array.
            _worker = null;
            if (_tex != null)
            {
                UnityEngine.Object.Destroy(_tex);
                _tex = null;
            }
            _pixels = null;
            _world = null;
            _hasContent = false;
            _uploadReady = false;
            _hasTarget = false;
            _hasWorldExtent = false;
            // Resetting both scales and _hasTarget makes the next Update recentre and enqueue a
            // full render.
            _blocksPerTexel = 1;
            _committedBpt = 1;
        }

        private void Allocate(World _newWorld)
        {
            // Destroy runs first so the previous worker is told to exit before _pixels is replaced
            // and _workerAlive is set again.
            Destroy();
            _world = _newWorld;
            _tex = new Texture2D(WindowSpan, WindowSpan, TextureFormat.RGBA32, false)
            {
                name = "Uncover.minimap",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            _pixels = new Color32[WindowSpan * WindowSpan];
            // Uploads the all-zero array so the texture starts fully transparent until the first
            // render commits.
            _tex.SetPixels32(_pixels);
            _tex.Apply(false);
            _workerAlive = true;
            // A background thread, so it does not keep the process alive on exit.
            _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "UncoverMinimap" };
            _worker.Start();
        }

        /// Coalescing enqueue: only the newest snapshot ever renders.
        private void EnqueueFull()
        {
            lock (_sync)
            {
                // Overwrites any queued job, partial or full, so only the newest snapshot renders.
                _queuedJob = new Job
                {
                    full = true,
                    originX = _targetOriginX, originZ = _targetOriginZ, bpt = _blocksPerTexel,
                    clampWorld = _hasWorldExtent,
                    wcx0 = _worldCX0, wcz0 = _worldCZ0, wcx1 = _worldCX1, wcz1 = _worldCZ1
                };
                _jobQueued = true;
                Monitor.Pulse(_sync);
            }
        }

        private void EnqueuePartial(int _pcx, int _pcz)
        {
            lock (_sync)
            {
                if (_jobQueued)
                    return; // a render is already queued
                // The rectangle is in chunks; the worker reads the origin later from the committed
                // state.
                _queuedJob = new Job
                {
                    full = false,
                    cx0 = _pcx - NearRefreshChunkRadius, cz0 = _pcz - NearRefreshChunkRadius,
                    cw = 2 * NearRefreshChunkRadius + 1, ch = 2 * NearRefreshChunkRadius + 1
                };
                _jobQueued = true;
                Monitor.Pulse(_sync);
            }
        }

        private void WorkerLoop()
        {
            // scratch is private to this thread, and target is the array current at start-up; once
            // Allocate or Destroy replaces _pixels, target == _pixels fails and the loop ends.
            Color32[] scratch = new Color32[WindowSpan * WindowSpan];
            Color32[] target = _pixels;
            while (true)
            {
                Job job;
                // No timeout: enqueue and shutdown both pulse the worker awake.
                lock (_sync)
                {
                    while (_workerAlive && target == _pixels && !_jobQueued)
                        Monitor.Wait(_sync);
                    if (!_workerAlive || target != _pixels)
                        break;
                    job = _queuedJob;
                    _jobQueued = false;
                    // _jobRunning keeps the near-pass idle check false while the render runs
                    // outside the lock.
                    _jobRunning = true;
                }
                try
                {
                    // The volatile field is read once so one job uses one database.
                    IMapChunkDatabase db = _db;
                    if (db != null)
                    {
                        if (job.full)
                            RenderAndCommitFull(db, job, scratch, target);
                        else
                            RenderAndCommitPartial(db, job, scratch, target);
                    }
                }
                catch (Exception ex)
                {
                    // A failing job is logged and the loop moves on to the next one.
                    Log.Warning("[Uncover] Minimap render failed: " + ex);
                }
                finally
                {
                    lock (_sync)
                        _jobRunning = false;
                }
            }
        }

        private void RenderAndCommitFull(IMapChunkDatabase _mapDb, Job _job, Color32[] _scratch, Color32[] _target)
        {
            long start = Stopwatch.GetTimestamp();
            int span = ChunkSpan * _job.bpt; // chunks per window side
            // Because the origin is chunk-aligned, cx0 and cz0 are exactly the window's first
            // chunk.
            int cx0 = World.toChunkXZ(_job.originX), cz0 = World.toChunkXZ(_job.originZ);
            int cx1 = cx0 + span - 1, cz1 = cz0 + span - 1;
            // Intersects the window with the world bounds; if they do not overlap, cx1 < cx0 or
            // cz1 < cz0 and nothing is drawn.
            if (_job.clampWorld)
            {
                cx0 = Mathf.Max(cx0, _job.wcx0);
                cz0 = Mathf.Max(cz0, _job.wcz0);
                cx1 = Mathf.Min(cx1, _job.wcx1);
                cz1 = Mathf.Min(cz1, _job.wcz1);
            }
            // Clear the whole window so texels outside the world extent stay empty.
            Array.Clear(_scratch, 0, _scratch.Length);
            long colorTicks = 0L;
            int chunksRendered = 0;
            if (cx1 >= cx0 && cz1 >= cz0)
            {
                colorTicks = RenderRect(_mapDb, _scratch, _job.originX, _job.originZ, _job.bpt,
                    cx0, cz0, cx1 - cx0 + 1, cz1 - cz0 + 1);
                chunksRendered = (cx1 - cx0 + 1) * (cz1 - cz0 + 1);
            }

            double secs = (Stopwatch.GetTimestamp() - start) / (double)Stopwatch.Frequency;
            lock (_sync)
            {
                // Checked only after rendering: a retired worker or a replaced array discards the
                // result.
                if (!_workerAlive || _target != _pixels)
                    return;
                // A newer full render is already queued: let it commit instead.
                if (_jobQueued && _queuedJob.full)
                    return;
                // Pixels, origin and scale change together under the lock, so readers holding
                // _sync never see one window's pixels with another window's origin.
                Array.Copy(_scratch, _target, _scratch.Length);
                _originX = _job.originX;
                _originZ = _job.originZ;
                _committedBpt = _job.bpt;
                _hasContent = true;
                _uploadReady = true;
            }
            Log.Out("[Uncover] Minimap window rendered off-main in {0:0.00}s ({1} chunks, 1px = {2} block(s); {3:0.00}s in GetMapColors).",
                secs, chunksRendered, _job.bpt, colorTicks / (double)Stopwatch.Frequency);
        }

        private void RenderAndCommitPartial(IMapChunkDatabase _mapDb, Job _job, Color32[] _scratch, Color32[] _target)
        {
            // Partial jobs carry no origin, so they render at the committed origin read under the
            // lock.
            int originX, originZ;
            lock (_sync)
            {
                originX = _originX;
                originZ = _originZ;
            }
            // Always at 1 block per texel; Update only enqueues partials when the scale is 1.
            RenderRect(_mapDb, _scratch, originX, originZ, 1, _job.cx0, _job.cz0, _job.cw, _job.ch);

            // upload only the chunks just rendered that lie in the committed window
            int winCX0 = World.toChunkXZ(originX), winCZ0 = World.toChunkXZ(originZ);
            // Clips the job rectangle to the 64-chunk window, with sx1/sz1 exclusive. Example:
            // player chunk 3, window starting at chunk 0, gives job chunks -2 to 8, clipped to 0
            // to 8, so texel columns 0 to 143.
            int sx0 = Mathf.Max(_job.cx0, winCX0), sz0 = Mathf.Max(_job.cz0, winCZ0);
            int sx1 = Mathf.Min(_job.cx0 + _job.cw, winCX0 + ChunkSpan);
            int sz1 = Mathf.Min(_job.cz0 + _job.ch, winCZ0 + ChunkSpan);
            if (sx0 >= sx1 || sz0 >= sz1)
                return;
            int startTexel = (sx0 - winCX0) * MaxBlocksPerTexel;
            int topTexel = (sz0 - winCZ0) * MaxBlocksPerTexel;
            int texelWidth = (sx1 - sx0) * MaxBlocksPerTexel;
            int texelHeight = (sz1 - sz0) * MaxBlocksPerTexel;
            lock (_sync)
            {
                // A full refresh may have moved the window while we rendered;
                // don't patch pixels it already re-coloured.
                if (!_workerAlive || _target != _pixels || _originX != originX || _originZ != originZ)
                    return;
                // Copied row by row because the patch is a sub-rectangle of the row-major array.
                for (int row = 0; row < texelHeight; row++)
                {
                    int i = (topTexel + row) * WindowSpan + startTexel;
                    Array.Copy(_scratch, i, _target, i, texelWidth);
                }
                _uploadReady = true;
            }
        }

        private static long RenderRect(IMapChunkDatabase _mapDb, Color32[] _buf, int _windowOriginX, int _windowOriginZ,
            int _bpt, int _cx0, int _cz0, int _cw, int _ch)
        {
            Color32 empty = new Color32(0, 0, 0, 0);
            // Texels per chunk side; 16 / bpt is exact because bpt is a power of two up to 16.
            int spanPerChunk = MaxBlocksPerTexel / _bpt;
            long colorTicks = 0L;
            for (int cz = _cz0; cz < _cz0 + _ch; cz++)
            {
                // Chunk block origin minus window origin is a multiple of 16, so dividing by bpt
                // is exact; chunks whose texels would fall outside the window are skipped, not
                // clipped.
                int texelOriginZ = (cz * MaxBlocksPerTexel - _windowOriginZ) / _bpt;
                if (texelOriginZ < 0 || texelOriginZ + spanPerChunk > WindowSpan)
                    continue;
                for (int cx = _cx0; cx < _cx0 + _cw; cx++)
                {
                    int texelOriginX = (cx * MaxBlocksPerTexel - _windowOriginX) / _bpt;
                    if (texelOriginX < 0 || texelOriginX + spanPerChunk > WindowSpan)
                        continue;
                    long beforeColors = Stopwatch.GetTimestamp();
                    ushort[] colors = _mapDb.GetMapColors(WorldChunkCache.MakeChunkKey(cx, cz));
                    colorTicks += Stopwatch.GetTimestamp() - beforeColors;
                    // A chunk with no colours is cleared to transparent, which matters for partial
                    // jobs because the scratch array still holds older content.
                    if (colors == null)
                    {
                        for (int row = 0; row < spanPerChunk; row++)
                        {
                            int baseIndex = (texelOriginZ + row) * WindowSpan + texelOriginX;
                            for (int col = 0; col < spanPerChunk; col++)
                                _buf[baseIndex + col] = empty;
                        }
                        continue;
                    }
                    // sample every bpt-th block of the chunk's 16x16 colours
                    for (int texelRow = 0; texelRow < spanPerChunk; texelRow++)
                    {
                        int baseIndex = (texelOriginZ + texelRow) * WindowSpan + texelOriginX;
                        // Colours run 16 per row; sourceRow selects block row texelRow * bpt and
                        // col * bpt the block column. Example at bpt 4: texel (col 2, row 1) reads
                        // index 64 + 8, block x 8, z 4.
                        int sourceRow = texelRow * _bpt * MaxBlocksPerTexel;
                        for (int col = 0; col < spanPerChunk; col++)
                        {
                            Color32 c = Utils.FromColor5To32(colors[sourceRow + col * _bpt]);
                            // Opaque alpha separates drawn chunks from the transparent empty
                            // texels.
                            c.a = 255;
                            _buf[baseIndex + col] = c;
                        }
                    }
                }
            }
            return colorTicks;
        }
    }
}
