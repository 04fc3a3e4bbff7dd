/*
 * Carries the uncover feature between machines in two package types. A one-byte request enum goes
 * to the server, where UncoverRemoteJobs.HandleItemRequest handles it for the sending client. A
 * status record goes back to clients, where UncoverClient.ApplyStatus receives it. Each package is
 * filled by Setup, serialized by write and rebuilt by read on the receiving side.
 */
using UnityEngine;

// Multiplayer transport: item requests go from a client to the host, status updates come back
// to the clients. Built on the game's own NetPackage API so they cross the wire like any other
// package.

namespace Uncover
{
    [UnityEngine.Scripting.Preserve]
    public class NetPackageUncoverRequest : NetPackage
    {
        private UncoverRequest _request;

        // Client → server only.
        public override NetPackageDirection PackageDirection => NetPackageDirection.ToServer;

        public NetPackageUncoverRequest Setup(UncoverRequest _req)
        {
            _request = _req;
            return this;
        }

        public override void read(PooledBinaryReader _reader)
        {
            // The request travels as a single byte, so only enum values up to 255 survive the
            // trip.
            _request = (UncoverRequest)_reader.ReadByte();
        }

        public override void write(PooledBinaryWriter _writer)
        {
            base.write(_writer);
            _writer.Write((byte)_request);
        }

        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            // Without a world or a known sender there is no player to act for, so the request is
            // dropped.
            if (_world == null || Sender == null)
                return;
            UncoverRemoteJobs.HandleItemRequest(Sender, _request);
        }
    }

    [UnityEngine.Scripting.Preserve]
    public class NetPackageUncoverStatus : NetPackage
    {
        private UncoverRemoteState _state;
        private int _done;
        private int _total;
        private float _eta;
        private bool _checkpoint;
        private string _message;

        // Server → clients only. Clients never send this type.
        public override NetPackageDirection PackageDirection => NetPackageDirection.ToClient;

        public NetPackageUncoverStatus Setup(UncoverRemoteState _st, int _chunksDone, int _chunksTotal,
            float _etaSeconds, bool _isCheckpoint, string _msg)
        {
            _state = _st;
            _done = _chunksDone;
            _total = _chunksTotal;
            _eta = _etaSeconds;
            _checkpoint = _isCheckpoint;
            // Null becomes an empty string here and again in write, because
            // BinaryWriter.Write(string) throws on null.
            _message = _msg ?? "";
            return this;
        }

        public override void read(PooledBinaryReader _reader)
        {
            // Fields are read in exactly the order write emits them, so any field added to one
            // method must be added at the same place in the other.
            _state = (UncoverRemoteState)_reader.ReadByte();
            _done = _reader.ReadInt32();
            _total = _reader.ReadInt32();
            _eta = _reader.ReadSingle();
            _checkpoint = _reader.ReadBoolean();
            _message = _reader.ReadString();
        }

        public override void write(PooledBinaryWriter _writer)
        {
            base.write(_writer);
            _writer.Write((byte)_state);
            _writer.Write(_done);
            _writer.Write(_total);
            _writer.Write(_eta);
            _writer.Write(_checkpoint);
            _writer.Write(_message ?? "");
        }

        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            if (_world == null)
                return;
            // The status reaches the client logic unchanged; the checkpoint flag and message are
            // passed as received.
            UncoverClient.ApplyStatus(_state, _done, _total, _eta, _checkpoint, _message);
        }
    }
}
