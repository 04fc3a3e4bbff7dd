/*
 * Drives the single-player reveal through the uncover console command and checks its replies, the
 * map database, the progress snapshot file, the log and the HUD's drawn labels. The HUD is read
 * from GuiSystem.LastFrame, filtered to draws owned by UncoverHud. HudDone and HudEta parse that
 * text back into numbers. Tests that quit and start again use a unique temporary root, so the
 * second start reuses the same save and user folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Uncover.Tests
{
    // Jobs 2, 3, 4 and 8: the `uncover` command, the whole-map reveal, resuming after a quit, the HUD.
    public class RevealTests
    {
        /// <summary>
        /// The current game's progress file path. It exists only while a checkpointed run is
        /// unfinished.
        /// </summary>
        static string Snapshot => UncoverProgressStore.CurrentPath();
        /// <summary>
        /// A new folder for each call, so tests never see each other's files.
        /// </summary>
        static string Root() => Path.Combine(Path.GetTempPath(), "uncover-tests", Guid.NewGuid().ToString("N"));

        static string[] HudLabels() => GuiSystem.LastFrame
            .Where(r => r.Owner == "UncoverHud" && r.Kind == DrawKind.Label).Select(r => r.Text).ToArray();

        // The done count that the HUD shows, or -1.
        static int HudDone()
        {
            // Matches text such as "(1,024 / 1,024 chunks)". Commas are stripped before parsing,
            // so 1,024 becomes 1024.
            Match bar = HudLabels().Select(t => Regex.Match(t, @"\(([\d,]+) / [\d,]+ chunks\)")).FirstOrDefault(m => m.Success);
            return bar == null ? -1 : int.Parse(bar.Groups[1].Value.Replace(",", ""));
        }

        static int HudEta()
        {
            // Parses "~2m 5s remaining" as 125 and "~40s remaining" as 40. First throws if no ETA
            // label was drawn.
            Match eta = HudLabels().Select(t => Regex.Match(t, @"^~(?:(\d+)m )?(\d+)s remaining$")).First(m => m.Success);
            return (eta.Groups[1].Success ? int.Parse(eta.Groups[1].Value) * 60 : 0) + int.Parse(eta.Groups[2].Value);
        }

        // Job 2: every answer of the console command.
        [Fact]
        public void UncoverCommandPrintsEachMessage()
        {
            ChunkManager.ChunkObserver observer = TestGame.Start(256).Player.ChunkObserver;
            IMapChunkDatabase db = observer.mapDatabase;
            observer.mapDatabase = null;   // as before the player has spawned
            Assert.StartsWith("Local player map database isn't ready yet", TestGame.Console("uncover"));
            observer.mapDatabase = db;
            Assert.Contains("uncover pause   Pause the reveal", TestGame.Console("help uncover"));
            // A limit of 1 MB refuses the start; −1 lets it through.
            TestGame.Console("sg SaveDataLimit 1");
            Assert.StartsWith("uncover refused: the Save Data Limit is 1 MB", TestGame.Console("uncover"));
            TestGame.Console("sg SaveDataLimit -1");
            // A 256 world reports bounds from −128 to 127 on x and z, and 0 to 255 in height.
            Assert.StartsWith("Uncovering the map between -128, 0, -128 and 127, 255, 127.", TestGame.Console("uncover"));
            Assert.StartsWith("uncover is already running. Pause it", TestGame.Console("uncover"));
            Assert.Equal("uncover is already running.", TestGame.Console("uncover restart"));
            TestGame.Frames(1);
            // Waits for at least 64 chunks, so the pause has real progress to save.
            TestGame.FramesUntil(() => HudDone() >= 64);
            Assert.Matches(@"^uncover paused at \d+% — progress saved", TestGame.Console("uncover pause"));
            Assert.Matches(@"^Found an interrupted uncover run at \d+%\. Use ""uncover resume""", TestGame.Console("uncover"));
            Assert.Matches(@"^Resuming uncover at \d+% \(\d+ / 256 chunks already done\)\.$", TestGame.Console("uncover resume"));
            Assert.Matches(@"^uncover stopped at \d+% — progress saved", TestGame.Console("uncover stop"));
            // With no run, stop and pause both answer the same fixed line.
            Assert.Equal("uncover is not running.", TestGame.Console("uncover stop"));
            Assert.Equal("uncover is not running.", TestGame.Console("uncover pause"));
            Assert.StartsWith("Uncovering the map between", TestGame.Console("uncover new"));
            TestGame.Console("uncover stop");
            Assert.StartsWith("Uncovering the map between", TestGame.Console("uncover restart"));
        }

        // Job 3: a run visits every chunk into the map database, logs, checkpoints and finishes.
        [Fact]
        public void RunRevealsEveryChunkWithCheckpointsAndFinishes()
        {
            GameManager gm = TestGame.Start(512);
            TestGame.Console("uncover");
            TestGame.FramesUntil(() => File.Exists(Snapshot));
            UncoverProgressData cp = UncoverProgressStore.Load();
            // The checkpoint falls at tile 8 of 16, after 512 of 1024 chunks, so each tile holds
            // 64 chunks.
            Assert.Equal((8, 16, 512, 1024), (cp.nextTile, cp.tileCount, cp.chunksDone, cp.chunksTotal));
            Assert.True(File.Exists(Path.Combine(GameIO.GetPlayerDataLocalDir(), "player.ttp")));
            Assert.Contains(HudLabels(), t => t.EndsWith("s remaining"));
            // Region files are written by background tasks, so the test waits for them before
            // looking.
            ThreadManager.WaitForTasks();
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(GameIO.GetPlayerDataLocalDir(), "player_map"), "r.*.map"));
            TestGame.FramesUntil(() => !UncoverProcess.IsRunning);
            Assert.True(TestGame.Logged("Map fully uncovered: 1024 chunks in"));
            // The snapshot is deleted once the run completes.
            Assert.False(File.Exists(Snapshot));
            // Progress is logged every 200 chunks, from 0 through 1000.
            for (int n = 0; n <= 1000; n += 200)
                Assert.True(TestGame.Logged($"% ({n}/1024 chunks"), "no log line at " + n);
            var db = (MapChunkDatabaseByRegion)gm.Player.ChunkObserver.mapDatabase;
            Assert.Equal(1024, db.ChunkCount());
            // Every chunk from −16 to 15 on both axes, the whole 512 world, must hold the world's
            // own colors.
            for (int z = -16; z < 16; z++)
                for (int x = -16; x < 16; x++)
                    Assert.Equal(gm.World.GetChunkSync(x, z).GetMapColors(), db.GetMapColors(WorldChunkCache.MakeChunkKey(x, z)));
            TestGame.Frames(20);
            Assert.Empty(HudLabels());
        }

        // Job 4: quitting mid-run, then the same save again offers and resumes the run; another
        // world size starts over.
        [Fact]
        public void QuitMidRunThenResumeOnTheSameSave()
        {
            string root = Root(), save = Path.Combine(root, "save"), user = Path.Combine(root, "user");
            TestGame.Start(512, save, user);
            TestGame.Console("uncover");
            TestGame.FramesUntil(() => File.Exists(Snapshot));
            // A few frames past the first checkpoint, then quit, so the saved tile is at least 8
            // and below 16.
            TestGame.Frames(3);
            TestGame.Quit();
            Assert.True(TestGame.Logged("World shutting down mid-uncover; progress saved for resume."));
            UncoverProgressData snap = UncoverProgressStore.Load(Path.Combine(save, "UncoverProgress.json"));
            Assert.True(snap.nextTile >= 8 && snap.nextTile < 16);

            TestGame.Start(512, save, user);
            ThreadManager.WaitForTasks();
            Assert.StartsWith($"Found an interrupted uncover run at {snap.Percent}%.", TestGame.Console("uncover"));
            Assert.False(UncoverProcess.IsRunning);
            // Each tile is 6.25% (100 / 16) and 64 chunks, so nextTile 9 gives 56% and 576 chunks.
            Assert.StartsWith($"Resuming uncover at {Math.Round(snap.nextTile * 6.25)}% ({snap.nextTile * 64} / 1,024",
                TestGame.Console("uncover resume"));
            TestGame.FramesUntil(() => !UncoverProcess.IsRunning);
            Assert.Equal(1024, ((MapChunkDatabaseByRegion)GameManager.Instance.Player.ChunkObserver.mapDatabase).ChunkCount());

            // The same 512 snapshot, put back under a 256 world, no longer fits the bounds, so
            // resume starts over.
            UncoverProgressStore.Save(Path.Combine(save, "UncoverProgress.json"), snap);
            TestGame.Start(256, save, user);
            Assert.StartsWith("Found an interrupted uncover run", TestGame.Console("uncover"));
            Assert.StartsWith("Uncovering the map between -128, 0, -128", TestGame.Console("uncover resume"));
            Assert.True(TestGame.Logged("Saved uncover progress is for a different world rect; starting over."));
            TestGame.FramesUntil(() => !UncoverProcess.IsRunning);
            Assert.True(TestGame.Logged("Map fully uncovered: 256 chunks"));
        }

        // Job 8: the HUD draws its parts, fades in, shows the paused hint, fades out.
        [Fact]
        public void HudDrawsProgressAndFades()
        {
            TestGame.Start(256);
            TestGame.Frames(20);   // a panel left by an earlier world fades out
            Assert.Empty(HudLabels());
            TestGame.Console("uncover");
            TestGame.Frames(1);
            // The highest alpha among the HUD's draws, used to detect fading in and out.
            float Alpha() => GuiSystem.LastFrame.Where(r => r.Owner == "UncoverHud").Max(r => r.Color.a);
            float first = Alpha();
            TestGame.Frames(1);
            // Alpha rises between the first two frames while the panel fades in.
            Assert.True(first > 0f && first < Alpha());
            TestGame.Frames(4);
            string[] l = HudLabels();
            Assert.Equal("Uncovering Map", l[0]);
            Assert.Matches(@"^(~\d+s remaining|Estimating time remaining…)$", l[1]);
            Assert.Matches(@"^\d+%   \(\d+ / 256 chunks\)$", l[2]);
            // Besides its labels, the panel draws at least four textures.
            Assert.True(GuiSystem.LastFrame.Count(r => r.Owner == "UncoverHud" && r.Kind == DrawKind.Texture) >= 4);
            TestGame.Console("uncover pause");
            TestGame.Frames(1);
            Assert.Equal(new[] { "Uncover paused", UncoverHud.DefaultPausedHint }, HudLabels().Take(2));
            TestGame.Console("uncover resume");
            TestGame.Console("uncover stop");
            // Six frames after stop the panel is partly transparent; ten more remove it.
            TestGame.Frames(6);
            float fading = Alpha();
            Assert.True(fading > 0f && fading < 1f);
            TestGame.Frames(10);
            Assert.Empty(HudLabels());
        }

        // `uncover` offers a snapshot instead of starting; `new` discards it, unless refused;
        // `resume` with nothing saved starts fresh.
        [Fact]
        public void ResumeOfferVersusFreshStart()
        {
            TestGame.Start(256);
            // resume with no snapshot starts a fresh run.
            Assert.StartsWith("Uncovering the map between", TestGame.Console("uncover resume"));
            TestGame.Frames(1);
            TestGame.FramesUntil(() => HudDone() >= 64);
            TestGame.Console("uncover stop");
            Assert.StartsWith("Found an interrupted", TestGame.Console("uncover"));
            Assert.False(UncoverProcess.IsRunning);
            TestGame.Console("sg SaveDataLimit 1");
            // A refused new keeps the snapshot; only an accepted new deletes it.
            Assert.StartsWith("uncover refused", TestGame.Console("uncover new"));
            Assert.True(File.Exists(Snapshot));
            TestGame.Console("sg SaveDataLimit -1");
            Assert.StartsWith("Uncovering the map between", TestGame.Console("uncover new"));
            Assert.False(File.Exists(Snapshot));
            // The fresh run was stopped before any chunk was done, so it reports 0%.
            Assert.StartsWith("uncover stopped at 0%", TestGame.Console("uncover stop"));
        }

        // Load gives only a resumable snapshot.
        [Fact]
        public void LoadFiltersUnresumableSnapshots()
        {
            string path = Path.Combine(Root(), "p.json");
            UncoverProgressData Saved(Action<UncoverProgressData> _edit)
            {
                // A resumable baseline at tile 3 of 16; each edit below breaks one condition.
                var d = new UncoverProgressData { nextTile = 3, tileCount = 16, chunksDone = 192, chunksTotal = 1024 };
                _edit(d);
                UncoverProgressStore.Save(path, d);
                return UncoverProgressStore.Load(path);
            }
            Assert.NotNull(Saved(d => { }));
            // A completed run, tile 0, tile 16 (equal to tileCount) and empty totals all load as
            // null.
            Assert.Null(Saved(d => d.completed = true));
            Assert.Null(Saved(d => d.nextTile = 0));
            Assert.Null(Saved(d => d.nextTile = 16));
            Assert.Null(Saved(d => { d.tileCount = 0; d.chunksTotal = 0; }));
            // An empty file also loads as null instead of throwing.
            File.WriteAllText(path, "");
            Assert.Null(UncoverProgressStore.Load(path));
        }

        // The percent carries over a pause; the ETA counts this session's chunks and time only, and
        // the final total adds the earlier sessions' time.
        [Fact]
        public void PercentAndEtaAcrossAResume()
        {
            int budget = ChunkManager.GenerateBudgetPerFrame;
            // A budget of 8 chunks per frame slows the run enough to measure the ETA; finally
            // restores the old value for other tests.
            ChunkManager.GenerateBudgetPerFrame = 8;
            try
            {
                TestGame.Start(512);
                TestGame.Console("uncover");
                TestGame.FramesUntil(() => File.Exists(Snapshot));
                Assert.StartsWith("uncover paused at 50%", TestGame.Console("uncover pause"));
                double before = UncoverProgressStore.Load().elapsedSeconds;
                // These 30 paused frames must not add to the elapsed time.
                TestGame.Frames(30);
                Assert.StartsWith("Found an interrupted uncover run at 50%", TestGame.Console("uncover"));
                Assert.StartsWith("Resuming uncover at 50% (512 / 1,024 chunks already done)", TestGame.Console("uncover resume"));
                TestGame.Frames(15);
                int done = HudDone();
                // The ETA is the remaining chunks times this session's seconds per chunk: 15
                // frames of 1/30 s is 0.5 s over done − 512 chunks. For example, done 632 gives
                // 392 × 0.5 / 120 ≈ 1.6 s.
                float expected = (1024 - done) * (0.5f / (done - 512));
                Assert.InRange(HudEta(), expected - 1f, expected + 1f);
                int frames = 15;
                // Counts every further frame. At 30 frames per second the logged total should be
                // the earlier seconds plus frames / 30, within 0.1 s.
                while (UncoverProcess.IsRunning) { TestGame.Frames(1); frames++; }
                Match total = Regex.Match(TestGame.Logs.Last(l => l.Contains("Map fully uncovered")), @"in ([\d.]+)s");
                Assert.InRange(double.Parse(total.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                    before + frames / 30.0 - 0.1, before + frames / 30.0 + 0.1);
            }
            finally
            {
                ChunkManager.GenerateBudgetPerFrame = budget;
            }
        }
    }
}
