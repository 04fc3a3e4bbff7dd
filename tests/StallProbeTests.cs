using System.Diagnostics;
using System.Linq;
using System.Threading;
using HarmonyLib;
using Xunit;

namespace Uncover.Tests
{
    // Job 15: the stall probe. The test thread runs the frames, so sleeping it stalls the game.
    public class StallProbeTests
    {
        private static int _bakeSleepMs;

        public static void SlowBake() => Thread.Sleep(_bakeSleepMs);

        // Frames at about 50 a second of real time, then a fresh log.
        private static void Breathe(double _seconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < _seconds)
            {
                TestGame.Frames(1);
                Thread.Sleep(20);
            }
            lock (TestGame.Logs) TestGame.Logs.Clear();
        }

        private static string[] Lines(string _part) { lock (TestGame.Logs) return TestGame.Logs.Where(l => l.Contains(_part)).ToArray(); }

        [Fact]
        public void FrameGapLogsAStallReport()
        {
            TestGame.Start();
            Breathe(0.5);
            Thread.Sleep(400);
            TestGame.Frames(1);
            string report = Assert.Single(Lines("[Uncover][Probe] Main-thread stall"));
            Assert.Contains("inside timed methods: none >5ms (stall is elsewhere)", report);
        }

        // Timed methods over 5 ms are listed with their time and calls; short frames are not
        // reported and what they timed is dropped.
        [Fact]
        public void ReportListsOnlyTheStalledFramesSlowMethods()
        {
            TestGame.Start();
            TestGame.FramesUntil(() => GameManager.Instance.World.ChunkCache.DisplayedKeys.Count == 81);
            var harmony = new Harmony("uncover.tests.stall");
            harmony.Patch(AccessTools.Method(typeof(ChunkManager), "BakeMeshAssign"), prefix: new HarmonyMethod(typeof(StallProbeTests), nameof(SlowBake)));
            try
            {
                // One step east shows a new column of 9 chunks in one frame.
                _bakeSleepMs = 40;
                Breathe(0.5);
                GameManager.Instance.Player.Move(16f, 0f);
                TestGame.Frames(2);
                string report = Assert.Single(Lines("Main-thread stall"));
                Assert.Matches(@"ChunkManager\.CopyChunksToUnity=0\.\d{3}s/1x", report);
                Assert.Matches(@"ChunkManager\.BakeMeshAssign=0\.\d{3}s/9x", report);
                Assert.DoesNotContain("Chunk.OnDisplayBlockEntities=", report);

                _bakeSleepMs = 10;
                Breathe(0.5);
                GameManager.Instance.Player.Move(16f, 0f);
                TestGame.Frames(2);
                Assert.Empty(Lines("Main-thread stall"));
                Thread.Sleep(300);
                TestGame.Frames(1);
                Assert.Contains("none >5ms", Assert.Single(Lines("Main-thread stall")));
            }
            finally
            {
                harmony.UnpatchAll("uncover.tests.stall");
            }
        }

        // The watchdog logs a stuck main thread once per stall, and again after it breathes.
        [Fact]
        public void WatchdogLogsOncePerStall()
        {
            TestGame.Start();
            Breathe(0.7);
            Thread.Sleep(2600);
            TestGame.Frames(1);
            Assert.Contains("(still stalled)", Assert.Single(Lines("[Uncover][Probe] Main thread unresponsive for ")));
            Assert.Matches(@"Main-thread stall 2\.\d\ds", Assert.Single(Lines("Main-thread stall")));
            Breathe(0.7);
            Thread.Sleep(1600);
            TestGame.Frames(1);
            Assert.Single(Lines("Main thread unresponsive"));
        }
    }
}
