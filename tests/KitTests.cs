using System.Linq;
using UnityEngine;
using Xunit;

namespace Uncover.Tests
{
    // Job 5 (single player): the Map Uncover Kit held by the local player.
    public class KitTests
    {
        // Uses the held item as the start program's `use primary|secondary` does; returns the
        // tooltip it showed, or null.
        static string Use(int _action)
        {
            int before = GameManager.Tooltips.Count;
            Assert.True(GameManager.Instance.UseHeldItem(_action));
            return GameManager.Tooltips.Skip(before).LastOrDefault();
        }

        static string[] HudLabels() => GuiSystem.LastFrame
            .Where(r => r.Owner == "UncoverHud" && r.Kind == DrawKind.Label).Select(r => r.Text).ToArray();

        // Slows chunk generation so a 256 world's run outlasts a few cooldowns.
        static void SlowRun(System.Action _test)
        {
            int budget = ChunkManager.GenerateBudgetPerFrame;
            ChunkManager.GenerateBudgetPerFrame = 2;
            try { TestGame.Start(256); _test(); }
            finally { ChunkManager.GenerateBudgetPerFrame = budget; }
        }

        [Fact]
        public void KitStartsPausesResumesAndShowsStatus() => SlowRun(() =>
        {
            Assert.Equal("Use the kit (primary action) to uncover your whole map.", Use(1));
            Assert.Equal("Uncovering the whole map. Use the kit again to pause.", Use(0));
            Assert.True(UncoverProcess.IsRunning);
            TestGame.Frames(25);
            Assert.Equal("Map uncover is running. Use the kit to pause it.", Use(1));
            TestGame.Frames(25);
            Assert.Equal("Map uncover paused. Use the kit again to resume.", Use(0));
            Assert.False(UncoverProcess.IsRunning);
            TestGame.Frames(1);
            Assert.Contains("Paused — use the Map Uncover Kit to resume", HudLabels());
            Assert.Matches(@"^Map uncover is paused at \d+%\. Use the kit to resume\.$", Use(1));
            TestGame.Frames(25);
            Assert.Equal("Resuming map uncover. Use the kit again to pause.", Use(0));
            Assert.True(UncoverProcess.IsRunning);
        });

        // One accepted use per 0.75 s: a use inside the window does nothing and is not queued.
        [Fact]
        public void KitIgnoresUsesInsideItsCooldown() => SlowRun(() =>
        {
            Use(0);
            Assert.Null(Use(0));
            TestGame.Frames(22);
            Assert.Null(Use(0));
            Assert.True(UncoverProcess.IsRunning);
            TestGame.Frames(1);
            Assert.Equal("Map uncover paused. Use the kit again to resume.", Use(0));
        });
    }
}
