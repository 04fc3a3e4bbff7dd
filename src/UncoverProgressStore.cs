/*
 * Stores uncover snapshots as indented JSON in the save-game directory. CurrentPath is one file
 * per world save, and PlayerPath is one file per player key in a subfolder. Load adds validity
 * checks on top of LoadAny, which deserializes as-is. Every file operation catches its exceptions:
 * path lookups and loads return null, while saves and deletes log a warning and continue.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Uncover
{
    // Persisted so a reveal survives a quit or an accidental exit.
    public sealed class UncoverProgressData
    {
        /// <summary>
        /// Saved with a default of 1 for every snapshot written.
        /// </summary>
        public int version = 1;
        public int worldMinX;
        public int worldMinZ;
        public int worldMaxX;
        public int worldMaxZ;
        public int nextTile;
        public int tileCount;
        public int chunksDone;
        public int chunksTotal;
        public double elapsedSeconds;
        public bool completed;

        /// <summary>
        /// Ignored so the derived percent is not written to or read from the file.
        /// </summary>
        [JsonIgnore]
        public int Percent => chunksTotal <= 0
            ? 0
            : (int)Math.Round(100.0 * chunksDone / chunksTotal);
    }

    public static class UncoverProgressStore
    {
        private const string FileName = "UncoverProgress.json";

        /// <summary>Per-player progress file in the save dir, or null if unavailable.</summary>
        public static string PlayerPath(string _playerKey)
        {
            try
            {
                string _saveDir = GameIO.GetSaveGameDir();
                if (string.IsNullOrEmpty(_saveDir) || string.IsNullOrEmpty(_playerKey))
                    return null;
                // Replaces each character the platform forbids in file names, so a key like "a/b"
                // becomes "a_b" and cannot reach another folder.
                foreach (char _c in Path.GetInvalidFileNameChars())
                    _playerKey = _playerKey.Replace(_c, '_');
                return Path.Combine(_saveDir, "UncoverPlayers", _playerKey + ".json");
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Live per-world progress in the save dir.</summary>
        public static string CurrentPath()
        {
            try
            {
                string _saveDir = GameIO.GetSaveGameDir();
                return string.IsNullOrEmpty(_saveDir) ? null
                    : Path.Combine(_saveDir, FileName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static UncoverProgressData Load() => Load(CurrentPath());

        public static UncoverProgressData Load(string path)
        {
            var _data = LoadAny(path);
            // Treats as absent any snapshot that is completed, has no tiles or chunks, or whose
            // next tile is not strictly between 0 and tileCount. A snapshot saved before the first
            // tile finished therefore reads as none.
            if (_data == null || _data.completed
                || _data.tileCount <= 0 || _data.chunksTotal <= 0
                || _data.nextTile <= 0 || _data.nextTile >= _data.tileCount)
                return null;
            return _data;
        }

        public static UncoverProgressData LoadAny(string path)
        {
            try
            {
                if (path == null || !File.Exists(path))
                    return null;
                // Returns the raw record without any validation.
                return JsonConvert.DeserializeObject<UncoverProgressData>(File.ReadAllText(path));
            }
            catch (Exception _e)
            {
                Log.Warning($"[Uncover] Failed to load uncover progress: {_e.Message}");
                return null;
            }
        }

        public static void Save(UncoverProgressData _data) => Save(CurrentPath(), _data);

        public static void Save(string path, UncoverProgressData _data)
        {
            try
            {
                if (path == null)
                    return;
                string _dir = Path.GetDirectoryName(path);
                // The folder is created first because per-player files live in a subfolder that
                // may not exist yet.
                if (!string.IsNullOrEmpty(_dir))
                    Directory.CreateDirectory(_dir);
                File.WriteAllText(path, JsonConvert.SerializeObject(_data, Formatting.Indented));
            }
            catch (Exception _e)
            {
                Log.Warning($"[Uncover] Failed to save uncover progress: {_e.Message}");
            }
        }

        public static void Delete() => Delete(CurrentPath());

        public static void Delete(string path)
        {
            try
            {
                // A missing file is skipped, so calling Delete repeatedly is harmless.
                if (path != null && File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception _e)
            {
                Log.Warning($"[Uncover] Failed to delete uncover progress: {_e.Message}");
            }
        }
    }
}
