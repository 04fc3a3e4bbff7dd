/*
 * Drives the reveal buttons in the map window and the uncover console command. It covers starting,
 * pausing, resuming and discarding a run, the refusal when the Save Data Limit is smaller than the
 * world needs, and a client's button talking to a server. Buttons are found by their drawn text
 * and clicked at their recorded rectangle, so every label asserted also shows the state the button
 * is in. The client test runs a loopback TCP FakeServer that waits for the client's hello, answers
 * with the world info, then carries packages both ways.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace Uncover.Tests
{
    public class MapButtonTests
    {
        // Job 16: the map window's buttons drive the reveal and open the minimap settings.
        [Fact]
        public void MapButtonStartsPausesResumesAndDiscards()
        {
            NewGame(512);
            TestGame.Frames(2);
            // The settings button is not drawn until the map window is open.
            Assert.Null(GuiSystem.Find("Minimap settings"));
            // Both the key and its typed character are sent to open the map window where the
            // buttons are drawn.
            TestGame.Press(KeyCode.M, 'm');

            ClickButton("Uncover map");
            Assert.True(UncoverProcess.IsRunning);
            Assert.StartsWith("Uncovering the map between", GameManager.Tooltips.Last());
            ClickButton("Pause uncover");
            Assert.StartsWith("uncover paused at", GameManager.Tooltips.Last());
            // The resume label carries the saved percentage, so the lookup has to build exactly
            // the same text.
            Assert.NotNull(GuiSystem.Find($"Resume uncover ({UncoverProcess.SavedPercent}%)"));
            ClickButton("Discard progress");
            // Discarding deletes the progress file and brings back the plain start button.
            Assert.False(File.Exists(UncoverProgressStore.CurrentPath()));
            Assert.NotNull(GuiSystem.Find("Uncover map"));

            ClickButton("Minimap settings");
            Assert.True(MinimapSettingsDialog.IsOpen);
            TestGame.Press(KeyCode.Escape);
            Assert.False(MinimapSettingsDialog.IsOpen);
        }

        // Job 17: a cap too small for the world refuses the run; the map button lifts it.
        [Fact]
        public void SaveDataLimitRefusesAndTheMapButtonLiftsIt()
        {
            NewGame(512);
            TestGame.Frames(2);
            // The console echoes the new value; per the refusal below the unit is megabytes.
            Assert.Equal("SaveDataLimit = 1", TestGame.Console("sg SaveDataLimit 1"));
            string refusal = TestGame.Console("uncover");
            Assert.StartsWith("uncover refused: the Save Data Limit is 1 MB", refusal);
            // The refusal quotes the command that lifts the cap.
            Assert.Contains("\"sg SaveDataLimit -1\"", refusal);
            Assert.False(UncoverProcess.IsRunning);

            TestGame.Press(KeyCode.M, 'm');
            ClickButton("Disable Save Data Limit and uncover");
            Assert.True(UncoverProcess.IsRunning);
            // The button sets the preference to -1 and also writes it through to prefs.txt, so the
            // lifted cap outlasts the session.
            Assert.Equal(-1, GamePrefs.GetInt(EnumGamePrefs.SaveDataLimit));
            Assert.Contains("SaveDataLimit=-1", File.ReadAllText(Path.Combine(GameIO.GetUserGameDataDir(), "prefs.txt")));
        }

        // A 512-block world is 32 x 32 chunks at 20 KiB: 20 MB fits, 19 MB does not, -1 is no cap.
        [Fact]
        public void CapIsMeasuredAgainstTheWorldSize()
        {
            NewGame(512);
            TestGame.Console("sg SaveDataLimit 19");
            // Both sides are reported in bytes: a 19 MB cap against the 20 MB this world needs.
            Assert.True(UncoverProcess.SaveLimitBlocksRun(out long limit, out long need));
            Assert.Equal(19L * 1024 * 1024, limit);
            Assert.Equal(20L * 1024 * 1024, need);
            TestGame.Console("sg SaveDataLimit 20");
            // A cap equal to the need does not block: 20 MB fits 20 MB.
            Assert.False(UncoverProcess.SaveLimitBlocksRun(out _, out _));
            Uncover.SaveDataLimit.SetLimitToPref(-5);
            // A negative value other than -1 is stored as -1, meaning no cap.
            Assert.Equal(-1L, Uncover.SaveDataLimit.GetLimitFromPref());
            Assert.StartsWith("Uncovering the map", TestGame.Console("uncover"));
        }

        // Progress left on disk by a quit is offered after a restart; with the limit in the way,
        // the offer resumes it rather than starting over.
        [Fact]
        public void ProgressFromDiskIsOfferedAndTheLimitOfferResumesIt()
        {
            string save = Path.Combine(Path.GetTempPath(), "uncover-tests", Guid.NewGuid().ToString("N"), "save");
            NewGame(512, save);
            TestGame.Frames(2);
            TestGame.Console("uncover");
            // Ten frames let the run write progress to disk before NewGame quits.
            TestGame.Frames(10);
            NewGame(512, save);
            TestGame.Frames(2);
            TestGame.Press(KeyCode.M, 'm');
            Assert.NotNull(GuiSystem.Find($"Resume uncover ({UncoverProcess.SavedPercent}%)"));
            Assert.NotNull(GuiSystem.Find("Start over"));

            TestGame.Console("sg SaveDataLimit 1");
            TestGame.Frames(1);
            // Once the cap blocks a run, "Start over" gives way to "Discard progress", leaving the
            // limit button as the only way to go on.
            Assert.Null(GuiSystem.Find("Start over"));
            Assert.NotNull(GuiSystem.Find("Discard progress"));
            ClickButton("Disable Save Data Limit and uncover");
            // The limit button resumes the saved run rather than starting again from zero.
            Assert.StartsWith("Resuming uncover at", GameManager.Tooltips.Last());
        }

        // On a client the button sends the kit's toggle request and is labelled from the
        // server's last status.
        [Fact]
        public void ClientButtonSendsToggleAndFollowsServerState()
        {
            // Disposed at the end of the test, which closes the link and stops the listener.
            using var server = new FakeServer(256);
            NewGame(256, null, GameMode.Client, server.Port);
            TestGame.Frames(2);
            TestGame.Press(KeyCode.M, 'm');

            ClickButton("Uncover map");
            byte[] request = server.WaitForPackage();
            Assert.IsType<NetPackageUncoverRequest>(NetPackageManager.ParsePackage(request, null));
            // The request kind is read from byte index 2 of the raw package bytes.
            Assert.Equal((byte)UncoverRequest.Toggle, request[2]);

            // Each status maps to a label: Queued shows Pause, Paused shows Resume, and Done shows
            // the start button again.
            server.SendStatus(UncoverRemoteState.Queued);
            Assert.NotNull(GuiSystem.Find("Pause uncover"));
            server.SendStatus(UncoverRemoteState.Paused);
            Assert.NotNull(GuiSystem.Find("Resume uncover"));
            server.SendStatus(UncoverRemoteState.Done);
            Assert.NotNull(GuiSystem.Find("Uncover map"));
            TestGame.Quit();
        }

        // Like going back to the menu first: a frame with no world lets the panel see the player gone.
        internal static void NewGame(int _size, string _save = null, GameMode _mode = GameMode.SinglePlayer, int _port = 0)
        {
            TestGame.Quit();
            TestGame.Frames(1);
            TestGame.Start(_size, _save, _mode: _mode, _port: _port);
        }

        internal static void ClickButton(string _text)
        {
            DrawRecord r = GuiSystem.Find(_text);
            // On failure, the message lists what was drawn in the last frame so the missing label
            // can be compared with what was there.
            Assert.True(r != null, "no \"" + _text + "\" on screen:\n" + GuiSystem.DescribeLastFrame());
            TestGame.Click(r.Rect);
        }

        // The server end of a client's connection: answers its hello with the world and carries
        // packages both ways.
        private sealed class FakeServer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, which is read back once the listener has
            /// started.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// Written by the accept task and read by the test thread, hence volatile.
            /// </summary>
            private volatile NetLink _link;
            public readonly int Port;

            public FakeServer(int _worldSize)
            {
                _listener.Start();
                Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                // The accept runs in the background so the constructor returns and the client can
                // then connect.
                Task.Run(() =>
                {
                    var link = new NetLink(_listener.AcceptTcpClient());
                    (NetLink.Kind kind, byte[] data) f;
                    // Polls the receive queue every 5 ms and drops any frame that comes before the
                    // hello.
                    while (!link.Received.TryDequeue(out f) || f.kind != NetLink.Kind.Hello)
                        Thread.Sleep(5);
                    // Set only after the hello arrives; until then it is null.
                    _link = link;
                    // The world info payload is the world size and the integer 1, each as four
                    // bytes in BitConverter's byte order.
                    link.SendFrame(NetLink.Kind.WorldInfo, BitConverter.GetBytes(_worldSize).Concat(BitConverter.GetBytes(1)).ToArray());
                });
            }

            public byte[] WaitForPackage()
            {
                // 300 rounds of 10 ms, about three seconds, before giving up with a
                // TimeoutException.
                for (int i = 0; i < 300; i++)
                {
                    // Frames of any other kind are dequeued and thrown away.
                    while (_link.Received.TryDequeue(out (NetLink.Kind kind, byte[] data) f))
                        if (f.kind == NetLink.Kind.Package)
                            return f.data;
                    Thread.Sleep(10);
                }
                throw new TimeoutException("no package from the client");
            }

            public void SendStatus(UncoverRemoteState _state)
            {
                _link.SendFrame(NetLink.Kind.Package, NetPackageManager.GetPackage<NetPackageUncoverStatus>()
                    .Setup(_state, 10, 100, -1f, false, "").ToBytes());
                // Waits up to 300 frames for the client to record the state, then one more so the
                // button is drawn with its new label.
                TestGame.FramesUntil(() => UncoverClient.LastState == _state, 300);
                TestGame.Frames(1);
            }

            public void Dispose()
            {
                // The null check covers a client that never connected or never said hello.
                _link?.Close();
                _listener.Stop();
            }
        }
    }
}
