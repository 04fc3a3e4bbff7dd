/*
 * Replaces the map database's region loader. The prefix scans the root directory, takes a region
 * position from each matching file name, decodes that file into a RegionData and stores it. After
 * the scan it removes every region that no file loaded successfully. All reads and map updates
 * happen while holding the regions lock. A postfix on LoadAsync marks the minimap texture dirty
 * after that method returns.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using UnityEngine.Scripting;

namespace Uncover
{
    // Replaces the map database's region loader: every region file under the root
    // directory is read and decoded under the regions lock, and regions that no longer
    // load from a file are dropped. The minimap is marked dirty after every LoadAsync.
    [Preserve]
    [HarmonyPatch(typeof(MapChunkDatabaseByRegion))]
    public static class MapDbLoadPatch
    {
        /// <summary>
        /// A region holds 32 by 32 chunks. Each chunk is 256 ushorts, or 512 bytes, so a region
        /// decodes to 1024 × 512 = 524288 bytes.
        /// </summary>
        const int ChunksPerRegion = 32 * 32;
        const int BytesPerChunk = 256 * sizeof(ushort);
        const int BytesPerRegion = ChunksPerRegion * BytesPerChunk;

        [HarmonyPatch(nameof(MapChunkDatabaseByRegion.Load), typeof(string))]
        [HarmonyPrefix]
        public static bool Load_Prefix(MapChunkDatabaseByRegion __instance, string rootDirectory) {
            // A single position is reused and filled by reference for each file name.
            Vector2i regionPos = default;
            // A missing directory leaves m_regions untouched, and the original loader is still
            // skipped.
            if (!SdDirectory.Exists(rootDirectory))
                return false;

            var sw = Stopwatch.StartNew();
            int loaded = 0;
            // One buffer serves every file. Each region fully overwrites it, and chunks are copied
            // out into their own arrays, so stored data never aliases it.
            var raw = new byte[BytesPerRegion];

            lock (__instance.m_regionsLock) {
                // Every region already present starts out stale. Only a successful load clears its
                // key.
                var staleRegions = new HashSet<Vector2i>(__instance.m_regions.Keys);
                foreach (SdFileInfo file in new SdDirectoryInfo(rootDirectory).EnumerateFiles()) {
                    if (!__instance.TryGetRegionPosFromFileName(file.Name, ref regionPos))
                        continue;
                    try {
                        // The position is added before reading so a file that fails to decode
                        // marks its region stale. That region is then removed rather than keeping
                        // its old data.
                        staleRegions.Add(regionPos);
                        var data = ReadRegion(file.FullName, raw);
                        __instance.m_regions[regionPos] = data;
                        staleRegions.Remove(regionPos);
                        loaded++;
                    } catch (Exception ex) {
                        // The failure is logged and the scan continues with the next file.
                        Log.Warning($"[Uncover] Failed to load fog map region ({regionPos.x}, {regionPos.y}) from '{file.FullName}': {ex}");
                    }
                }
                // Removes regions that had no matching file or whose file failed. Removing a key
                // that is absent does nothing.
                foreach (Vector2i stale in staleRegions)
                    __instance.m_regions.Remove(stale);
            }
            Log.Out($"[Uncover] Fog map database loaded: {loaded} region(s) in {sw.Elapsed.TotalSeconds:0.00}s (off the main thread).");
            // Returning false skips the original Load in both exit paths.
            return false;   // skip the original loader
        }

        static MapChunkDatabaseByRegion.RegionData ReadRegion(string path, byte[] raw) {
            // Expected layout is a 4-byte header followed by a gzip stream of at least
            // BytesPerRegion bytes. Anything after that is not read.
            using (Stream fs = SdFile.Open(path, FileMode.Open, FileAccess.Read)) {
                // Skip the 4-byte version header, then inflate the region payload.
                int header = 0;
                while (header < 4) {
                    // Stream.Read may return fewer bytes than asked, so the loop continues until
                    // all four header bytes are consumed.
                    int read = fs.Read(raw, 0, 4 - header);
                    if (read <= 0)
                        throw new EndOfStreamException("region file shorter than its version header");
                    header += read;
                }
                using (var gzip = new GZipStream(fs, CompressionMode.Decompress)) {
                    int total = 0;
                    // GZipStream reads can also be partial, so this loops until the whole region
                    // is filled. A short stream throws, and Load_Prefix catches it.
                    while (total < BytesPerRegion) {
                        int read = gzip.Read(raw, total, BytesPerRegion - total);
                        if (read <= 0)
                            throw new EndOfStreamException($"region data truncated at {total}/{BytesPerRegion} bytes");
                        total += read;
                    }
                }
            }

            var data = new MapChunkDatabaseByRegion.RegionData();
            // Chunk i starts at byte i × 512. A block with no nonzero byte is not stored.
            for (int i = 0; i < ChunksPerRegion; i++) {
                int offset = i * BytesPerChunk;
                bool any = false;
                for (int b = 0; b < BytesPerChunk; b++) {
                    if (raw[offset + b] != 0) { any = true; break; }
                }
                if (!any)
                    continue;   // an all-zero block stays a null slot

                // 512 bytes -> ushort[256], little endian.
                var chunk = new ushort[256];
                Buffer.BlockCopy(raw, offset, chunk, 0, BytesPerChunk);
                // The index splits into row i >> 5 and column i & 31. E.g. chunk 70 lands in
                // [2][6].
                data.m_regionData[i >> 5][i & 31] = chunk;
            }
            data.m_lastRegionPath = path;
            // Freshly loaded data matches the file on disk, so the region is not flagged dirty.
            data.m_dirty = false;
            return data;
        }

        [HarmonyPatch(nameof(MapChunkDatabaseByRegion.LoadAsync))]
        [HarmonyPostfix]
        public static void LoadAsync_Postfix() => MinimapTexture.MarkDirty();
    }
}
