/*
 * Drives the game for tests: each Start quits any running world, clears the captured logs and
 * tooltips, lifts the save data limit, and starts a fresh game on unique temp folders with the mod
 * folder from the repo's build directory. Log and console lines collect in one shared list that
 * Logged searches. Frames, Click and Press advance the engine by fixed 1/30 s steps, so queued
 * input is handled by the frame that follows it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

// The mod keeps static state and patches once per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Uncover.Tests
{
    // Starts the stand-in game the way the start program does, on fresh folders, with the mod
    // folder that the build writes.
    public static class TestGame
    {
        /// <summary>
        /// Every access locks the list, since lines can be added while frames give worker threads
        /// time.
        /// </summary>
        public static readonly List<string> Logs = new List<string>();
        /// <summary>
        /// Makes sure the two handlers are added only once per process; adding them again would
        /// record each line twice.
        /// </summary>
        private static bool _hooked;

        public static string RepoDir
        {
            get
            {
                // Walks up from the test binary's folder to the first folder holding both stubs
                // and ModInfo.xml. Path.GetDirectoryName returns null past the drive root, which
                // ends the loop.
                for (string d = AppContext.BaseDirectory; d != null; d = Path.GetDirectoryName(d))
                    if (Directory.Exists(Path.Combine(d, "stubs")) && File.Exists(Path.Combine(d, "ModInfo.xml")))
                        return d;
                throw new DirectoryNotFoundException("repo root");
            }
        }

        public static GameManager Start(int _worldSize = 256, string _saveDir = null, string _userDir = null, GameMode _mode = GameMode.SinglePlayer, string _name = "player", int _port = 0)
        {
            if (!_hooked)
            {
                Log.LogLine += l => { lock (Logs) Logs.Add(l); };
                SdtdConsole.Instance.Printed += l => { lock (Logs) Logs.Add(l); };
                _hooked = true;
            }
            // Quitting before the clear keeps shutdown lines from the earlier game out of the new
            // test's log.
            Quit();
            // A new GUID on every call gives each start empty save and user folders, unless the
            // caller passes its own.
            string root = Path.Combine(Path.GetTempPath(), "uncover-tests", Guid.NewGuid().ToString("N"));
            lock (Logs) Logs.Clear();
            GameManager.Tooltips.Clear();
            GamePrefs.Set(EnumGamePrefs.SaveDataLimit, -1);
            return GameManager.StartGame(new GameOptions
            {
                WorldSize = _worldSize,
                SaveDir = _saveDir ?? Path.Combine(root, "save"),
                UserDir = _userDir ?? Path.Combine(root, "user"),
                ModsDir = Path.Combine(RepoDir, "build", "Mods"),
                Mode = _mode,
                PlayerName = _name,
                Port = _port,
            });
        }

        public static void Quit()
        {
            if (GameManager.Instance != null && GameManager.Instance.World != null)
                GameManager.Instance.Quit();
        }

        // Each frame also gives the game's and the mod's worker threads a moment, as a real frame does.
        public static void Frames(int _count)
        {
            for (int i = 0; i < _count; i++)
                Frame();
        }

        private static void Frame()
        {
            Engine.RunFrame(1f / 30f);
            System.Threading.Thread.Sleep(1);
        }

        // Runs frames until the condition holds, failing after the limit.
        public static void FramesUntil(Func<bool> _done, int _limit = 3000)
        {
            // The condition is checked before each frame, so one that already holds runs no
            // frames. After the limit, the assertion checks it one last time.
            for (int i = 0; i < _limit && !_done(); i++)
                Frame();
            Assert.True(_done(), "condition not reached in " + _limit + " frames");
        }

        public static string Console(string _line) => string.Join("\n", SdtdConsole.Instance.ExecuteSync(_line, null));

        public static bool Logged(string _part)
        {
            lock (Logs) return Logs.Exists(l => l.Contains(_part));
        }

        public static void Click(Rect _r) => Click(_r.center.x, _r.center.y);

        /// <summary>
        /// Down and up are queued together and one frame runs, so the whole click is handled in
        /// that frame.
        /// </summary>
        public static void Click(float _x, float _y)
        {
            Engine.QueueEvent(new Event { type = EventType.MouseDown, button = 0, mousePosition = new Vector2(_x, _y) });
            Engine.QueueEvent(new Event { type = EventType.MouseUp, button = 0, mousePosition = new Vector2(_x, _y) });
            Frames(1);
        }

        public static void Press(KeyCode _key, char _c = '\0')
        {
            Engine.QueueEvent(new Event { type = EventType.KeyDown, keyCode = _key, character = _c });
            Frames(1);
        }
    }
}
