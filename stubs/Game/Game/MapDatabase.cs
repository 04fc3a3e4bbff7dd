// Stand-in for the game's map database: the player's revealed map colours, kept by regions of
// 32x32 chunks and saved as region files (a 4-byte version header, then gzip of the 1024 chunks'
// 256 little-endian ushorts, slot i = row i / 32 (z), column i % 32 (x)).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;

public interface IMapChunkDatabase
{
    public sealed class DirectoryPlayerId
    {
        public readonly string Directory;
        public readonly string PlayerId;
        public DirectoryPlayerId(string _directory, string _playerId) { Directory = _directory; PlayerId = _playerId; }
        public string RootDirectory => Path.Combine(Directory, PlayerId + "_map");
    }

    void Add(int _chunkX, int _chunkZ, ushort[] _colors);
    ushort[] GetMapColors(long _chunkKey);
    void SaveAsync(ThreadManager.TaskInfo _info);
    void LoadAsync(ThreadManager.TaskInfo _info);
}

public class MapChunkDatabaseByRegion : IMapChunkDatabase
{
    public const int RegionChunks = 32;
    public const int FileVersion = 1;

    public class RegionData
    {
        public ushort[][][] m_regionData;
        public string m_lastRegionPath;
        public bool m_dirty;

        public RegionData()
        {
            m_regionData = new ushort[RegionChunks][][];
            for (int i = 0; i < RegionChunks; i++)
                m_regionData[i] = new ushort[RegionChunks][];
        }
    }

    public readonly object m_regionsLock = new object();
    public readonly Dictionary<Vector2i, RegionData> m_regions = new Dictionary<Vector2i, RegionData>();
    // Counts added chunks, so the map window knows when to redraw.
    public volatile int Revision;

    public void Add(int _chunkX, int _chunkZ, ushort[] _colors)
    {
        var pos = new Vector2i(_chunkX >> 5, _chunkZ >> 5);
        lock (m_regionsLock)
        {
            if (!m_regions.TryGetValue(pos, out RegionData region))
                m_regions[pos] = region = new RegionData();
            region.m_regionData[_chunkZ & 31][_chunkX & 31] = (ushort[])_colors.Clone();
            region.m_dirty = true;
            Revision++;
        }
    }

    public ushort[] GetMapColors(long _chunkKey)
    {
        int cx = WorldChunkCache.ExtractX(_chunkKey), cz = WorldChunkCache.ExtractZ(_chunkKey);
        lock (m_regionsLock)
            return m_regions.TryGetValue(new Vector2i(cx >> 5, cz >> 5), out RegionData region) ? region.m_regionData[cz & 31][cx & 31] : null;
    }

    public int ChunkCount()
    {
        int n = 0;
        lock (m_regionsLock)
            foreach (RegionData r in m_regions.Values)
                foreach (ushort[][] row in r.m_regionData)
                    foreach (ushort[] c in row)
                        if (c != null) n++;
        return n;
    }

    public static string RegionFileName(Vector2i _pos) => $"r.{_pos.x}.{_pos.y}.map";

    public bool TryGetRegionPosFromFileName(string _fileName, ref Vector2i _pos)
    {
        string[] parts = _fileName.Split('.');
        if (parts.Length != 4 || parts[0] != "r" || parts[3] != "map"
            || !int.TryParse(parts[1], out int x) || !int.TryParse(parts[2], out int z))
            return false;
        _pos = new Vector2i(x, z);
        return true;
    }

    public void SaveAsync(ThreadManager.TaskInfo _info) => Save(((IMapChunkDatabase.DirectoryPlayerId)_info.parameter).RootDirectory);

    public void LoadAsync(ThreadManager.TaskInfo _info) => Load(((IMapChunkDatabase.DirectoryPlayerId)_info.parameter).RootDirectory);

    // Writes every region changed since it was last saved or loaded.
    public void Save(string _rootDirectory)
    {
        Directory.CreateDirectory(_rootDirectory);
        lock (m_regionsLock)
        {
            foreach (KeyValuePair<Vector2i, RegionData> kv in m_regions)
            {
                if (!kv.Value.m_dirty)
                    continue;
                string path = Path.Combine(_rootDirectory, RegionFileName(kv.Key));
                using (FileStream fs = File.Create(path))
                {
                    fs.Write(BitConverter.GetBytes(FileVersion), 0, 4);
                    using (var gzip = new GZipStream(fs, CompressionLevel.Fastest))
                    {
                        var block = new byte[512];
                        for (int i = 0; i < RegionChunks * RegionChunks; i++)
                        {
                            ushort[] chunk = kv.Value.m_regionData[i >> 5][i & 31];
                            if (chunk != null)
                                Buffer.BlockCopy(chunk, 0, block, 0, 512);
                            else
                                Array.Clear(block, 0, 512);
                            gzip.Write(block, 0, 512);
                        }
                    }
                }
                kv.Value.m_lastRegionPath = path;
                kv.Value.m_dirty = false;
            }
        }
    }

    // The game's own loader: reads every region file under the root directory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(string rootDirectory)
    {
        if (!Directory.Exists(rootDirectory))
            return;
        var pos = default(Vector2i);
        foreach (string path in Directory.GetFiles(rootDirectory))
        {
            if (!TryGetRegionPosFromFileName(Path.GetFileName(path), ref pos))
                continue;
            var raw = new byte[RegionChunks * RegionChunks * 512];
            using (FileStream fs = File.OpenRead(path))
            {
                fs.Seek(4, SeekOrigin.Begin);
                using (var gzip = new GZipStream(fs, CompressionMode.Decompress))
                    gzip.ReadExactly(raw, 0, raw.Length);
            }
            var region = new RegionData { m_lastRegionPath = path };
            for (int i = 0; i < RegionChunks * RegionChunks; i++)
            {
                var chunk = new ushort[256];
                Buffer.BlockCopy(raw, i * 512, chunk, 0, 512);
                if (Array.Exists(chunk, c => c != 0))
                    region.m_regionData[i >> 5][i & 31] = chunk;
            }
            lock (m_regionsLock)
                m_regions[pos] = region;
        }
    }
}
