// Stand-in for the game's small utility API (log, vectors, colours, paths, files, threads,
// prefs, stats, localisation, effects): what the mod calls, doing the real work.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

public static class Log
{
    public static event Action<string> LogLine;
    private static readonly object Sync = new object();

    public static void Out(string _format, params object[] _args) => Write("INF", _format, _args);
    public static void Warning(string _format, params object[] _args) => Write("WRN", _format, _args);
    public static void Error(string _format, params object[] _args) => Write("ERR", _format, _args);

    private static void Write(string _level, string _format, object[] _args)
    {
        string line = _level + " " + (_args == null || _args.Length == 0 ? _format : string.Format(_format, _args));
        lock (Sync)
            LogLine?.Invoke(line);
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;
    public Vector2i(int _x, int _y) { x = _x; y = _y; }
    public static Vector2i operator +(Vector2i a, Vector2i b) => new Vector2i(a.x + b.x, a.y + b.y);
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i o) => this == o;
    public override bool Equals(object o) => o is Vector2i v && this == v;
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public override string ToString() => $"{x}, {y}";
}

public struct Vector3i
{
    public int x;
    public int y;
    public int z;
    public Vector3i(int _x, int _y, int _z) { x = _x; y = _y; z = _z; }
    public override string ToString() => $"{x}, {y}, {z}";
}

public static class Utils
{
    // A map colour packs 5 bits per channel (r in bits 10-14, g 5-9, b 0-4).
    public static Color32 FromColor5To32(ushort _c)
    {
        return new Color32((byte)(((_c >> 10) & 31) * 255 / 31), (byte)(((_c >> 5) & 31) * 255 / 31), (byte)((_c & 31) * 255 / 31), 255);
    }

    public static ushort ToColor5(Color32 _c) => (ushort)(((_c.r * 31 / 255) << 10) | ((_c.g * 31 / 255) << 5) | (_c.b * 31 / 255));

    public static float FastClamp(float _v, float _min, float _max) => _v < _min ? _min : (_v > _max ? _max : _v);
}

public static class StringExtensions
{
    public static bool EqualsCaseInsensitive(this string _a, string _b) => string.Equals(_a, _b, StringComparison.OrdinalIgnoreCase);
}

public static class GameIO
{
    // Set by the game's start: the folder of the current save, and of the user's data.
    public static string SaveGameDir;
    public static string UserDataDir;

    public static string GetSaveGameDir() => SaveGameDir;
    public static string GetUserGameDataDir() => UserDataDir;
    public static string GetPlayerDataLocalDir() => SaveGameDir == null ? null : Path.Combine(SaveGameDir, "Player");
}

public static class SdDirectory
{
    public static bool Exists(string _path) => Directory.Exists(_path);
}

public class SdFileInfo
{
    private readonly FileInfo _info;
    public SdFileInfo(FileInfo _fi) { _info = _fi; }
    public string Name => _info.Name;
    public string FullName => _info.FullName;
}

public class SdDirectoryInfo
{
    private readonly DirectoryInfo _info;
    public SdDirectoryInfo(string _path) { _info = new DirectoryInfo(_path); }
    public IEnumerable<SdFileInfo> EnumerateFiles()
    {
        foreach (FileInfo f in _info.EnumerateFiles())
            yield return new SdFileInfo(f);
    }
}

public static class SdFile
{
    public static Stream Open(string _path, FileMode _mode, FileAccess _access) => File.Open(_path, _mode, _access);
}

// Runs single tasks on a worker thread; the game waits for them on shutdown.
public static class ThreadManager
{
    public class TaskInfo
    {
        public object parameter;
    }

    private static int _pending;

    public static void AddSingleTask(Action<TaskInfo> _task, object _parameter = null, Action<TaskInfo> _endEvent = null, bool _exitOnShutdown = true)
    {
        var info = new TaskInfo { parameter = _parameter };
        Interlocked.Increment(ref _pending);
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                _task(info);
                _endEvent?.Invoke(info);
            }
            catch (Exception ex)
            {
                Log.Error("Task failed: " + ex);
            }
            finally
            {
                Interlocked.Decrement(ref _pending);
            }
        });
    }

    public static void WaitForTasks()
    {
        while (Volatile.Read(ref _pending) > 0)
            Thread.Sleep(5);
    }
}

public enum EnumGamePrefs { SaveDataLimit }

// Game preferences, typed with `sg NAME VALUE` in the console and saved with the game.
public static class GamePrefs
{
    private static readonly Dictionary<EnumGamePrefs, object> Values = new Dictionary<EnumGamePrefs, object>
    {
        { EnumGamePrefs.SaveDataLimit, -1 },
    };

    public static int GetInt(EnumGamePrefs _pref) => Convert.ToInt32(Values[_pref]);
    public static void Set(EnumGamePrefs _pref, int _value) => Values[_pref] = _value;

    private static string FilePath => GameIO.UserDataDir == null ? null : Path.Combine(GameIO.UserDataDir, "prefs.txt");

    // One "Name=value" line a pref, in the user data folder.
    public static void Load()
    {
        if (FilePath == null || !File.Exists(FilePath))
            return;
        foreach (string line in File.ReadAllLines(FilePath))
        {
            string[] kv = line.Split('=');
            if (kv.Length == 2 && Enum.TryParse(kv[0], out EnumGamePrefs pref) && int.TryParse(kv[1], out int v))
                Values[pref] = v;
        }
    }

    public static void Save()
    {
        if (FilePath != null)
            File.WriteAllLines(FilePath, Values.Select(kv => kv.Key + "=" + kv.Value));
    }
}

public enum EnumGameStats { BloodMoonDay, IsOpenMapWithBuriedTrash }

public static class GameStats
{
    private static readonly Dictionary<EnumGameStats, object> Values = new Dictionary<EnumGameStats, object>
    {
        { EnumGameStats.BloodMoonDay, 7 },
        { EnumGameStats.IsOpenMapWithBuriedTrash, false },
    };

    public static int GetInt(EnumGameStats _stat) => Convert.ToInt32(Values[_stat]);
    public static bool GetBool(EnumGameStats _stat) => Convert.ToBoolean(Values[_stat]);
    public static void Set(EnumGameStats _stat, object _value) => Values[_stat] = _value;
}

public static class GameUtils
{
    // World time counts 1000 ticks an hour, from day 1 at 00:00.
    public static (int Days, int Hours, int Minutes) WorldTimeToElements(ulong _worldTime)
    {
        int days = (int)(_worldTime / 24000UL) + 1;
        int hours = (int)(_worldTime / 1000UL % 24UL);
        int minutes = (int)(_worldTime % 1000UL * 60UL / 1000UL);
        return (days, hours, minutes);
    }
}

public static class Localization
{
    public static readonly Dictionary<string, string> Entries = new Dictionary<string, string>
    {
        { "xuiDay", "Day" },
        { "xuiTime", "Time" },
    };

    public static string Get(string _key, bool _caseInsensitive = false, string _language = null) =>
        Entries.TryGetValue(_key, out string v) ? v : _key;
}

public static class InputUtils
{
    public static bool ShiftKeyPressed => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
}

namespace Audio
{
    public static class Manager
    {
        // No sound device here: the sound is not played.
        public static void PlayInsidePlayerHead(string _sound, int _entityId = -1, float _delay = 0f, bool _isLooping = false, bool _isUnique = false) { }
    }
}

public enum PassiveEffects { NoTimeDisplay }

public static class TagGroup
{
    public class Global { }
}

public struct FastTags<T> { }

public class ItemValue { }
public class Recipe { }

public static class EffectManager
{
    public static float GetValue(PassiveEffects _effect, ItemValue _item, float _baseValue, EntityAlive _entity, Recipe _recipe,
        FastTags<TagGroup.Global> _tags, bool _calcEquipment, bool _calcHoldingItem, bool _calcProgression, bool _calcBuffs,
        bool _calcChallenges, int _seed, bool _useMods, bool _useDurability)
    {
        // Only the entity's buff effects are added to the base value in this stub, and every other
        // argument is ignored; the game's EffectManager also adds the effects of the item,
        // equipment, progression and the other sources that the flags select.
        return _entity != null && _entity.Buffs.Effects.TryGetValue(_effect, out float v) ? _baseValue + v : _baseValue;
    }
}

namespace SandboxOptions
{
    public enum SandboxOptions { ShowTime }

    public static class SandboxOptionManager
    {
        public static readonly Dictionary<SandboxOptions, bool> Values = new Dictionary<SandboxOptions, bool> { { SandboxOptions.ShowTime, true } };
        public static bool GetBool(SandboxOptions _option) => Values[_option];
    }
}

public static class XUiM_Player
{
    public static string GetOutsideTemp(EntityPlayerLocal _player) => $"{Mathf.RoundToInt(_player.Buffs.GetCustomVar("_outsidetemp"))}°F";
}

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public class Mod
{
    public string Name;
    public string Version;
    public string Description;
    public string Path;
}

public static class ModEvents
{
    public struct SWorldShuttingDownData { }

    public struct SPlayerDisconnectedData
    {
        public ClientInfo ClientInfo;
        public bool GameShuttingDown;
    }

    public struct SPlayerSpawnedInWorldData
    {
        public ClientInfo ClientInfo;
        public bool IsLocalPlayer;
        public int EntityId;
    }

    public delegate void Handler<T>(ref T _data);

    public sealed class ModEvent<T>
    {
        private readonly List<Handler<T>> _handlers = new List<Handler<T>>();
        public void RegisterHandler(Handler<T> _handler) => _handlers.Add(_handler);

        public void Invoke(ref T _data)
        {
            foreach (Handler<T> h in _handlers)
            {
                try { h(ref _data); }
                catch (Exception ex) { Log.Error("Mod event handler failed: " + ex); }
            }
        }
    }

    public static readonly ModEvent<SWorldShuttingDownData> WorldShuttingDown = new ModEvent<SWorldShuttingDownData>();
    public static readonly ModEvent<SPlayerDisconnectedData> PlayerDisconnected = new ModEvent<SPlayerDisconnectedData>();
    public static readonly ModEvent<SPlayerSpawnedInWorldData> PlayerSpawnedInWorld = new ModEvent<SPlayerSpawnedInWorldData>();
}
