/*
 * Exercises the multiplayer path of the map reveal: requests sent by a client's kit, the jobs the
 * server runs for each remote player, and the status and chunk packages a client follows. Fake
 * stands in for a remote client, and its Send parses every outgoing byte array back into a
 * package, so assertions see only what really crossed the wire. Private package fields are read by
 * reflection through F. RoundTrip and Deliver push packages through ToBytes and ParsePackage
 * before processing them. Server tests step frames with TestGame.FramesUntil until a fake's newest
 * status reaches the wanted state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Uncover.Tests
{
    public class RemoteJobsTests
    {
        // A remote player as the server sees it: every package sent to it is read back as bytes.
        private sealed class Fake
        {
            /// <summary>
            /// The ClientInfo handed to server code; its Send delegate is the only way packages
            /// reach this fake.
            /// </summary>
            public readonly ClientInfo Client;
            public readonly List<NetPackage> Got = new List<NetPackage>();
            // The progress file's next tile each time a Running status carried a checkpoint.
            public readonly List<int> CheckpointTiles = new List<int>();

            public Fake(string _name)
            {
                Client = new ClientInfo { playerName = _name, InternalId = new PlatformUserIdentifier(_name) };
                // Parses each byte array as it is sent, so a package that cannot be parsed fails
                // inside the server call. When a Running status carries the checkpoint flag, the
                // progress file is read at that moment, recording which tile had been saved when
                // the client was told.
                Client.Send = b =>
                {
                    NetPackage p = NetPackageManager.ParsePackage(b, null);
                    Got.Add(p);
                    if (p is NetPackageUncoverStatus s && F<bool>(s, "_checkpoint") && State(s) == UncoverRemoteState.Running)
                        CheckpointTiles.Add(UncoverProgressStore.LoadAny(Path).nextTile);
                };
            }

            public string Path => UncoverProgressStore.PlayerPath(Client.playerName);
            public List<NetPackageUncoverStatus> Statuses => Got.OfType<NetPackageUncoverStatus>().ToList();
            public NetPackageUncoverStatus LastStatus => Statuses.Last();
            /// <summary>
            /// Idle until a status arrives, then the state of the newest one.
            /// </summary>
            public UncoverRemoteState Last => Statuses.Count == 0 ? UncoverRemoteState.Idle : State(LastStatus);
            /// <summary>
            /// Counts Running statuses; waiting for three or more means the job has sent several
            /// progress updates past its start.
            /// </summary>
            public int Running => Statuses.Count(s => State(s) == UncoverRemoteState.Running);
            /// <summary>
            /// Flattens the keys of every chunk package received. Duplicates are kept, so tests use
            /// Distinct to count unique chunks.
            /// </summary>
            public List<long> Keys => Got.OfType<NetPackageMapChunks>().SelectMany(p => F<List<long>>(p, "_keys")).ToList();
            /// <summary>
            /// Runs the console line synchronously as this client and joins the output lines with
            /// newlines.
            /// </summary>
            public string Console(string _line) => string.Join("\n", SdtdConsole.Instance.ExecuteSync(_line, Client));
        }

        /// <summary>
        /// Reads a non-public instance field by name. GetField returns null for an unknown name, so
        /// a wrong name fails with a NullReferenceException at GetValue.
        /// </summary>
        private static T F<T>(object _o, string _field) =>
            (T)_o.GetType().GetField(_field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_o);

        private static UncoverRemoteState State(NetPackageUncoverStatus _s) => F<UncoverRemoteState>(_s, "_state");

        /// <summary>
        /// Serializes and parses back, so a test sees only what survives the byte format.
        /// </summary>
        private static T RoundTrip<T>(T _p) where T : NetPackage => (T)NetPackageManager.ParsePackage(_p.ToBytes(), null);

        /// <summary>
        /// Processes a round-tripped copy as if it had arrived from the server, against the current
        /// world.
        /// </summary>
        private static void Deliver(NetPackage _p) =>
            RoundTrip(_p).ProcessPackage(GameManager.Instance.World, GameManager.Instance);

        /// <summary>
        /// The ETA is fixed at 5 seconds; callers vary only the state, the counts, the checkpoint
        /// flag and the message.
        /// </summary>
        private static NetPackageUncoverStatus Status(UncoverRemoteState _st, int _done, int _total, bool _checkpoint, string _msg) =>
            NetPackageManager.GetPackage<NetPackageUncoverStatus>().Setup(_st, _done, _total, 5f, _checkpoint, _msg);

        // Job 5, client path: the kit on a client sends its request to the server over the wire.
        [Fact]
        public void KitOnAClientSendsItsRequestToTheServer()
        {
            // Quits any game left by an earlier test, so the client start below opens its own
            // connection.
            TestGame.Quit();
            var server = new NetServer(47120);
            var requests = new ConcurrentQueue<UncoverRequest>();
            var serverThread = new Thread(() =>
            {
                NetLink link;
                while (!server.Accepted.TryDequeue(out link)) Thread.Sleep(5);
                // Stops after two requests or 1000 rounds, about five seconds of 5 ms sleeps.
                for (int i = 0; i < 1000 && requests.Count < 2; i++)
                {
                    while (link.Received.TryDequeue(out (NetLink.Kind kind, byte[] data) f))
                    {
                        if (f.kind == NetLink.Kind.Hello)
                            link.SendFrame(NetLink.Kind.WorldInfo, BitConverter.GetBytes(256).Concat(BitConverter.GetBytes(1)).ToArray());
                        if (f.kind == NetLink.Kind.Package && NetPackageManager.ParsePackage(f.data, null) is NetPackageUncoverRequest r)
                            requests.Enqueue(F<UncoverRequest>(r, "_request"));
                    }
                    Thread.Sleep(5);
                }
            });
            serverThread.Start();
            try
            {
                GameManager gm = TestGame.Start(256, _mode: GameMode.Client, _port: 47120, _name: "dave");
                // The two uses must reach the server as Toggle and then Status, in that order.
                Assert.True(gm.UseHeldItem(0));
                Assert.True(gm.UseHeldItem(1));
                // Waits up to ten seconds. The queue is checked either way, so a timeout shows up
                // as a missing request.
                serverThread.Join(10000);
                Assert.Equal(new[] { UncoverRequest.Toggle, UncoverRequest.Status }, requests.ToArray());
            }
            finally
            {
                // Runs in finally so the client quits and the port is freed even when an assertion
                // fails.
                TestGame.Quit();
                server.Stop();
            }
        }

        // Job 6: a remote player's console line runs their job on the server, which streams the map.
        [Fact]
        public void ServerUncoversTheMapForARemotePlayer()
        {
            // A world of size 512 holds 32 × 32 = 1,024 chunks, which the console reply and the
            // key count below both check.
            GameManager gm = TestGame.Start(512, _mode: GameMode.Server, _port: 47110);
            var a = new Fake("alice");
            Assert.Contains("Uncovering the whole map (1,024 chunks)", a.Console("uncover"));
            Assert.Equal(UncoverRemoteState.Running, a.Last);
            TestGame.FramesUntil(() => a.Last == UncoverRemoteState.Done);

            List<long> keys = a.Keys;
            // Distinct proves every chunk arrived at least once, however often some were sent.
            Assert.Equal(32 * 32, keys.Distinct().Count());
            NetPackageMapChunks first = a.Got.OfType<NetPackageMapChunks>().First();
            // The first key's colors must equal the server world's own map colors for that chunk,
            // so the stream carries real chunk data.
            long key = F<List<long>>(first, "_keys")[0];
            Assert.Equal(gm.World.GetChunkSync(WorldChunkCache.ExtractX(key), WorldChunkCache.ExtractZ(key)).GetMapColors(),
                F<List<ushort[]>>(first, "_colors")[0]);
            // Exactly one Running checkpoint, at which the saved file's next tile was 8. With 16
            // tiles of 64 chunks, that is 512 of 1024 chunks.
            Assert.Equal(new[] { 8 }, a.CheckpointTiles);
            Assert.Contains(a.Statuses, s => State(s) == UncoverRemoteState.Running && F<float>(s, "_eta") >= 0f);
            // The final Done status is itself a checkpoint, reports all 1024 chunks, and leaves
            // the player's progress file marked completed.
            Assert.True(F<bool>(a.LastStatus, "_checkpoint"));
            Assert.Equal(1024, F<int>(a.LastStatus, "_done"));
            Assert.True(UncoverProgressStore.LoadAny(a.Path).completed);
            // Once the job has finished, alice has nothing to pause.
            Assert.Equal("uncover is not running.", a.Console("uncover pause"));
        }

        // Job 7: status packages from the server drive the client's HUD, map saving and state.
        [Fact]
        public void ClientFollowsTheServersStatus()
        {
            GameManager gm = TestGame.Start(256);
            var db = (MapChunkDatabaseByRegion)gm.Player.ChunkObserver.mapDatabase;
            int before = db.ChunkCount();
            var colors = Enumerable.Repeat((ushort)0x1234, 256).ToArray();
            // A chunk package with a single key at chunk 100,100 must add exactly one chunk to the
            // local map database.
            Deliver(new NetPackageMapChunks().Setup(new List<long> { WorldChunkCache.MakeChunkKey(100, 100) }, new List<ushort[]> { colors }));
            Assert.Equal(before + 1, db.ChunkCount());

            Deliver(Status(UncoverRemoteState.Running, 64, 256, false, ""));
            TestGame.Frames(2);
            Assert.NotNull(GuiSystem.Find("Uncovering Map"));
            // 64 of 256 is shown as 25%, with three spaces before the count.
            Assert.NotNull(GuiSystem.Find("25%   (64 / 256 chunks)"));

            Deliver(Status(UncoverRemoteState.Resyncing, 128, 256, false, ""));
            TestGame.Frames(2);
            Assert.NotNull(GuiSystem.Find("Receiving Map"));

            Deliver(Status(UncoverRemoteState.Paused, 128, 256, true, "paused by the server"));
            TestGame.Frames(2);
            Assert.NotNull(GuiSystem.Find("Uncover paused"));
            Assert.NotNull(GuiSystem.Find("Paused — use the Map Uncover Kit to resume"));
            Assert.Contains("paused by the server", GameManager.Tooltips);
            ThreadManager.WaitForTasks();
            // WaitForTasks lets background saving finish. The checkpointed Paused status must
            // leave the expected region file under player_map.
            Assert.True(File.Exists(Path.Combine(GameIO.GetPlayerDataLocalDir(), "player_map", "r.3.3.map")));

            // A Refused status that arrives while paused leaves LastState at Paused, while a Done
            // status replaces it.
            Deliver(Status(UncoverRemoteState.Refused, 0, 0, false, "no"));
            Assert.Equal(UncoverRemoteState.Paused, UncoverClient.LastState);
            Deliver(Status(UncoverRemoteState.Done, 256, 256, true, ""));
            Assert.Equal(UncoverRemoteState.Done, UncoverClient.LastState);
            // After 30 frames the paused panel has gone. Quitting then resets the client state to
            // Idle.
            TestGame.Frames(30);
            Assert.Null(GuiSystem.Find("Uncover paused"));
            TestGame.Quit();
            Assert.Equal(UncoverRemoteState.Idle, UncoverClient.LastState);
        }

        [Fact]
        public void JobsRunOneAtATimeInArrivalOrderAndADisconnectSaves()
        {
            TestGame.Start(512, _mode: GameMode.Server, _port: 47111);
            // c asks twice through the console, and the second reply reports queue position 2,
            // behind b while a runs.
            Fake a = new Fake("a"), b = new Fake("b"), c = new Fake("c");
            UncoverRemoteJobs.HandleItemRequest(a.Client, UncoverRequest.Toggle);
            UncoverRemoteJobs.HandleItemRequest(b.Client, UncoverRequest.Toggle);
            Assert.Contains("already queued (position 2)", c.Console("uncover") + c.Console("uncover"));
            Assert.Equal(new[] { UncoverRemoteState.Running, UncoverRemoteState.Queued, UncoverRemoteState.Queued }, new[] { a.Last, b.Last, c.Last });
            // Waits until a has sent several progress updates, so some of its work is done before
            // it leaves.
            TestGame.FramesUntil(() => a.Running >= 3);

            var gone = new ModEvents.SPlayerDisconnectedData { ClientInfo = a.Client };
            // The disconnect is handled synchronously. a's progress is saved partway, b becomes
            // Running at once, and c stays queued.
            ModEvents.PlayerDisconnected.Invoke(ref gone);
            UncoverProgressData saved = UncoverProgressStore.LoadAny(a.Path);
            Assert.True(saved.nextTile > 0 && !saved.completed);
            Assert.Equal(UncoverRemoteState.Running, b.Last);
            Assert.Equal(UncoverRemoteState.Queued, c.Last);
            // Remembers a's chunk count, so the later check proves nothing more was sent to the
            // departed client.
            int aChunks = a.Keys.Count;

            TestGame.FramesUntil(() => b.Last == UncoverRemoteState.Done);
            Assert.Equal(UncoverRemoteState.Running, c.Last);
            TestGame.FramesUntil(() => c.Last == UncoverRemoteState.Done);
            Assert.Equal(aChunks, a.Keys.Count);
            Assert.Equal(1024, c.Keys.Distinct().Count());
        }

        [Fact]
        public void ResumeContinuesAtTheSavedTileAndAnotherWorldsSnapshotStartsOver()
        {
            TestGame.Start(512, _mode: GameMode.Server, _port: 47112);
            var a = new Fake("a");
            a.Console("uncover");
            TestGame.FramesUntil(() => a.Running >= 3);
            // Pausing sends a Paused status that is also a checkpoint.
            Assert.StartsWith("uncover paused at", a.Console("uncover pause"));
            Assert.Equal(UncoverRemoteState.Paused, a.Last);
            Assert.True(F<bool>(a.LastStatus, "_checkpoint"));
            UncoverProgressData saved = UncoverProgressStore.LoadAny(a.Path);
            // With a saved run, a plain uncover offers it instead of starting, quoting the saved
            // percent.
            Assert.Contains($"interrupted uncover run at {saved.Percent}%", a.Console("uncover"));

            // Clears the received packages, so the key count covers only the resumed part.
            a.Got.Clear();
            Assert.StartsWith("Resuming uncover at", a.Console("uncover resume"));
            TestGame.FramesUntil(() => a.Last == UncoverRemoteState.Done);
            // Resuming from tile n sends only 1024 − 64n chunks; for nextTile 8 that is 512. Chunk
            // −16,−16, the world's lowest corner, lies in a finished tile and must not be sent
            // again.
            Assert.Equal(1024 - saved.nextTile * 64, a.Keys.Distinct().Count());
            Assert.DoesNotContain(WorldChunkCache.MakeChunkKey(-16, -16), a.Keys);

            var b = new Fake("b");
            // The snapshot's world bounds differ from this 512 world, so resume discards it, logs
            // the mismatch and starts again from 0.
            UncoverProgressStore.Save(b.Path, new UncoverProgressData { worldMinX = -4096, worldMinZ = -4096, worldMaxX = 4095, worldMaxZ = 4095, nextTile = 5, tileCount = 1024, chunksDone = 320, chunksTotal = 65536 });
            Assert.StartsWith("Uncovering the whole map", b.Console("uncover resume"));
            Assert.True(TestGame.Logged("for a different world rect"));
            Assert.Equal(0, F<int>(b.LastStatus, "_done"));
        }

        [Fact]
        public void ACompletedMapIsResentAndNewStartsOver()
        {
            TestGame.Start(256, _mode: GameMode.Server, _port: 47114);
            var a = new Fake("a");
            UncoverRemoteJobs.HandleItemRequest(a.Client, UncoverRequest.Toggle);
            TestGame.FramesUntil(() => a.Last == UncoverRemoteState.Done);

            a.Got.Clear();
            // A second Toggle after completion resends the finished map, reported as Resyncing,
            // and the progress file stays completed.
            UncoverRemoteJobs.HandleItemRequest(a.Client, UncoverRequest.Toggle);
            Assert.Equal(UncoverRemoteState.Resyncing, a.Last);
            TestGame.FramesUntil(() => a.Last == UncoverRemoteState.Done);
            Assert.Equal(256, a.Keys.Distinct().Count());
            Assert.True(UncoverProgressStore.LoadAny(a.Path).completed);

            // uncover new deletes the completed progress file and starts a fresh run.
            Assert.StartsWith("Uncovering the whole map", a.Console("uncover new"));
            Assert.Equal(UncoverRemoteState.Running, a.Last);
            Assert.Null(UncoverProgressStore.LoadAny(a.Path));
        }

        [Fact]
        public void ShutdownSavesAndASpawningPlayerHearsOfTheirPausedRun()
        {
            // A fresh save folder under temp, so the second start finds only the progress left by
            // the first.
            string save = Path.Combine(Path.GetTempPath(), "uncover-tests", Guid.NewGuid().ToString("N"), "save");
            TestGame.Start(512, _saveDir: save, _mode: GameMode.Server, _port: 47113);
            var a = new Fake("a");
            UncoverRemoteJobs.HandleItemRequest(a.Client, UncoverRequest.Toggle);
            TestGame.FramesUntil(() => a.Running >= 3);
            // Quitting the server mid-job must save the job's progress as unfinished.
            TestGame.Quit();
            UncoverProgressData saved = UncoverProgressStore.LoadAny(a.Path);
            Assert.True(saved.nextTile > 0 && !saved.completed);

            TestGame.Start(512, _saveDir: save, _mode: GameMode.Server, _port: 47113);
            Fake again = new Fake("a"), other = new Fake("b");
            // Both players spawn, but only the one with a saved run hears of it.
            foreach (Fake f in new[] { again, other })
            {
                var spawned = new ModEvents.SPlayerSpawnedInWorldData { ClientInfo = f.Client };
                ModEvents.PlayerSpawnedInWorld.Invoke(ref spawned);
            }
            Assert.Equal(UncoverRemoteState.Paused, again.Last);
            // The Paused status carries the saved done count and a total of 1024, while the other
            // player receives nothing at all.
            Assert.Equal(saved.chunksDone, F<int>(again.LastStatus, "_done"));
            Assert.Equal(1024, F<int>(again.LastStatus, "_total"));
            Assert.Empty(other.Got);
        }

        [Fact]
        public void AStartTheServerCannotMakeIsRefusedAndNoJobIsIdle()
        {
            TestGame.Start(256, _mode: GameMode.Server, _port: 47115);
            var a = new Fake("a");
            // A Save Data Limit of 1 makes the start impossible. The refusal names the limit, and
            // a later Status answers Idle because no job was kept.
            GamePrefs.Set(EnumGamePrefs.SaveDataLimit, 1);
            UncoverRemoteJobs.HandleItemRequest(a.Client, UncoverRequest.Toggle);
            Assert.Equal(UncoverRemoteState.Refused, a.Last);
            Assert.Contains("Save Data Limit", F<string>(a.LastStatus, "_message"));
            UncoverRemoteJobs.HandleItemRequest(a.Client, UncoverRequest.Status);
            Assert.Equal(UncoverRemoteState.Idle, a.Last);
        }

        [Fact]
        public void PackagesCrossAsBytes()
        {
            TestGame.Start(256);
            foreach (UncoverRequest r in new[] { UncoverRequest.Toggle, UncoverRequest.Status })
                Assert.Equal(r, F<UncoverRequest>(RoundTrip(new NetPackageUncoverRequest().Setup(r)), "_request"));

            // A null message comes back as an empty string.
            NetPackageUncoverStatus s = RoundTrip(new NetPackageUncoverStatus().Setup(UncoverRemoteState.Resyncing, 7, 9, 1.5f, true, null));
            Assert.Equal((UncoverRemoteState.Resyncing, 7, 9, 1.5f, true, ""),
                (State(s), F<int>(s, "_done"), F<int>(s, "_total"), F<float>(s, "_eta"), F<bool>(s, "_checkpoint"), F<string>(s, "_message")));

            // The colors reach both ends of the ushort range and the keys include negative
            // coordinates, so sign and width must survive the byte format.
            var c1 = Enumerable.Range(0, 256).Select(i => (ushort)i).ToArray();
            var c2 = Enumerable.Range(0, 256).Select(i => (ushort)(65535 - i)).ToArray();
            var keys = new List<long> { WorldChunkCache.MakeChunkKey(-3, 5), WorldChunkCache.MakeChunkKey(7, -9) };
            NetPackageMapChunks m = RoundTrip(new NetPackageMapChunks().Setup(keys, new List<ushort[]> { c1, c2 }));
            Assert.Equal(keys, F<List<long>>(m, "_keys"));
            Assert.Equal(new[] { c1, c2 }, F<List<ushort[]>>(m, "_colors"));
        }
    }
}
