using System;

namespace Uncover
{
    /// <summary>What a client asks of the server; sent as one byte.</summary>
    public enum UncoverRequest : byte { Toggle, Status }

    /// <summary>A remote player's job state as the server reports it; sent as one byte.</summary>
    public enum UncoverRemoteState : byte { Idle, Queued, Running, Resyncing, Paused, Done, Refused }

    // TEMPORARY skeleton, replaced by the real server-side jobs.
    public static class UncoverRemoteJobs
    {
        public static string HandleConsole(ClientInfo _client, string _arg) => throw new NotImplementedException();
        public static void HandleItemRequest(ClientInfo _client, UncoverRequest _request) => throw new NotImplementedException();
        public static void OnPlayerDisconnected(ref ModEvents.SPlayerDisconnectedData _data) { }
        public static void OnPlayerSpawned(ref ModEvents.SPlayerSpawnedInWorldData _data) { }
        public static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData _data) { }
    }
}
