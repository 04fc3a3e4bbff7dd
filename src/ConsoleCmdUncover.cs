/*
 * Registers the "uncover" console command and routes its single argument either to a per-client
 * job on the server or to the local UncoverProcess. Remote senders are handed off entirely to
 * UncoverRemoteJobs, and its reply text is printed. Local calls map keywords to stop, pause,
 * resume or a fresh start. A bare command starts fresh only when nothing is running and no saved
 * progress exists. Every local branch sets exactly one message, and that message is written to the
 * console at the end.
 */
using System.Collections.Generic;
using UnityEngine.Scripting;

namespace Uncover
{
    [Preserve]
    public class ConsoleCmdUncover : ConsoleCmdAbstract
    {
        /// <summary>
        /// The console dispatches to Execute only under this one alias.
        /// </summary>
        public override string[] getCommands() => new string[] { "uncover" };

        public override string getDescription() =>
            "Reveal the entire map (remove the map fog-of-war).";

        public override string getHelp() =>
            "Reveals the whole in-game map (the one you open with M) by removing the\n" +
            "fog that covers areas you have not visited.\n" +
            "\n" +
            "Usage:\n" +
            "  uncover         Start revealing the full map (offers to resume if an\n" +
            "                  earlier run was interrupted).\n" +
            "  uncover pause   Pause the reveal in progress (progress is saved).\n" +
            "  uncover resume  Continue a paused or interrupted reveal.\n" +
            "  uncover new     Discard saved progress and start over from scratch.\n" +
            "  uncover stop    Stop the reveal in progress (progress is saved).\n" +
            "\n" +
            "On a client connected to a server, the server generates the map and streams it\n" +
            "to you (\"uncover pause\" pauses it). Players without console access can use\n" +
            "the Map Uncover Kit item instead (left-click: start/pause/resume, right-click:\n" +
            "status).\n" +
            "\n" +
            "Progress survives quitting the game: it is checkpointed to the save folder\n" +
            "while running, and the next \"uncover\" offers to resume where it left off.\n" +
            "\n" +
            "Note: revealing forces the game to generate every chunk, so on a large\n" +
            "map this can take a few minutes and is CPU/disk heavy. Progress is logged\n" +
            "to the console. Close and re-open the map (M) to see the revealed areas.";

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) {
            // Only the first word is read and extra words are ignored. A bare command gives an
            // empty argument that matches none of the keywords below, so it reaches the default
            // branches.
            string arg = _params.Count >= 1 ? _params[0] : "";

            // Commands from a remote client drive that client's server-side job.
            if (_senderInfo.RemoteClientInfo != null) {
                // The remote client's text comes back from HandleConsole and is printed. The early
                // return keeps remote commands from touching the local process.
                Output(UncoverRemoteJobs.HandleConsole(_senderInfo.RemoteClientInfo, arg));
                return;
            }

            string message;
            // Keyword matching ignores case, so "STOP" or "Pause" also work. Each UncoverProcess
            // call reports its outcome through message, including refusals.
            if (arg.EqualsCaseInsensitive("stop")) {
                UncoverProcess.Stop(out message);
            } else if (arg.EqualsCaseInsensitive("pause")) {
                UncoverProcess.Pause(out message);
            } else if (arg.EqualsCaseInsensitive("resume")) {
                UncoverProcess.Resume(out message);
            } else if (arg.EqualsCaseInsensitive("new") || arg.EqualsCaseInsensitive("restart")) {
                UncoverProcess.StartFresh(out message);
            } else if (UncoverProcess.IsRunning) {
                message = "uncover is already running. Pause it with \"uncover pause\" or stop it with \"uncover stop\".";
            } else if (UncoverProcess.HasSavedProgress) {
                // Don't silently resume: the user chooses between resuming and a fresh start.
                message =
                    $"Found an interrupted uncover run at {UncoverProcess.SavedPercent}%. " +
                    "Use \"uncover resume\" to continue it, or \"uncover new\" to start over.";
            } else {
                UncoverProcess.StartFresh(out message);
            }

            Output(message);
        }

        static void Output(string msg) => SdtdConsole.Instance.Output(msg);
    }
}
