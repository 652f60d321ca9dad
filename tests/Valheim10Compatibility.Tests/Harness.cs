/*
 * Runs Patcher's Initialize, Patch and Finish in-process over each target DLL. BepInEx's Paths
 * point at a fresh temp root, and the console output is captured as the log. The patched images
 * are loaded into a private AssemblyLoadContext and returned as a PatchedGame holding both
 * assemblies, the root and the log. Default caches one plain run, while Patch builds a new one
 * whenever a test needs a prepare step, extra config text or a plugin folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using Mono.Cecil;
using Valheim10Compatibility.Patcher;
using Xunit;

// The patcher keeps static state and the tests capture the console: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valheim10Compatibility.Tests
{
    // The stand-in game after one in-process run of Initialize / Patch / Finish, loaded into a context of its own.
    internal sealed class PatchedGame
    {
        public string Root;
        public string Log;
        public Assembly Valheim;
        public Assembly Utils;

        /// <summary>
        /// throwOnError is true, so a wrong name fails the test here rather than as a null later.
        /// </summary>
        public Type Type(string name) => Valheim.GetType(name, true);

        public object New(string name, params object[] args) => Activator.CreateInstance(Type(name), args);

        /// <summary>
        /// The Vector2i type comes from this run's own Utils assembly. A Vector2i from another
        /// context would not match the patched parameter type.
        /// </summary>
        public object V2i(int x, int y) => Activator.CreateInstance(Utils.GetType("Vector2i", true), x, y);

        // What the last stand-in member called stored (Received.Args).
        public object[] Received => (object[])Type("Received").GetField("Args").GetValue(null);

        public object Call(string type, string name, object target, params object[] args)
        {
            // The overload is chosen by the runtime types of the arguments. A boxed 4L selects
            // Int64, and a null argument can't be passed because GetType would throw on it.
            var types = args.Select(a => a.GetType()).ToArray();
            return Type(type).GetMethod(name, types).Invoke(target, args);
        }
    }

    internal static class Harness
    {
        /// <summary>
        /// Both folders sit beside the test binaries.
        /// </summary>
        public static readonly string Managed = Path.Combine(AppContext.BaseDirectory, "Managed");
        public static readonly string TestPlugin = Path.Combine(AppContext.BaseDirectory, "TestPlugin");

        /// <summary>
        /// The lazy cache needs no locking because the assembly attribute above runs tests one at a
        /// time.
        /// </summary>
        private static PatchedGame _default;

        // The stand-in game patched with nothing but the resolution hook turned off.
        public static PatchedGame Default => _default ?? (_default = Patch());

        // In-process runs always keep the resolution hook off: it would change the whole test process.
        public static PatchedGame Patch(Action<ModuleDefinition> prepare = null, string config = "", string pluginPath = null)
        {
            // A new temp root per run keeps one test's config and plugin path away from the next.
            var root = Directory.CreateTempSubdirectory("v10c").FullName;
            Paths.BepInExRootPath = root;
            Paths.ConfigPath = Path.Combine(root, "config");
            // The default plugins folder is never created, which is why the guard warns on plain
            // runs.
            Paths.PluginPath = pluginPath ?? Path.Combine(root, "plugins");
            Paths.ManagedPath = Managed;
            Directory.CreateDirectory(Paths.ConfigPath);
            // The file must exist before Initialize reads it. ResolutionHook = false comes first,
            // and a test's config text is appended after it.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "Valheim10Compatibility.cfg"), "[Harmony]\nResolutionHook = false\n" + config);

            var console = Console.Out;
            var log = new StringWriter();
            var images = new List<MemoryStream>();
            // The finally restores the real console even if the patcher throws, so later output
            // isn't lost into this run's log.
            Console.SetOut(log);
            try
            {
                Patcher.Patcher.Initialize();
                var resolver = new DefaultAssemblyResolver();
                resolver.AddSearchDirectory(Managed);
                foreach (var name in Patcher.Patcher.TargetDLLs)
                {
                    var assembly = AssemblyDefinition.ReadAssembly(Path.Combine(Managed, name), new ReaderParameters { AssemblyResolver = resolver });
                    // The prepare step edits each module before Patch sees it, so it must cope
                    // with types that only the other assembly has.
                    prepare?.Invoke(assembly.MainModule);
                    Patcher.Patcher.Patch(assembly);
                    var image = new MemoryStream();
                    assembly.Write(image);
                    // The stream is rewound after Write so LoadFromStream reads from its start.
                    image.Position = 0;
                    images.Add(image);
                }
                Patcher.Patcher.Finish();
            }
            finally
            {
                Console.SetOut(console);
            }

            // Each run gets its own context, so assemblies with the same name from several runs
            // can be loaded side by side.
            var context = new GameContext();
            var loaded = images.Select(context.LoadFromStream).ToList();
            return new PatchedGame
            {
                Root = root,
                Log = log.ToString(),
                Valheim = loaded.Single(a => a.GetName().Name == "assembly_valheim"),
                Utils = loaded.Single(a => a.GetName().Name == "assembly_utils"),
            };
        }

        private sealed class GameContext : AssemblyLoadContext
        {
            /// <summary>
            /// References between the two patched assemblies resolve by simple name inside this
            /// context. Returning null for any other name leaves it to default resolution.
            /// </summary>
            protected override Assembly Load(AssemblyName name) =>
                Assemblies.FirstOrDefault(a => a.GetName().Name == name.Name);
        }
    }
}
