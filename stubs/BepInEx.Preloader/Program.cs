// Stand-in for BepInEx's preloader and chainloader, the program's start: it does BepInEx's part for one preloader
// patcher and no more. Sets Paths, runs Valheim10Compatibility.Patcher over the game DLLs (Initialize, Patch for each
// target, Finish), dumps and loads the patched assemblies, then loads each plugin DLL and runs its Harmony PatchAll.
//
//   dotnet run --project stubs/BepInEx.Preloader -- <BepInEx folder> [<game Managed folder>]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Mono.Cecil;
using Valheim10Compatibility.Patcher;

internal static class Program
{
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Preloader");

    private static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: BepInEx.Preloader <BepInEx folder> [<game Managed folder>]");
            return 2;
        }
        var root = Path.GetFullPath(args[0]);
        var managed = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "Managed"));
        Directory.CreateDirectory(root);
        Paths.BepInExRootPath = root;
        Paths.PluginPath = Path.Combine(root, "plugins");
        Paths.ConfigPath = Path.Combine(root, "config");
        Paths.ManagedPath = managed;

        // The preloader's part: every target DLL goes through the patcher before anything loads it.
        Patcher.Initialize();
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(managed);
        var patched = new List<AssemblyDefinition>();
        foreach (var name in Patcher.TargetDLLs)
        {
            var assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(Path.Combine(managed, name))),
                new ReaderParameters { AssemblyResolver = resolver });
            Patcher.Patch(assembly);
            patched.Add(assembly);
        }
        Patcher.Finish();

        // The patched bytes are dumped and loaded; the unpatched game files never are.
        var dump = Path.Combine(root, "DumpedAssemblies");
        Directory.CreateDirectory(dump);
        var loaded = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        foreach (var assembly in patched)
        {
            var image = new MemoryStream();
            assembly.Write(image);
            var file = Path.Combine(dump, assembly.Name.Name + ".dll");
            File.WriteAllBytes(file, image.ToArray());
            image.Position = 0;
            loaded[assembly.Name.Name] = AssemblyLoadContext.Default.LoadFromStream(image);
            Log.LogInfo("Wrote and loaded patched " + file);
        }
        AssemblyLoadContext.Default.Resolving += (context, name) => loaded.TryGetValue(name.Name, out var a) ? a : null;

        // The chainloader's part: each plugin's Awake runs its Harmony PatchAll.
        if (!Directory.Exists(Paths.PluginPath))
        {
            Log.LogInfo("No plugins folder at " + Paths.PluginPath + "; drop plugin DLLs there.");
            return 0;
        }
        foreach (var file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            var id = Path.GetFileName(file);
            var harmony = new Harmony(id);
            try
            {
                harmony.PatchAll(AssemblyLoadContext.Default.LoadFromAssemblyPath(file));
            }
            catch (Exception e)
            {
                var cause = e.GetBaseException();
                Log.LogError(id + ": PatchAll threw " + e.GetType().Name + ": " + e.Message
                    + (cause != e ? " (" + cause.GetType().Name + ": " + cause.Message + ")" : ""));
            }
            foreach (var method in harmony.GetPatchedMethods())
            {
                Log.LogInfo(id + ": patched " + method.DeclaringType.Name + "." + method.Name
                    + "(" + string.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name)) + ")");
            }
        }
        return 0;
    }
}
