// Stand-in for the game's world: a square extent with deterministic terrain, chunks generated on
// request over frames by the chunk manager, chunk display (the methods the mod's stall probe times),
// and the floating origin.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class WorldChunkCache
{
    public static long MakeChunkKey(int _x, int _z) => ((long)_z << 32) | (uint)_x;
    public static int ExtractX(long _key) => (int)(_key & 0xFFFFFFFFL);
    public static int ExtractZ(long _key) => (int)(_key >> 32);
}

public enum EnumMapObjectType { POI, Waypoint, Trader, Vendor, Schematic, Entrance, LandClaim, Bedroll, Party, DewCollector, Vehicle, Sleeper, BuriedTrash }

public class World
{
    public static int BloodMoonWarningHour = 18;
    public static bool TemperatureSurvival = true;

    public readonly int Size;
    public readonly int Seed;
    public ulong worldTime = 8000UL;
    public readonly ChunkCluster ChunkCache;
    public readonly ChunkManager m_ChunkManager;
    public readonly List<EntityPlayerLocal> Players = new List<EntityPlayerLocal>();
    public readonly Dictionary<EnumMapObjectType, List<MapObject>> MapObjects = new Dictionary<EnumMapObjectType, List<MapObject>>();

    public World(int _size, int _seed)
    {
        Size = _size;
        Seed = _seed;
        ChunkCache = new ChunkCluster(this);
        m_ChunkManager = new ChunkManager(this);
    }

    // Inclusive block bounds of the playable area, e.g. -512..511 for a 1024-block world.
    public bool GetWorldExtent(out Vector3i _min, out Vector3i _max)
    {
        _min = new Vector3i(-Size / 2, 0, -Size / 2);
        _max = new Vector3i(Size / 2 - 1, 255, Size / 2 - 1);
        return Size > 0;
    }

    public static int toChunkXZ(int _v) => _v >> 4;

    public EntityPlayerLocal GetPrimaryPlayer() => Players.Count > 0 ? Players[0] : null;

    public Chunk GetChunkSync(int _cx, int _cz) => ChunkCache.GetChunkSync(WorldChunkCache.MakeChunkKey(_cx, _cz));

    public List<MapObject> GetObjectOnMapList(EnumMapObjectType _type) =>
        MapObjects.TryGetValue(_type, out List<MapObject> list) ? list : null;

    public void AddMapObject(MapObject _mo)
    {
        if (!MapObjects.TryGetValue(_mo.type, out List<MapObject> list))
            MapObjects[_mo.type] = list = new List<MapObject>();
        list.Add(_mo);
    }

    // Terrain height at a block, from layered value noise seeded by the world.
    public float TerrainHeight(int _x, int _z)
    {
        float h = 0f, amp = 40f, freq = 1f / 256f;
        for (int octave = 0; octave < 4; octave++)
        {
            h += amp * ValueNoise(_x * freq, _z * freq, Seed + octave * 1013);
            amp *= 0.5f;
            freq *= 2f;
        }
        return 60f + h;
    }

    private static float ValueNoise(float _x, float _z, int _seed)
    {
        int x0 = (int)Math.Floor(_x), z0 = (int)Math.Floor(_z);
        float fx = _x - x0, fz = _z - z0;
        fx = fx * fx * (3f - 2f * fx);
        fz = fz * fz * (3f - 2f * fz);
        float a = Hash(x0, z0, _seed), b = Hash(x0 + 1, z0, _seed);
        float c = Hash(x0, z0 + 1, _seed), d = Hash(x0 + 1, z0 + 1, _seed);
        return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fz);
    }

    private static float Hash(int _x, int _z, int _seed)
    {
        unchecked
        {
            uint h = (uint)(_x * 374761393 + _z * 668265263 + _seed * 982451653);
            h = (h ^ (h >> 13)) * 1274126177u;
            h ^= h >> 16;
            return (h & 0xFFFFFF) / (float)0xFFFFFF * 2f - 1f;
        }
    }
}

public class Chunk
{
    public readonly int X;
    public readonly int Z;
    public readonly long Key;
    private readonly ushort[] _mapColors = new ushort[256];
    private readonly float[] _heights = new float[256];
    public bool displayed;
    public Vector3[] mesh;

    public Chunk(World _world, int _x, int _z)
    {
        X = _x;
        Z = _z;
        Key = WorldChunkCache.MakeChunkKey(_x, _z);
        for (int z = 0; z < 16; z++)
        for (int x = 0; x < 16; x++)
        {
            float h = _world.TerrainHeight(_x * 16 + x, _z * 16 + z);
            _heights[z * 16 + x] = h;
            _mapColors[z * 16 + x] = Utils.ToColor5(TerrainColor(h));
        }
    }

    private static Color32 TerrainColor(float _h)
    {
        if (_h < 40f) return new Color32(40, 80, 200, 255);     // water
        if (_h < 45f) return new Color32(210, 200, 140, 255);   // sand
        if (_h < 75f) return new Color32(70, 150, 60, 255);     // grass
        if (_h < 90f) return new Color32(110, 100, 90, 255);    // rock
        return new Color32(240, 240, 245, 255);                 // snow
    }

    // Colours of the chunk's 16x16 columns, indexed z * 16 + x.
    public ushort[] GetMapColors() => (ushort[])_mapColors.Clone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisplay(World _world, Transform _parent, ChunkCluster _cluster)
    {
        // Builds the chunk's surface points relative to the floating origin.
        mesh = new Vector3[256];
        for (int i = 0; i < 256; i++)
            mesh[i] = new Vector3(X * 16 + (i & 15) - Origin.position.x, _heights[i], Z * 16 + (i >> 4) - Origin.position.z);
        displayed = true;
    }

    /// <summary>
    /// The body is empty in this stub, so showing a chunk creates no block entities, whereas the
    /// game sets up the chunk's block entities here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisplayBlockEntities(World _world, Transform _parent, ChunkCluster _cluster) { }
}

public class ChunkCluster
{
    private readonly World _world;
    private readonly Dictionary<long, Chunk> _chunks = new Dictionary<long, Chunk>();
    public readonly List<long> DisplayedKeys = new List<long>();

    public ChunkCluster(World _w) { _world = _w; }

    public Chunk GetChunkSync(long _key) => _chunks.TryGetValue(_key, out Chunk c) ? c : null;
    internal void Add(Chunk _c) => _chunks[_c.Key] = _c;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnChunkDisplayed(long _key, bool _isDisplayed) => DisplayedKeys.Add(_key);
}

// Loads the chunks that observers ask for, a few each frame, and displays those near a player.
public class ChunkManager
{
    public class ChunkObserver
    {
        public Vector3 position;
        public int viewDim;
        public bool display;
        public IMapChunkDatabase mapDatabase;
    }

    public static int GenerateBudgetPerFrame = 64;
    private readonly World _world;
    private readonly List<ChunkObserver> _observers = new List<ChunkObserver>();
    private readonly Queue<Chunk> _toDisplay = new Queue<Chunk>();
    private readonly HashSet<long> _displayQueued = new HashSet<long>();
    private readonly GameObject _root = new GameObject("Chunks");

    public ChunkManager(World _w) { _world = _w; }

    public ChunkObserver AddChunkObserver(Vector3 _position, bool _display, int _viewDim)
    {
        var o = new ChunkObserver { position = _position, display = _display, viewDim = _viewDim };
        _observers.Add(o);
        return o;
    }

    public void RemoveChunkObserver(ChunkObserver _observer) => _observers.Remove(_observer);

    // Once a frame: generate missing chunks nearest to each observer first, then display.
    public void Update()
    {
        int budget = GenerateBudgetPerFrame;
        foreach (ChunkObserver o in _observers.ToArray())
        {
            int ocx = World.toChunkXZ(Mathf.FloorToInt(o.position.x));
            int ocz = World.toChunkXZ(Mathf.FloorToInt(o.position.z));
            for (int r = 0; r <= o.viewDim && budget > 0; r++)
            for (int dz = -r; dz <= r && budget > 0; dz++)
            for (int dx = -r; dx <= r && budget > 0; dx++)
            {
                if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != r)
                    continue;
                long key = WorldChunkCache.MakeChunkKey(ocx + dx, ocz + dz);
                Chunk c = _world.ChunkCache.GetChunkSync(key);
                if (c == null)
                {
                    c = new Chunk(_world, ocx + dx, ocz + dz);
                    _world.ChunkCache.Add(c);
                    budget--;
                }
                if (o.display && !c.displayed && _displayQueued.Add(key))
                {
                    _toDisplay.Enqueue(c);
                    o.mapDatabase?.Add(c.X, c.Z, c.GetMapColors());
                }
            }
        }
        CopyChunksToUnity();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyChunksToUnity()
    {
        int shown = 0;
        while (_toDisplay.Count > 0 && shown++ < 16)
        {
            Chunk c = _toDisplay.Dequeue();
            c.OnDisplay(_world, _root.transform, _world.ChunkCache);
            c.OnDisplayBlockEntities(_world, _root.transform, _world.ChunkCache);
            _world.ChunkCache.OnChunkDisplayed(c.Key, true);
            BakeMeshAssign();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BakeMeshAssign() { }
}

// The floating origin: far from it, the world is shifted back so positions stay small.
public static class Origin
{
    public static Vector3 position;
    public const float RepositionDistance = 1000f;

    public static void Update(Vector3 _playerPos)
    {
        if (Mathf.Abs(_playerPos.x - position.x) > RepositionDistance || Mathf.Abs(_playerPos.z - position.z) > RepositionDistance)
            DoReposition(new Vector3(Mathf.Round(_playerPos.x), 0f, Mathf.Round(_playerPos.z)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DoReposition(Vector3 _newOrigin) => position = _newOrigin;
}
