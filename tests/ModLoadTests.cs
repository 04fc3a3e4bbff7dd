using Xunit;

namespace Uncover.Tests
{
    public class ModLoadTests
    {
        // Job 1: the game loads the mod folder and calls InitMod.
        [Fact]
        public void ModLoadsWithEveryPatchAndTheProbe()
        {
            TestGame.Start();
            TestGame.Frames(2);
            Assert.Contains(ModManager.Loaded, m => m.Name == "Uncover");
            Assert.NotNull(UncoverHud.Instance);
            Assert.NotNull(MinimapWidget.Instance);
            Assert.NotNull(MinimapSettingsDialog.Instance);
            Assert.NotNull(ItemClass.GetItemClass("uncoverMapKit").Actions[0] as ItemActionUncoverMapKit);
            var patched = HarmonyLib.Harmony.GetAllPatchedMethods();
            Assert.Contains(patched, m => m.Name == "GetBindingValueInternal");
            Assert.Contains(patched, m => m.DeclaringType == typeof(MapChunkDatabaseByRegion) && m.Name == "Load");
        }
    }
}
