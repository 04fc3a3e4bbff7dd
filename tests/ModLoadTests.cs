/*
 * Checks that the mod loads into a started test game and that its assembly-resolve handler answers
 * only for its own name. A module initializer subscribes to Log.LogLine before any test runs. The
 * mod loads only once per process, in whichever test starts the game first, so its load-time lines
 * still reach ProcessLog wherever the assertions run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

namespace Uncover.Tests
{
    public class ModLoadTests
    {
        // Every log line of the test process: the mod loads once, in whichever test starts first.
        private static readonly List<string> ProcessLog = new List<string>();

        /// <summary>
        /// Runs when the test assembly loads, before any test. The lock keeps the handler and the
        /// snapshot below from touching the list at the same time.
        /// </summary>
        [ModuleInitializer]
        internal static void HookProcessLog() => Log.LogLine += l => { lock (ProcessLog) ProcessLog.Add(l); };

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
            string[] lines;
            // Copies the list under the lock, so the assertions read a fixed snapshot while
            // logging may continue.
            lock (ProcessLog) lines = ProcessLog.ToArray();
            Assert.Contains(lines, l => l.Contains("[Uncover][Probe] Stall probe armed (7 methods timed)."));
            Assert.Contains(lines, l => l.Contains("[Uncover] Loaded."));
            // Any line from the mod about a missing target or a failed patch fails the test, even
            // when every positive check above passed.
            Assert.DoesNotContain(lines, l => l.Contains("[Uncover]") && (l.Contains("not found") || l.Contains("Failed to patch")));
        }

        // The resolve handler answers for the mod's own name at any version, and for nothing else.
        [Fact]
        public void AssemblyResolveAnswersOnlyForTheModName()
        {
            TestGame.Start();
            Assembly mod = typeof(ModApi).Assembly;
            // AppDomain.AssemblyResolve keeps its handlers in the load context's event field.
            var registered = (ResolveEventHandler)typeof(System.Runtime.Loader.AssemblyLoadContext)
                .GetField("AssemblyResolve", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Single throws if the handler is registered zero or several times, so this also
            // proves it was added exactly once.
            ResolveEventHandler handler = (ResolveEventHandler)registered.GetInvocationList()
                .Single(d => d.Method.DeclaringType == typeof(ModApi) && d.Method.Name == "ResolveModAssembly");
            Func<string, Assembly> resolve = n => handler(AppDomain.CurrentDomain, new ResolveEventArgs(n));
            Assert.Same(mod, resolve("Uncover"));
            // A higher and a lower version both resolve, so the match ignores the version part.
            // Names that only share the prefix, such as Uncover.Tests and UncoverX, must still
            // return null.
            Assert.Same(mod, resolve("Uncover, Version=99.1.0.0, Culture=neutral, PublicKeyToken=null"));
            Assert.Same(mod, resolve("Uncover, Version=0.0.0.1"));
            Assert.Null(resolve("Uncover.Tests"));
            Assert.Null(resolve("UncoverX, Version=1.0.0.0"));
            Assert.Null(resolve("Game"));
        }
    }
}
