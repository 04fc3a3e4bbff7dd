/*
 * Checks that the player's fog map database survives a restart and that loading a map directory
 * keeps only the regions whose files decode. The first test reveals ground at chunk (0, 0) and
 * walks away. It then quits, counts the region files written, restarts and waits for the load
 * message carrying that count before comparing colours. The second test builds a region database
 * by hand, saves it, and loads it twice: once intact, and once after region files have been cut
 * short, shrunk below a header or deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Uncover.Tests
{
    // Job 10: the player's map database (fog map) loads through MapDbLoadPatch.
    public class FogMapTests
    {
        /// <summary>
        /// Read anew on every access, so after a restart it returns the new game's database, not
        /// the one from before the quit.
        /// </summary>
        private static IMapChunkDatabase Db => GameManager.Instance.Player.ChunkObserver.mapDatabase;

        /// <summary>
        /// Each call yields a fresh directory name under the temp folder, so no two tests share
        /// save data; nothing is created here.
        /// </summary>
        private static string TempDir() => Path.Combine(Path.GetTempPath(), "uncover-tests", Guid.NewGuid().ToString("N"));

        [Fact]
        public void RevealedMapLoadsAfterRestart()
        {
            string save = Path.Combine(TempDir(), "save");
            TestGame.Start(1024, save);
            TestGame.Frames(10);
            long home = WorldChunkCache.MakeChunkKey(0, 0);
            ushort[] homeColors = Db.GetMapColors(home);
            Assert.NotNull(homeColors);
            GameManager.Instance.Player.Move(-400f, -400f);
            TestGame.Frames(10);
            TestGame.Quit();
            // Counted after the quit so that the load message expected on restart can name the
            // exact number of regions.
            int files = Directory.GetFiles(Path.Combine(save, "Player", "player_map")).Length;

            // The player starts where it quit, far from chunk (0, 0): its colours come from the file.
            TestGame.Start(1024, save);
            // Waiting for the log line, not a fixed number of frames, makes sure the load has
            // finished before the colours are compared.
            TestGame.FramesUntil(() => TestGame.Logged("[Uncover] Fog map database loaded: " + files + " region(s)"));
            Assert.Equal(homeColors, Db.GetMapColors(home));
        }

        // Region slots, broken and vanished files, other file names, and LoadAsync's minimap mark.
        [Fact]
        public void LoadKeepsOnlyRegionsThatDecodeFromTheirFiles()
        {
            TestGame.Start();
            string dir = TempDir();
            string root = Path.Combine(dir, "p_map");
            // 256 distinct values, the same length Mini.Paint writes for one chunk, so any wrong
            // slot or offset shows up as a mismatch.
            var colors = Enumerable.Range(1, 256).Select(i => (ushort)i).ToArray();
            var saved = new MapChunkDatabaseByRegion();
            // These four chunks fall in four different regions, (0, 0), (1, 0), (0, 1) and (-2,
            // -2), as the file names used below show; a chunk at -40 lands in region -2.
            saved.Add(3, 7, colors);
            saved.Add(40, 0, colors);
            saved.Add(0, 40, colors);
            saved.Add(-40, -40, colors);
            saved.Save(root);
            // A file not named like a region must be skipped; the count of 4 below proves it was
            // not taken for a fifth region.
            File.WriteAllText(Path.Combine(root, "notes.txt"), "not a region");

            var db = new MapChunkDatabaseByRegion();
            db.Load(root);
            Assert.Equal(4, db.m_regions.Count);
            Assert.Equal(colors, db.GetMapColors(WorldChunkCache.MakeChunkKey(3, 7)));
            // (7, 3) sits in the same region as (3, 7) but was never added, so an empty slot in a
            // loaded region must read back as null.
            Assert.Null(db.GetMapColors(WorldChunkCache.MakeChunkKey(7, 3)));
            Assert.Equal(colors, db.GetMapColors(WorldChunkCache.MakeChunkKey(-40, -40)));
            // A region just read from disk is expected to be clean, not marked dirty.
            Assert.False(db.m_regions[new Vector2i(0, 0)].m_dirty);

            // Region (1, 0) truncated, region (0, 1) shorter than its header, region (-2, -2) gone.
            byte[] whole = File.ReadAllBytes(Path.Combine(root, "r.1.0.map"));
            // Keeps only the first half of the bytes, so the file ends partway through the region.
            File.WriteAllBytes(Path.Combine(root, "r.1.0.map"), whole.Take(whole.Length / 2).ToArray());
            File.WriteAllBytes(Path.Combine(root, "r.0.1.map"), new byte[] { 1, 0 });
            File.Delete(Path.Combine(root, "r.-2.-2.map"));
            FieldInfo stamp = typeof(MinimapTexture).GetField("_dirtyStamp", BindingFlags.NonPublic | BindingFlags.Static);
            int before = (int)stamp.GetValue(null);
            // The task parameter carries the directory and the player id; "p" inside dir resolves
            // to the same p_map folder as root.
            db.LoadAsync(new ThreadManager.TaskInfo { parameter = new IMapChunkDatabase.DirectoryPlayerId(dir, "p") });
            // LoadAsync must mark the minimap texture dirty exactly once, read here through the
            // private static stamp.
            Assert.Equal(before + 1, (int)stamp.GetValue(null));
            // The three regions loaded before and now broken or gone are dropped, so LoadAsync
            // replaces the contents instead of merging into them.
            Assert.Equal(new[] { new Vector2i(0, 0) }, db.m_regions.Keys.ToArray());
            Assert.Equal(colors, db.GetMapColors(WorldChunkCache.MakeChunkKey(3, 7)));
            Assert.True(TestGame.Logged("Failed to load fog map region (1, 0)"));
            Assert.True(TestGame.Logged("Failed to load fog map region (0, 1)"));
            Assert.True(TestGame.Logged("Fog map database loaded: 1 region(s)"));
        }
    }
}
