using UnityEngine;

namespace Uncover
{
    // Walks every chunk of the world extent, one square tile of chunks at a time. For each tile a
    // chunk observer makes the game load or generate its chunks over the following frames; each
    // chunk that is ready is handed to OnVisitChunk on the main thread, so no frame waits for
    // generation.
    public sealed class UncoverVisitor
    {
        public delegate void VisitChunkHandler(Chunk _chunk, int _done, int _total, float _elapsed);
        public delegate void TileDoneHandler(int _nextTile, int _tileCount, int _done, int _total, float _elapsed);
        public delegate void VisitDoneHandler(int _chunks, float _duration);

        public event VisitChunkHandler OnVisitChunk;
        public event TileDoneHandler OnTileDone;
        public event VisitDoneHandler OnVisitDone;

        /// <summary>Tile edge in chunks; e.g. a 64x64-chunk world is 8x8 tiles.</summary>
        public const int TileChunks = 8;

        /// <summary>
        /// Cap on chunks handed out per frame, so a tile that is all ready at once does not stall.
        /// </summary>
        private const int MaxVisitsPerFrame = 256;

        public Vector3i WorldPosStart { get; }
        public Vector3i WorldPosEnd { get; }
        public int TotalChunks { get; }
        public int TileCount { get; }
        public int InitialChunksDone { get; }
        public int ChunksDone { get; private set; }
        /// <summary>The first tile not yet finished; a checkpoint resumes here with no gap.</summary>
        public int ResumeTileIndex { get; private set; }
        public bool IsRunning { get; private set; }
        /// <summary>Seconds since Start, this session only.</summary>
        public float SessionElapsed => IsRunning ? Time.unscaledTime - _startTime : _endElapsed;

        private readonly int _chunkX0;
        private readonly int _chunkZ0;
        private readonly int _chunksX;
        private readonly int _chunksZ;
        private readonly int _tilesX;
        private float _startTime;
        private float _endElapsed;
        private World _world;
        private ChunkManager.ChunkObserver _observer;
        private readonly System.Collections.Generic.List<Vector2i> _pending = new System.Collections.Generic.List<Vector2i>();
        private GameObject _driver;

        public UncoverVisitor(Vector3i _worldStart, Vector3i _worldEnd, int _fromTile)
        {
            WorldPosStart = _worldStart;
            WorldPosEnd = _worldEnd;
            _chunkX0 = World.toChunkXZ(_worldStart.x);
            _chunkZ0 = World.toChunkXZ(_worldStart.z);
            // The same count as UncoverProcess.SaveLimitBlocksRun: e.g. -512..511 is 64 chunks.
            _chunksX = (_worldEnd.x - _worldStart.x) / 16 + 1;
            _chunksZ = (_worldEnd.z - _worldStart.z) / 16 + 1;
            TotalChunks = _chunksX * _chunksZ;
            _tilesX = (_chunksX + TileChunks - 1) / TileChunks;
            TileCount = _tilesX * ((_chunksZ + TileChunks - 1) / TileChunks);
            ResumeTileIndex = Mathf.Clamp(_fromTile, 0, TileCount);
            for (int t = 0; t < ResumeTileIndex; t++)
                InitialChunksDone += TileRect(t).width * TileRect(t).height;
            ChunksDone = InitialChunksDone;
        }

        private RectInt TileRect(int _tile)
        {
            int x = (_tile % _tilesX) * TileChunks, z = (_tile / _tilesX) * TileChunks;
            return new RectInt(_chunkX0 + x, _chunkZ0 + z, Mathf.Min(TileChunks, _chunksX - x), Mathf.Min(TileChunks, _chunksZ - z));
        }

        private struct RectInt
        {
            public int x, z, width, height;
            public RectInt(int _x, int _z, int _w, int _h) { x = _x; z = _z; width = _w; height = _h; }
        }

        public void Start()
        {
            _world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (_world == null || IsRunning)
                return;
            IsRunning = true;
            _startTime = Time.unscaledTime;
            _driver = new GameObject("UncoverVisitor");
            Object.DontDestroyOnLoad(_driver);
            _driver.AddComponent<Driver>().Visitor = this;
        }

        /// <summary>Ends the walk where it is; OnVisitDone does not fire.</summary>
        public void Stop()
        {
            if (!IsRunning)
                return;
            _endElapsed = Time.unscaledTime - _startTime;
            IsRunning = false;
            if (_observer != null)
                _world.m_ChunkManager.RemoveChunkObserver(_observer);
            _observer = null;
            _pending.Clear();
            if (_driver != null)
                Object.Destroy(_driver);
            _driver = null;
        }

        private void Tick()
        {
            if (ResumeTileIndex >= TileCount)
            {
                Finish();
                return;
            }
            if (_observer == null)
            {
                RectInt r = TileRect(ResumeTileIndex);
                for (int z = r.z; z < r.z + r.height; z++)
                    for (int x = r.x; x < r.x + r.width; x++)
                        _pending.Add(new Vector2i(x, z));
                Vector3 centre = new Vector3((r.x + r.width * 0.5f) * 16f, 0f, (r.z + r.height * 0.5f) * 16f);
                _observer = _world.m_ChunkManager.AddChunkObserver(centre, false, TileChunks / 2);
            }

            int visits = 0;
            for (int i = 0; i < _pending.Count && visits < MaxVisitsPerFrame && IsRunning; )
            {
                Chunk chunk = _world.GetChunkSync(_pending[i].x, _pending[i].y);
                if (chunk == null) { i++; continue; }
                _pending.RemoveAt(i);
                visits++;
                // Handlers get the count before this chunk: 0 for the first chunk of a fresh run.
                OnVisitChunk?.Invoke(chunk, ChunksDone++, TotalChunks, SessionElapsed);
            }
            if (!IsRunning || _pending.Count > 0)
                return;

            _world.m_ChunkManager.RemoveChunkObserver(_observer);
            _observer = null;
            ResumeTileIndex++;
            OnTileDone?.Invoke(ResumeTileIndex, TileCount, ChunksDone, TotalChunks, SessionElapsed);
            if (IsRunning && ResumeTileIndex >= TileCount)
                Finish();
        }

        private void Finish()
        {
            Stop();
            OnVisitDone?.Invoke(ChunksDone, _endElapsed);
        }

        // Runs the walk from the engine's frame loop.
        private sealed class Driver : MonoBehaviour
        {
            public UncoverVisitor Visitor;

            private void Update()
            {
                if (Visitor != null && Visitor.IsRunning)
                    Visitor.Tick();
            }
        }
    }
}
