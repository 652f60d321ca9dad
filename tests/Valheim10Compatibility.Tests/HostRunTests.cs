/*
 * Runs the BepInEx.Preloader host as a child process twice, each time with TestPlugin.dll in a
 * fresh plugins folder. One run has no config file and the other has ResolutionHook = false.
 * Through IClassFixture, xUnit builds one HostRuns for the class, so both processes run once and
 * every test only searches their captured standard output. Unlike the in-process harness, these
 * runs can install the resolution hook, because it only affects the child process.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Valheim10Compatibility.Tests
{
    // The stand-in host run as a child process, as the README starts it, with the test plugin in its plugins folder:
    // once as installed (resolution hook on), once with ResolutionHook = false.
    public sealed class HostRuns
    {
        /// <summary>
        /// Field initializers run before the constructor, so both roots exist when Run is called.
        /// </summary>
        public readonly string HookOnRoot = NewRoot(null);
        public readonly string HookOffRoot = NewRoot("[Harmony]\nResolutionHook = false\n");
        public readonly string HookOn;
        public readonly string HookOff;

        public HostRuns()
        {
            // The runs are sequential, and each throws through Assert if its process exits
            // non-zero.
            HookOn = Run(HookOnRoot);
            HookOff = Run(HookOffRoot);
        }

        private static string NewRoot(string config)
        {
            var root = Directory.CreateTempSubdirectory("v10c-host").FullName;
            Directory.CreateDirectory(Path.Combine(root, "plugins"));
            File.Copy(Path.Combine(Harness.TestPlugin, "TestPlugin.dll"), Path.Combine(root, "plugins", "TestPlugin.dll"));
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine(root, "config"));
                File.WriteAllText(Path.Combine(root, "config", "Valheim10Compatibility.cfg"), config);
            }
            return root;
        }

        private static string Run(string root)
        {
            // Only standard output is redirected, because the assertions search it and nothing
            // else.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = root };
            // The preloader DLL built beside the tests is launched through dotnet, with the root
            // and Managed folders as its two arguments.
            start.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, "BepInEx.Preloader.dll"));
            start.ArgumentList.Add(root);
            start.ArgumentList.Add(Harness.Managed);
            using var host = Process.Start(start);
            // The output is read to the end before WaitForExit, so a full pipe buffer can't block
            // the child while the parent waits.
            var output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            // The captured output becomes the failure message, so a failed run shows what the host
            // printed.
            Assert.True(host.ExitCode == 0, output);
            return output;
        }
    }

    public class HostRunTests : IClassFixture<HostRuns>
    {
        private readonly HostRuns _runs;

        public HostRunTests(HostRuns runs)
        {
            _runs = runs;
        }

        [Fact]
        public void StartPatchesBothAssembliesAndFinishesWithTheirSummaries()
        {
            Assert.Contains("Valheim 1.0 Compatibility Patcher 1.3.0 initialized", _runs.HookOn);
            // With the hook on, the bridge beside the by-name patch is kept and counted instead of
            // blocked.
            Assert.Contains("assembly_valheim: 47 bridge(s) injected (1 of them beside a by-name Harmony patch", _runs.HookOn);
            Assert.Contains("blocked: ZDO.GetSector() -> Vector2i (return-type-only overload", _runs.HookOn);
            Assert.Contains("assembly_utils: 2 bridge(s) injected", _runs.HookOn);
            Assert.Contains("Valheim 1.0 Compatibility Patcher finished execution.", _runs.HookOn);
            Assert.True(File.Exists(Path.Combine(_runs.HookOnRoot, "DumpedAssemblies", "assembly_valheim.dll")));
            Assert.True(File.Exists(Path.Combine(_runs.HookOnRoot, "DumpedAssemblies", "assembly_utils.dll")));
        }

        [Fact]
        public void ResolutionHookSteersByNamePatchesToNativeAndPreOneZeroOverloads()
        {
            Assert.Contains("Harmony resolution hook installed", _runs.HookOn);
            Assert.Contains("hook-dependent: ZoneSystem.PokeLocalZone(Vector2i) (by-name patch in TestPlugin.dll)", _runs.HookOn);
            // The hook steers the by-name lookup to the native Vector2s overload, not to the added
            // Vector2i bridge.
            Assert.Contains("TestPlugin.dll: patched ZoneSystem.PokeLocalZone(Vector2s)", _runs.HookOn);
            // Inventory.Load and PieceTable.SetCategory resolve to the ZPackage and Int32
            // overloads listed in PreferredOverloads.
            Assert.Contains("TestPlugin.dll: patched Inventory.Load(ZPackage)", _runs.HookOn);
            Assert.Contains("TestPlugin.dll: patched PieceTable.SetCategory(Int32)", _runs.HookOn);
            Assert.Contains("Injected PieceTable.m_availablePieces", _runs.HookOn);
            // While PatchAll runs, AccessTools.Field returns the native HashSet`1 field, not the
            // List`1 alias added beside it.
            Assert.Contains("TestPlugin: m_availablePieces is HashSet`1", _runs.HookOn);
            Assert.DoesNotContain("PatchAll threw", _runs.HookOn);
        }

        [Fact]
        public void WithoutTheHookTheBridgeIsBlockedAndTheByNameOverloadPatchDiesAtPatchAll()
        {
            Assert.Contains("BLOCKED ZoneSystem.PokeLocalZone(Vector2i)", _runs.HookOff);
            // Without the hook, Inventory.Load has more than one overload. PatchAll throws, and
            // the preloader logs the failure and carries on.
            Assert.Contains("TestPlugin.dll: PatchAll threw HarmonyException: Ambiguous match for HarmonyMethod[(class=Inventory, methodname=Load", _runs.HookOff);
        }
    }
}
