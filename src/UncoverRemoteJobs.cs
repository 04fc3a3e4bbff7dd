using System.Collections.Generic;
using UnityEngine;

namespace Uncover
{
    /// <summary>What a client asks of the server; sent as one byte.</summary>
    public enum UncoverRequest : byte { Toggle, Status }

    /// <summary>A remote player's job state as the server reports it; sent as one byte.</summary>
    public enum UncoverRemoteState : byte { Idle, Queued, Running, Resyncing, Paused, Done, Refused }

    // Server side of the reveal for remote players: a visitor walks the world for one player at a
    // time and streams each chunk's map colours to that player's client; the other players' jobs
    // wait in line. Progress is kept per player (UncoverProgressStore.PlayerPath) so a pause, a
    // disconnect or a server restart resumes where it stopped, and a finished map can be re-sent.
    public static class UncoverRemoteJobs
    {
        // The player's progress file is written (and the client saves its map) every this many tiles.
        private const int TilesPerCheckpoint = 8;

        private sealed class Job
        {
            public ClientInfo client;
            public string key;
            public string path;
            public int fromTile;
            public double elapsedBefore;
            // A re-send of a finished map: no progress is written, the file stays completed.
            public bool resync;
            public UncoverVisitor visitor;
            public int tilesSinceCheckpoint;
            public List<long> keys = new List<long>();
            public List<ushort[]> colors = new List<ushort[]>();
        }

        private static Job _running;
        // Waiting jobs, first come first served.
        private static readonly List<Job> _queue = new List<Job>();

        public static string HandleConsole(ClientInfo _client, string _arg)
        {
            string key = _client.InternalId.CombinedString;
            string path = UncoverProgressStore.PlayerPath(key);
            Job job = Find(key);
            bool refused = false, halted = false;
            string message;

            if (_arg.EqualsCaseInsensitive("stop") || _arg.EqualsCaseInsensitive("pause"))
            {
                if (job == null)
                {
                    message = "uncover is not running.";
                }
                else
                {
                    int pct = JobPercent(job);
                    Halt(job);
                    halted = true;
                    message = job.resync
                        ? "Map re-send stopped; your map is already fully uncovered. \"uncover\" sends it again."
                        : _arg.EqualsCaseInsensitive("stop")
                            ? $"uncover stopped at {pct}% — progress saved. \"uncover resume\" continues, \"uncover new\" starts over."
                            : $"uncover paused at {pct}% — progress saved. Resume with \"uncover resume\" or the Map Uncover Kit.";
                }
            }
            else if (job != null)
            {
                message = job == _running
                    ? "uncover is already running. Pause it with \"uncover pause\" or stop it with \"uncover stop\"."
                    : $"uncover is already queued (position {_queue.IndexOf(job) + 1}); it starts when the jobs before it are done.";
            }
            else if (_arg.EqualsCaseInsensitive("resume"))
            {
                message = Begin(_client, key, path, false, out refused);
            }
            else if (_arg.EqualsCaseInsensitive("new") || _arg.EqualsCaseInsensitive("restart"))
            {
                message = Begin(_client, key, path, true, out refused);
            }
            else if (UncoverProgressStore.Load(path) is UncoverProgressData saved)
            {
                message = $"Found an interrupted uncover run at {saved.Percent}%. " +
                    "Use \"uncover resume\" to continue it, or \"uncover new\" to start over.";
            }
            else
            {
                message = Begin(_client, key, path, false, out refused);
            }

            // The console shows the message; the status only updates the client's HUD. After a halt
            // it is a checkpoint, so the client saves its map to match the progress file.
            SendStatus(_client, null, halted, refused);
            return message;
        }

        public static void HandleItemRequest(ClientInfo _client, UncoverRequest _request)
        {
            string key = _client.InternalId.CombinedString;
            string path = UncoverProgressStore.PlayerPath(key);
            Job job = Find(key);
            bool refused = false, halted = false;
            string message;

            if (_request == UncoverRequest.Status)
            {
                UncoverProgressData data = UncoverProgressStore.LoadAny(path);
                if (job == _running && job != null)
                    message = $"Map uncover is running ({JobPercent(job)}%). Use the kit to pause it.";
                else if (job != null)
                    message = $"Map uncover is queued (position {_queue.IndexOf(job) + 1}). Use the kit to leave the queue.";
                else if (data != null && data.completed)
                    message = "Your whole map is uncovered. Use the kit to receive it again.";
                else if (data != null)
                    message = $"Map uncover is paused at {data.Percent}%. Use the kit to resume.";
                else
                    message = "Use the kit (primary action) to uncover your whole map.";
            }
            else if (job != null)
            {
                bool wasRunning = job == _running;
                Halt(job);
                halted = true;
                message = job.resync ? "Map re-send stopped. Use the kit again to receive it."
                    : wasRunning ? "Map uncover paused. Use the kit again to resume."
                    : "Left the uncover queue. Use the kit again to rejoin it.";
            }
            else
            {
                message = Begin(_client, key, path, false, out refused);
            }
            SendStatus(_client, message, halted, refused);
        }

        public static void OnPlayerDisconnected(ref ModEvents.SPlayerDisconnectedData _data)
        {
            Job job = _data.ClientInfo != null ? Find(_data.ClientInfo.InternalId.CombinedString) : null;
            if (job == null)
                return;
            Halt(job);
            Log.Out("[Uncover] {0} disconnected; their uncover job is stopped and its progress saved.", _data.ClientInfo.playerName);
        }

        public static void OnPlayerSpawned(ref ModEvents.SPlayerSpawnedInWorldData _data)
        {
            // Only remote players have server-side jobs.
            if (_data.ClientInfo == null || Find(_data.ClientInfo.InternalId.CombinedString) != null)
                return;
            UncoverProgressData data = UncoverProgressStore.LoadAny(UncoverProgressStore.PlayerPath(_data.ClientInfo.InternalId.CombinedString));
            if (data != null && !data.completed)
                SendStatus(_data.ClientInfo, $"Your map uncover is paused at {data.Percent}%. Use the Map Uncover Kit to resume.", false, false);
        }

        public static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData _data)
        {
            _queue.Clear();
            if (_running == null)
                return;
            Job job = _running;
            if (!job.resync)
                SaveProgress(job);
            job.visitor.Stop();
            _running = null;
            Log.Out("[Uncover] World shutting down mid-uncover; progress of {0} saved for resume.", job.client.playerName);
        }

        private static Job Find(string _key)
        {
            if (_running != null && _running.key == _key)
                return _running;
            return _queue.Find(j => j.key == _key);
        }

        // Starts (or queues) a job for a player with no job: a completed map is re-sent, saved
        // progress from this world is resumed unless _fresh, anything else starts from tile 0.
        private static string Begin(ClientInfo _client, string _key, string _path, bool _fresh, out bool _refused)
        {
            _refused = true;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null)
                return "No world is loaded on the server.";
            if (UncoverProcess.SaveLimitBlocksRun(out long limit, out long need))
                return $"uncover refused: the server's Save Data Limit is {limit / (1024 * 1024):n0} MB, but " +
                    $"generating the whole map needs roughly {need / (float)(1024 * 1024 * 1024):0.0} GB. " +
                    "The server admin must disable it (console: \"sg SaveDataLimit -1\"), then run uncover again.";
            _refused = false;

            var job = new Job { client = _client, key = _key, path = _path };
            UncoverProgressData data = _fresh ? null : UncoverProgressStore.LoadAny(_path);
            world.GetWorldExtent(out Vector3i ws, out Vector3i we);
            if (data != null && (data.worldMinX != ws.x || data.worldMinZ != ws.z || data.worldMaxX != we.x || data.worldMaxZ != we.z))
            {
                Log.Warning("[Uncover] Saved uncover progress of {0} is for a different world rect; starting over.", _client.playerName);
                data = null;
            }
            if (data != null && data.completed)
            {
                job.resync = true;
            }
            else if (data != null && UncoverProgressStore.Load(_path) != null)
            {
                job.fromTile = data.nextTile;
                job.elapsedBefore = data.elapsedSeconds;
            }
            else
            {
                UncoverProgressStore.Delete(_path);
            }

            if (_running != null)
            {
                _queue.Add(job);
                return $"Another player's map is being uncovered; yours is queued (position {_queue.Count}) and starts when it is done.";
            }
            Run(job);
            if (job.resync)
                return "Your map is already fully uncovered; re-sending it from the server.";
            return job.fromTile > 0
                ? $"Resuming uncover at {JobPercent(job)}% ({job.visitor.InitialChunksDone:n0} / {job.visitor.TotalChunks:n0} chunks already done)."
                : $"Uncovering the whole map ({job.visitor.TotalChunks:n0} chunks) on the server; it is sent to you as it goes.";
        }

        private static void Run(Job _job)
        {
            GameManager.Instance.World.GetWorldExtent(out Vector3i ws, out Vector3i we);
            _running = _job;
            _job.tilesSinceCheckpoint = 0;
            _job.visitor = new UncoverVisitor(ws, we, _job.fromTile);
            _job.visitor.OnVisitChunk += (_chunk, _done, _total, _elapsed) =>
            {
                _job.keys.Add(WorldChunkCache.MakeChunkKey(_chunk.X, _chunk.Z));
                _job.colors.Add(_chunk.GetMapColors());
            };
            _job.visitor.OnTileDone += (_nextTile, _tileCount, _done, _total, _elapsed) => OnTileDone(_job, _nextTile, _tileCount);
            _job.visitor.OnVisitDone += (_chunks, _duration) => OnDone(_job, _chunks, _duration);
            _job.visitor.Start();
        }

        // Ends a running job, saving its progress, and starts the next; a queued one just leaves
        // the line.
        private static void Halt(Job _job)
        {
            if (_job != _running)
            {
                _queue.Remove(_job);
                return;
            }
            SendChunks(_job);
            if (!_job.resync)
                SaveProgress(_job);
            _job.visitor.Stop();
            _running = null;
            StartNext();
        }

        private static void StartNext()
        {
            if (_running != null || _queue.Count == 0)
                return;
            Job job = _queue[0];
            _queue.RemoveAt(0);
            Run(job);
            SendStatus(job.client, job.resync ? "Your turn: re-sending your map." : "Your turn: uncovering your map on the server.", false, false);
        }

        private static void OnTileDone(Job _job, int _nextTile, int _tileCount)
        {
            SendChunks(_job);
            if (_nextTile >= _tileCount)
                return; // OnDone follows at once
            bool checkpoint = ++_job.tilesSinceCheckpoint >= TilesPerCheckpoint;
            if (checkpoint)
            {
                _job.tilesSinceCheckpoint = 0;
                if (!_job.resync)
                    SaveProgress(_job);
            }
            SendStatus(_job.client, null, checkpoint, false);
        }

        private static void OnDone(Job _job, int _chunks, float _duration)
        {
            _running = null;
            SendChunks(_job);
            // The file is kept, completed, so a later request re-sends the map.
            if (!_job.resync)
                SaveProgress(_job);
            Log.Out("[Uncover] Map of {0} {1}: {2} chunks in {3:0.0}s.", _job.client.playerName,
                _job.resync ? "re-sent" : "fully uncovered", _chunks, _job.elapsedBefore + _duration);
            SendStatus(_job.client, _job.resync ? "Your whole map has been re-sent." : "Map fully uncovered.", true, false);
            StartNext();
        }

        private static void SaveProgress(Job _job)
        {
            UncoverVisitor v = _job.visitor;
            var data = new UncoverProgressData
            {
                worldMinX = v.WorldPosStart.x,
                worldMinZ = v.WorldPosStart.z,
                worldMaxX = v.WorldPosEnd.x,
                worldMaxZ = v.WorldPosEnd.z,
                nextTile = v.ResumeTileIndex,
                tileCount = v.TileCount,
                chunksDone = v.ChunksDone,
                chunksTotal = v.TotalChunks,
                elapsedSeconds = _job.elapsedBefore + v.SessionElapsed,
                completed = v.ResumeTileIndex >= v.TileCount
            };
            UncoverProgressStore.Save(_job.path, data);
        }

        // Sends the map colours visited since the last batch to the job's player.
        private static void SendChunks(Job _job)
        {
            if (_job.keys.Count == 0)
                return;
            _job.client.SendPackage(NetPackageManager.GetPackage<NetPackageMapChunks>().Setup(_job.keys, _job.colors));
            _job.keys = new List<long>();
            _job.colors = new List<ushort[]>();
        }

        // Tells a player where their job stands: running or queued, else what their file says.
        private static void SendStatus(ClientInfo _client, string _message, bool _checkpoint, bool _refused)
        {
            string key = _client.InternalId.CombinedString;
            Job job = Find(key);
            UncoverRemoteState state;
            int done = 0, total = 0;
            float eta = -1f;
            if (_refused)
            {
                state = UncoverRemoteState.Refused;
            }
            else if (job != null && job == _running)
            {
                state = job.resync ? UncoverRemoteState.Resyncing : UncoverRemoteState.Running;
                UncoverVisitor v = job.visitor;
                done = v.ChunksDone;
                total = v.TotalChunks;
                int doneThisRun = done - v.InitialChunksDone;
                if (doneThisRun > 0)
                    eta = (total - done) * (v.SessionElapsed / doneThisRun);
            }
            else if (job != null)
            {
                state = UncoverRemoteState.Queued;
            }
            else
            {
                UncoverProgressData data = UncoverProgressStore.LoadAny(UncoverProgressStore.PlayerPath(key));
                state = data == null ? UncoverRemoteState.Idle : data.completed ? UncoverRemoteState.Done : UncoverRemoteState.Paused;
                if (data != null)
                {
                    done = data.chunksDone;
                    total = data.chunksTotal;
                }
            }
            _client.SendPackage(NetPackageManager.GetPackage<NetPackageUncoverStatus>()
                .Setup(state, done, total, eta, _checkpoint, _message));
        }

        private static int JobPercent(Job _job)
        {
            if (_job.visitor == null)
                return UncoverProgressStore.LoadAny(_job.path)?.Percent ?? 0;
            return _job.visitor.TotalChunks <= 0 ? 0
                : Mathf.RoundToInt(100f * _job.visitor.ChunksDone / _job.visitor.TotalChunks);
        }
    }
}
