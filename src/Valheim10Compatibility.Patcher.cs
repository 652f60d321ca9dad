/*
 * Rewrites the game's assemblies with Mono.Cecil as they load, adding overloads, field aliases and
 * method bodies so plugins built against the older API still bind on 1.0. Initialize runs first:
 * it reads the config switches, builds the ambiguity guard from the plugin and managed folders,
 * and optionally installs the Harmony resolution hook. These results live in static fields that
 * Patch reads later. Patch is handed each assembly named in TargetDLLs and creates one Injector
 * per module. Each Patch* group then locates a native method with Injector.Find and passes
 * Injector.Forward the older parameter list and an argument plan in native parameter order, and
 * the Injector's counters are summarised at the end.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Valheim10Compatibility.Patcher
{
    /// <summary>
    /// Startup patcher for Valheim 1.0.x.
    ///
    /// Adds the method overloads and fields that pre-1.0 mods expect beside the 1.0 ones. A bridge whose
    /// overload is already present is not added again (Injector.Has).
    ///
    /// Every refused bridge is logged with the reason: skipped bridges had no target on this build, blocked
    /// bridges would break a by-name Harmony patch or be a return-type-only overload.
    /// </summary>
    public static partial class Patcher
    {
        /// <summary>
        /// BepInEx hands only these two files to Patch. Patch tells them apart by assembly name, so
        /// any assembly whose name is not assembly_utils goes down the assembly_valheim path.
        /// </summary>
        public static IEnumerable<string> TargetDLLs { get; } = new[]
        {
            "assembly_valheim.dll",
            "assembly_utils.dll",
        };

        /// <summary>
        /// One log source is shared by every step here and is also passed to AmbiguityGuard.Build,
        /// HarmonyResolver.Install and each Injector, so all their messages carry the same source
        /// name.
        /// </summary>
        private static readonly ManualLogSource Logger = BepInEx.Logging.Logger.CreateLogSource("Valheim10Compatibility");

        /// <summary>
        /// Set by Initialize and read by every Injector that Patch creates. Patch substitutes
        /// AmbiguityGuard.Empty() when it is still null, so Patch never hands an Injector a null
        /// guard.
        /// </summary>
        private static AmbiguityGuard _guard;

        // Runtime switches, read from Valheim10Compatibility.cfg (written with every switch declared). Defaults when the config file is
        // missing: everything on.
        private static bool _hookWanted = true;
        /// <summary>
        /// Read only by PatchPieceTableAlias; when false that method logs a warning and adds no
        /// field.
        /// </summary>
        private static bool _pieceTableAliasWanted = true;
        /// <summary>
        /// Read only by PatchZRoutedRpc; when false, Everybody is left as the game declares it.
        /// </summary>
        private static bool _zRoutedRpcWanted = true;
        /// <summary>
        /// Read only by PatchHoverable; when false, GetHoverOffset keeps no default body.
        /// </summary>
        private static bool _hoverableDefaultWanted = true;

        /// <summary>
        /// Order matters here. ReadConfig must run before the hook decision because it sets
        /// _hookWanted. The guard must exist before HarmonyResolver.Install, which receives it.
        /// HookInstalled is copied last so the guard sees the final hook state even when the hook
        /// was disabled or failed.
        /// </summary>
        public static void Initialize()
        {
            // ToString(3) prints only the first three version components and drops the revision.
            var version = typeof(Patcher).Assembly.GetName().Version;
            Logger.LogInfo($"Valheim 1.0 Compatibility Patcher {version.ToString(3)} initialized (Valheim 1.0.x+; built against 1.0.7, verified on 1.0.12).");

            // Must precede the _hookWanted test below; a failed or missing config leaves all four
            // switches at true.
            ReadConfig();

            // The guard is built before any IL is touched. The plugin and managed folders it scans can be overridden through
            // VALHEIM10COMPAT_PLUGIN_PATH and VALHEIM10COMPAT_MANAGED_PATH.
            try
            {
                // Extra folders for the guard to scan beside the plugin folder. The list may end
                // up empty, and Build is still called with it.
                var managedPaths = new List<string>();
                var pluginPath = Environment.GetEnvironmentVariable("VALHEIM10COMPAT_PLUGIN_PATH");
                // An unset or empty variable selects BepInEx's own folders. When the variable is
                // set, the BepInEx managed and core folders are not added at all; only
                // VALHEIM10COMPAT_MANAGED_PATH, if present, is scanned.
                if (string.IsNullOrEmpty(pluginPath))
                {
                    pluginPath = Paths.PluginPath;
                    // Empty BepInEx paths are left out rather than passed to Build as blank
                    // entries.
                    if (!string.IsNullOrEmpty(Paths.ManagedPath))
                        managedPaths.Add(Paths.ManagedPath);
                    // The BepInEx core folder is derived as <root>/core rather than taken from a
                    // separate setting.
                    if (!string.IsNullOrEmpty(Paths.BepInExRootPath))
                        managedPaths.Add(System.IO.Path.Combine(Paths.BepInExRootPath, "core"));
                }
                else
                {
                    Logger.LogInfo("Ambiguity guard: using VALHEIM10COMPAT_PLUGIN_PATH='" + pluginPath + "'.");
                    var managedOverride = Environment.GetEnvironmentVariable("VALHEIM10COMPAT_MANAGED_PATH");
                    if (!string.IsNullOrEmpty(managedOverride))
                        managedPaths.Add(managedOverride);
                }
                // The result is stored before the hook install, because Install receives this same
                // guard instance.
                _guard = AmbiguityGuard.Build(pluginPath, managedPaths, Logger);
            }
            catch (Exception e)
            {
                // Any exception from reading the environment, the BepInEx paths or Build lands
                // here. The preloader carries on with AmbiguityGuard.Empty() instead of aborting,
                // and the warning tells the user that bridges were added without the by-name
                // check.
                Logger.LogWarning("Ambiguity guard unavailable (" + e.GetType().Name + ": " + e.Message + "); overload bridges are NOT protected against by-name Harmony patches.");
                _guard = AmbiguityGuard.Empty();
            }

            // Install before the first module is rewritten. If the hook cannot be installed, everything in this run keeps the 1.1.x behaviour:
            // bridges beside a by-name patch are declined, and pre-1.0 by-name patches on Inventory.Load, PieceTable.SetCategory and
            // Attack.GetAttackEitr die as they do on plain 1.0.7.
            if (_hookWanted)
            {
                // Install reports success as a bool. Status supplies the text for both the success
                // and the fallback message, so the log shows why the hook did or did not go in.
                if (HarmonyResolver.Install(Logger, _guard))
                    Logger.LogInfo($"Harmony resolution hook {HarmonyResolver.Status}; by-name patches resolve past compatibility bridges, and {PreferredOverloads.Count} vanilla-added overloads resolve to their pre-1.0 shape.");
                else
                    Logger.LogWarning("Harmony resolution hook " + HarmonyResolver.Status + ". Falling back to 1.1.x behaviour: every bridge beside a by-name Harmony patch is BLOCKED, and pre-1.0 plugins patching Inventory.Load / PieceTable.SetCategory / Attack.GetAttackEitr by name die at PatchAll() as they do on plain 1.0.7.");
            }
            else
                Logger.LogWarning("Harmony resolution hook disabled in Valheim10Compatibility.cfg; running with 1.1.x guard behaviour.");

            // Copied even when _hookWanted is false, in which case Installed reflects a hook that
            // was never attempted. The log text in Patch ties this flag to whether a bridge beside
            // a by-name patch is counted as advisory (hook steers past it) or blocked.
            _guard.HookInstalled = HarmonyResolver.Installed;
        }

        /// <summary>
        /// Fills the four switch fields from the config file. It either assigns values from Bind or
        /// leaves the field defaults untouched, so a failure part-way keeps the earlier assignments
        /// and the defaults for the rest.
        /// </summary>
        private static void ReadConfig()
        {
            try
            {
                var dir = Paths.ConfigPath;
                // With no config folder there is no file to read or write, so every switch stays
                // at its default of true.
                if (string.IsNullOrEmpty(dir))
                    return;

                // saveOnInit is true, so BepInEx writes the file at once. Each Bind then adds its
                // entry with the default value and description when missing, and returns the
                // user's stored value when present.
                var cfg = new ConfigFile(System.IO.Path.Combine(dir, "Valheim10Compatibility.cfg"), true);
                // Only .Value is kept; the ConfigEntry objects are discarded, so later edits to
                // the file have no effect on this run.
                _hookWanted = cfg.Bind("Harmony", "ResolutionHook", true,
                    "Detour HarmonyX's AccessTools lookups so by-name [HarmonyPatch] targets ignore compatibility bridges and resolve vanilla-added overloads (Inventory.Load, PieceTable.SetCategory, Attack.GetAttackEitr, ...) to their pre-1.0 shape. Off = 1.1.x behaviour: every bridge beside a by-name patch is refused.").Value;
                _pieceTableAliasWanted = cfg.Bind("Bridges", "PieceTableAvailablePiecesAlias", true,
                    "Inject the pre-1.0 List<List<Piece>> PieceTable.m_availablePieces beside 1.0's HashSet<Piece> field, sharing the per-category lists with m_availablePiecesByCategory. Restores 15 build-piece mods on the reference profile. Caveat: 1.0 inserted PieceCategory.DeepNorth = 5, so a pre-1.0 mod that bakes category numbers (Feasts=5, Food=6, Meads=7, custom tabs from old Max=8) files pieces one tab off. Turn off if build-menu tabs look wrong.").Value;
                _zRoutedRpcWanted = cfg.Bind("Bridges", "ZRoutedRpcEverybodyStatic", true,
                    "De-literalize ZRoutedRpc.Everybody from a const to a static field so legacy mods and ServerSync using ldsfld instructions do not throw MissingFieldException.").Value;
                _hoverableDefaultWanted = cfg.Bind("Bridges", "HoverableGetHoverOffsetDefault", true,
                    "Give the Hoverable.GetHoverOffset() interface method a default body (returns 0f) instead of leaving it abstract, so a pre-1.0 class implementing Hoverable without it still passes VTable setup. Off = pre-1.3.0 behaviour: every such class throws TypeLoadException the moment its assembly is scanned, taking every Harmony patch in that assembly down with it.").Value;
                // The value is discarded: this entry is bound only so the file lists the switch
                // beside the others.
                cfg.Bind("Shields", "ObjectDBDuplicateItems", true,
                    "Acted on by the Adapter plugin (BepInEx/plugins), declared here so this file documents it. Before ObjectDB.UpdateRegisters rebuilds its hash table, drop any later item prefab whose name hash duplicates an earlier one - the first registration wins, which is vanilla's whenever vanilla owns the name - and log which. Vanilla's Dictionary.Add would otherwise throw and abort FejdStartup.Start on client and server (server never loads a world, client menu spams NullReferenceException). Reached on 1.0 through a Jotunn ordering bug whenever a mod's custom item name collides with new 1.0 content (More Ore Deposits 1.3.5's GoldOre). The shield keeps the game up; the colliding mod still needs a 1.0 build. Off = startup aborts as on plain 1.0.");
            }
            catch (Exception e)
            {
                // Reached on any exception from the BepInEx config layer, for example a file that
                // cannot be written. Fields not yet assigned keep true.
                Logger.LogWarning($"Could not read Valheim10Compatibility.cfg ({e.GetType().Name}: {e.Message}); using defaults (all five switches on).");
            }
        }

        /// <summary>
        /// Called once per assembly in TargetDLLs. It creates a fresh Injector per module, so the
        /// counters and detail lists in the summary below describe only this assembly.
        /// </summary>
        public static void Patch(AssemblyDefinition assembly)
        {
            var module = assembly.MainModule;
            // Covers Patch running without Initialize having assigned a guard; an empty guard lets
            // the Injector proceed with no by-name data.
            if (_guard == null)
                _guard = AmbiguityGuard.Empty();

            var inj = new Injector(module, Logger, _guard);
            Logger.LogInfo($"Patching {assembly.Name.Name} for 1.0 backward compatibility...");

            // The compare ignores case, so a differently cased assembly name still takes the utils
            // branch.
            if (string.Equals(assembly.Name.Name, "assembly_utils", StringComparison.OrdinalIgnoreCase))
            {
                PatchAssemblyUtils(module, inj);
            }
            else
            {
                // Must run before the sector groups. It sets inj.Vector2i, Vector2s, V2iX/V2iY,
                // Vector2sCtor, GetZonePosV2s and SimulationDistanceCtor. PatchZDO,
                // PatchZoneSystem, PatchZNetScene and PatchZDOMan return early when inj.Vector2i
                // is still null.
                ResolveSectorHelpers(module, inj);

                // The remaining groups are independent of each other. Each works on its own types
                // and only adds members, so their relative order does not change which bridges are
                // added.
                PatchZDO(module, inj);
                PatchZoneSystem(module, inj);
                PatchZNetScene(module, inj);
                PatchZDOMan(module, inj);
                PatchItemDrop(module, inj);
                PatchTerminal(module, inj);
                PatchCommonSignatureDrift(module, inj);
                PatchSmallAppendedParameters(module, inj);
                PatchRenamedPatchTargets(module, inj);
                PatchPieceTableAlias(module, inj);
                PatchZRoutedRpc(module, inj);
                PatchHoverable(module, inj);
            }

            // Blocked includes the return-type-only refusals, so subtracting them leaves the
            // guard-driven ones. For example, Blocked 5 with BlockedReturnTypeOnly 2 gives 3
            // refusals caused by a by-name Harmony patch or reflective field lookup.
            int dllDependent = inj.Blocked - inj.BlockedReturnTypeOnly;
            Logger.LogInfo($"{assembly.Name.Name}: {inj.Injected} bridge(s) injected ({inj.Advisory} of them beside a by-name Harmony patch that the resolution hook steers past them), {inj.AlreadyPresent} already native, {inj.Skipped} skipped (no target on this build), {inj.Blocked} blocked ({dllDependent} would break a by-name Harmony patch or a reflective field lookup, {inj.BlockedReturnTypeOnly} would be a return-type-only overload).");
            // Each detail list is printed only when its count is non-zero, keeping a clean run to
            // the one summary line.
            if (inj.Advisory > 0)
                Logger.LogInfo("  hook-dependent: " + string.Join("; ", inj.AdvisoryDetails.ToArray()));
            if (inj.Skipped > 0)
                Logger.LogWarning("  skipped: " + string.Join("; ", inj.SkipDetails.ToArray()));
            if (inj.Blocked > 0)
                Logger.LogWarning("  blocked: " + string.Join("; ", inj.BlockDetails.ToArray()));
        }

        /// <summary>
        /// Ps builds the bridge's own parameter list (name and type per entry), and P pairs one
        /// name with one type.
        /// </summary>
        private static List<Tuple<string, TypeReference>> Ps(params Tuple<string, TypeReference>[] p) => p.ToList();
        private static Tuple<string, TypeReference> P(string n, TypeReference t) => Tuple.Create(n, t);
        /// <summary>
        /// Plan lists what to push for each native parameter, in the native method's order. Its
        /// length therefore matches the native parameter count, not the bridge's.
        /// </summary>
        private static List<Arg> Plan(params Arg[] a) => a.ToList();
        /// <summary>
        /// Forwards the bridge's first count parameters unchanged, then appends the constants. For
        /// example, count 4 with Arg.False() gives P(0), P(1), P(2), P(3), False, which suits a
        /// native method with one extra trailing bool.
        /// </summary>
        private static List<Arg> PassThroughPlus(int count, params Arg[] extra)
        {
            var a = new List<Arg>();
            for (int i = 0; i < count; i++)
                a.Add(Arg.P(i));
            a.AddRange(extra);
            return a;
        }

        // ----------------------------------------------------------------------
        // assembly_utils
        // ----------------------------------------------------------------------

        private static void PatchAssemblyUtils(ModuleDefinition module, Injector inj)
        {
            // StringExtensionMethods.GetStableHashCode(string): present natively on most builds. Whether a bridge is needed
            // is decided in one place, Injector.Has(type, name, paramCount, paramTypeFullName).
            var stringExt = module.GetType("StringExtensionMethods");
            // When the type is absent nothing is bridged or logged for it.
            if (stringExt != null)
            {
                // Checks for a one-parameter System.String overload; when it exists, only an info
                // line is written and no bridge is built.
                if (inj.Has(stringExt, "GetStableHashCode", 1, "System.String"))
                {
                    Logger.LogInfo("present natively, no bridge needed: StringExtensionMethods.GetStableHashCode(string) (the playtest's 2-arg form was reverted before 1.0 release)");
                }
                else
                {
                    // Forward to the (string, bool) overload with true.
                    var impl = inj.Find(stringExt, "GetStableHashCode",
                        m => m.IsStatic && m.Parameters.Count == 2 && m.Parameters[0].ParameterType.FullName == "System.String" && m.Parameters[1].ParameterType.FullName == "System.Boolean");
                    // The bridge takes one string and pushes it followed by true. A call
                    // GetStableHashCode(s) therefore runs the two-argument form as (s, true).
                    inj.Forward(stringExt, "GetStableHashCode", impl,
                        Ps(P("str", module.TypeSystem.String)),
                        Plan(Arg.P(0), Arg.True()),
                        "StringExtensionMethods.GetStableHashCode(string)", isStatic: true);
                }
            }

            // ZInput.get_mousePosition() forwards to the static get_pointerPosition().
            var zInput = module.GetType("ZInput");
            // When ZInput is absent the mousePosition getter is neither bridged nor reported.
            if (zInput != null)
            {
                // Only a static parameterless getter qualifies, matching the static bridge built
                // below.
                var pointer = inj.Find(zInput, "get_pointerPosition", m => m.IsStatic && m.Parameters.Count == 0);
                // The empty Plan pushes no arguments; the bridge just returns whatever
                // get_pointerPosition returns.
                inj.Forward(zInput, "get_mousePosition", pointer,
                    Ps(),
                    Plan(),
                    "ZInput.get_mousePosition() -> pointerPosition", isStatic: true);
            }
        }

        // ----------------------------------------------------------------------
        // assembly_valheim
        // ----------------------------------------------------------------------

        private static void ResolveSectorHelpers(ModuleDefinition module, Injector inj)
        {
            // Vector2i and Vector2s live in assembly_utils, which assembly_valheim references.
            TypeReference v2i = module.Types.FirstOrDefault(t => t.Name == "Vector2i");
            // The lookup first searches the module's own types by simple name. On assembly_valheim
            // this normally finds neither, which triggers the resolve below.
            TypeReference v2s = module.Types.FirstOrDefault(t => t.Name == "Vector2s");
            if (v2i == null || v2s == null)
            {
                // The utils assembly is loaded through the module's own assembly resolver. A
                // missing reference or a failed resolve leaves the types null.
                var utilsRef = module.AssemblyReferences.FirstOrDefault(a => a.Name == "assembly_utils");
                var utils = utilsRef != null ? module.AssemblyResolver.Resolve(utilsRef) : null;
                if (utils != null)
                {
                    var a = utils.MainModule.GetType("Vector2i");
                    var b = utils.MainModule.GetType("Vector2s");
                    // ImportReference turns the utils-side definitions into references valid
                    // inside assembly_valheim, which every emitted call or newobj needs.
                    if (a != null) v2i = module.ImportReference(a);
                    if (b != null) v2s = module.ImportReference(b);
                }
            }

            // Leaving inj.Vector2i null here is what makes the four sector groups return without
            // doing anything; only an error line records it.
            if (v2i == null || v2s == null)
            {
                Logger.LogError("Could not resolve Vector2i or Vector2s; every sector bridge will be skipped.");
                return;
            }

            inj.Vector2i = v2i;
            inj.Vector2s = v2s;

            var v2iDef = v2i.Resolve();
            var v2sDef = v2s.Resolve();
            // V2iX and V2iY are read by BridgeFindObjects and BridgeSectorToIndex, which load the
            // x and y fields straight from a Vector2i argument by address.
            inj.V2iX = module.ImportReference(v2iDef.Fields.First(f => f.Name == "x"));
            inj.V2iY = module.ImportReference(v2iDef.Fields.First(f => f.Name == "y"));
            // Picks the two-parameter constructor whose first parameter is not a class type.
            // BridgeFindObjects uses it with two values narrowed by Conv_I2.
            inj.Vector2sCtor = module.ImportReference(v2sDef.Methods.First(m => m.IsConstructor && m.Parameters.Count == 2
                && m.Parameters[0].ParameterType.MetadataType != MetadataType.Class));

            // ZoneSystem.GetZonePos(Vector2s) is the static that InActiveArea bridges to.
            var zs = module.GetType("ZoneSystem");
            // Only a static one-parameter GetZonePos(Vector2s) qualifies. The Arg.ZonePos plans in
            // PatchZNetScene rely on it to turn a zone into a position.
            var getZonePos = inj.Find(zs, "GetZonePos", m => m.IsStatic && m.Parameters.Count == 1
                && m.Parameters[0].ParameterType.FullName == v2s.FullName);
            if (getZonePos != null)
                inj.GetZonePosV2s = module.ImportReference(getZonePos);

            var simDist = module.GetType("SimulationDistance");
            if (simDist != null)
            {
                // The exact (int, int, bool) signature is required; Arg.SimDist in PatchZDOMan
                // builds its argument with this constructor.
                var simCtor = simDist.Methods.FirstOrDefault(m => m.IsConstructor && m.Parameters.Count == 3
                    && m.Parameters[0].ParameterType.FullName == "System.Int32"
                    && m.Parameters[1].ParameterType.FullName == "System.Int32"
                    && m.Parameters[2].ParameterType.FullName == "System.Boolean");
                // When no such constructor exists, SimulationDistanceCtor stays unset and
                // PatchZDOMan logs the FindSectorObjects bridge as skipped.
                if (simCtor != null)
                    inj.SimulationDistanceCtor = module.ImportReference(simCtor);
            }
        }

        /// <summary>
        /// Adds a parameterless GetSector returning Vector2i beside the native one. The body calls
        /// the native GetSector, which returns Vector2s, and widens the result.
        /// </summary>
        private static void PatchZDO(ModuleDefinition module, Injector inj)
        {
            var zdo = module.GetType("ZDO");
            if (zdo == null || inj.Vector2i == null)
                return;

            // GetSector() returns Vector2s in 1.0; the bridge converts it back to the pre-1.0 Vector2i.
            bool allOk = zdo.Methods.Any(m => m.Name == "GetSector" && m.Parameters.Count == 0 && m.ReturnType.FullName == inj.Vector2i.FullName);
            if (allOk)
                return;

            // The native overload is matched by return type alone, since both overloads take no
            // parameters.
            var native = inj.Find(zdo, "GetSector", m => m.Parameters.Count == 0 && m.ReturnType.FullName == inj.Vector2s.FullName);

            if (native == null)
            {
                inj.Skip("ZDO.GetSector() -> Vector2i", "no GetSector() -> Vector2s on this build");
                return;
            }

            bool created;
            // Begin creates the method shell; created comes back false when the Injector declines
            // or finds the bridge already there, and then nothing is emitted.
            var bridge = inj.Begin(zdo, "GetSector", inj.Vector2i, Ps(), "ZDO.GetSector() -> Vector2i", isStatic: false, created: out created);
            if (!created) return;
            // The Vector2s result is kept in a local because EmitV2iFromV2s reads its fields
            // through Ldloca_S, which needs an address.
            var tmp = new VariableDefinition(module.ImportReference(inj.Vector2s));
            bridge.Body.Variables.Add(tmp);
            bridge.Body.InitLocals = true;
            var il = bridge.Body.GetILProcessor();
            // The IL loads this, calls the native instance method, stores the Vector2s, builds the
            // Vector2i on the stack and returns it.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, module.ImportReference(native));
            il.Emit(OpCodes.Stloc_S, tmp);
            EmitV2iFromV2s(module, il, tmp, inj);
            il.Emit(OpCodes.Ret);
            // Commit is reached only after the body ends in Ret.
            inj.Commit(zdo, bridge, "ZDO.GetSector() -> Vector2i");
        }

        /// <summary>
        /// Leaves one new Vector2i on the evaluation stack, built from the x and y fields of a
        /// Vector2s held in a local. The caller must emit the Ret.
        /// </summary>
        private static void EmitV2iFromV2s(ModuleDefinition module, ILProcessor il, VariableDefinition v2sLocal, Injector inj)
        {
            var v2sDef = inj.Vector2s.Resolve();
            var v2iDef = inj.Vector2i.Resolve();
            var xField = module.ImportReference(v2sDef.Fields.First(f => f.Name == "x"));
            var yField = module.ImportReference(v2sDef.Fields.First(f => f.Name == "y"));
            // The Vector2i constructor is the first one with two parameters; x and y are pushed in
            // that order.
            var ctor = module.ImportReference(v2iDef.Methods.First(m => m.IsConstructor && m.Parameters.Count == 2));

            // Each field is read through the local's address, which works for a struct local
            // without copying it.
            il.Emit(OpCodes.Ldloca_S, v2sLocal);
            il.Emit(OpCodes.Ldfld, xField);
            // A short field already loads onto the stack sign-extended to int32, so Conv_I4 keeps
            // the value. For example, a Vector2s of (-3, 7) becomes a Vector2i of (-3, 7).
            il.Emit(OpCodes.Conv_I4);
            il.Emit(OpCodes.Ldloca_S, v2sLocal);
            il.Emit(OpCodes.Ldfld, yField);
            il.Emit(OpCodes.Conv_I4);
            il.Emit(OpCodes.Newobj, ctor);
        }

        /// <summary>
        /// Adds Vector2i versions of the ZoneSystem methods that take or return Vector2s. Most are
        /// plain forwards; GetZone needs a hand-built body because only its return type changes.
        /// </summary>
        private static void PatchZoneSystem(ModuleDefinition module, Injector inj)
        {
            var zs = module.GetType("ZoneSystem");
            if (zs == null || inj.Vector2i == null)
                return;

            string v2sName = inj.Vector2s.FullName;

            // The local Find matches by name, parameter count and a Vector2s first parameter, so
            // each forward below targets the Vector2s overload and not any existing Vector2i one.
            MethodDefinition Find(string name, int count) => inj.Find(zs, name,
                m => m.Parameters.Count == count && m.Parameters[0].ParameterType.FullName == v2sName);

            // Straightforward forwards.
            inj.Forward(zs, "PokeLocalZone", Find("PokeLocalZone", 1),
                Ps(P("zoneID", inj.Vector2i)), Plan(Arg.V2s(0)), "ZoneSystem.PokeLocalZone(Vector2i)");

            // Arg.V2s(0) supplies the native Vector2s argument from the bridge's Vector2i
            // parameter 0. Parameter 0 is the first real argument, since `this` is handled by the
            // Injector for instance bridges.
            inj.Forward(zs, "IsZoneGenerated", Find("IsZoneGenerated", 1),
                Ps(P("zoneID", inj.Vector2i)), Plan(Arg.V2s(0)), "ZoneSystem.IsZoneGenerated(Vector2i)");

            inj.Forward(zs, "IsZoneLoaded", Find("IsZoneLoaded", 1),
                Ps(P("zoneID", inj.Vector2i)), Plan(Arg.V2s(0)), "ZoneSystem.IsZoneLoaded(Vector2i)");

            // This is the one static forward in the group, so isStatic: true makes parameter 0 the
            // zone and not `this`.
            inj.Forward(zs, "GetZonePos", Find("GetZonePos", 1),
                Ps(P("id", inj.Vector2i)), Plan(Arg.V2s(0)), "ZoneSystem.GetZonePos(Vector2i)", isStatic: true);

            // GetZone(Vector3) returns Vector2s in 1.0; the pre-1.0 contract returns Vector2i.
            var zoneV3 = inj.Find(zs, "GetZone", m => m.IsStatic && m.Parameters.Count == 1
                && m.Parameters[0].ParameterType.Name == "Vector3" && m.ReturnType.FullName == v2sName);
            // Any one-parameter GetZone already returning Vector2i suppresses the bridge and
            // writes the info line below. No bridge is added beside a matching return type, which
            // would otherwise differ only in return type.
            bool alreadyOk = zs.Methods.Any(m => m.Name == "GetZone" && m.Parameters.Count == 1
                && m.ReturnType.FullName == inj.Vector2i.FullName);
            if (!alreadyOk)
            {
                if (zoneV3 == null)
                {
                    inj.Skip("ZoneSystem.GetZone(Vector3) -> Vector2i", "no GetZone(Vector3) -> Vector2s on this build");
                }
                else
                {
                    bool created;
                    // The point parameter's type is copied from the native method, so the Vector3
                    // reference already valid in this module is reused.
                    var br = inj.Begin(zs, "GetZone", inj.Vector2i,
                        Ps(P("point", zoneV3.Parameters[0].ParameterType)), "ZoneSystem.GetZone(Vector3) -> Vector2i", isStatic: true, created: out created);
                    if (created)
                    {
                        var tmp = new VariableDefinition(module.ImportReference(inj.Vector2s));
                        br.Body.Variables.Add(tmp);
                        br.Body.InitLocals = true;
                        var il = br.Body.GetILProcessor();
                        // Because the bridge is static, Ldarg_0 is the Vector3 point; the result
                        // is then converted exactly as in PatchZDO.
                        il.Emit(OpCodes.Ldarg_0);
                        il.Emit(OpCodes.Call, module.ImportReference(zoneV3));
                        il.Emit(OpCodes.Stloc_S, tmp);
                        EmitV2iFromV2s(module, il, tmp, inj);
                        il.Emit(OpCodes.Ret);
                        inj.Commit(zs, br, "ZoneSystem.GetZone(Vector3) -> Vector2i");
                    }
                }
            }
            else
            {
                Logger.LogInfo("present natively, no bridge needed: ZoneSystem.GetZone(Vector3) -> Vector2i");
            }

            // SpawnZone(Vector2s, SpawnMode, out GameObject) -> SpawnZone(Vector2i, SpawnMode, out GameObject).
            var spawnV2s = Find("SpawnZone", 3);
            // The mode and root types are copied from the native overload, so the bridge's enum
            // and its by-ref out GameObject match the native parameters exactly. The plan passes
            // P(1) and P(2) straight through, keeping the out argument's address intact.
            inj.Forward(zs, "SpawnZone", spawnV2s,
                Ps(P("zoneID", inj.Vector2i), P("mode", (spawnV2s != null ? spawnV2s.Parameters[1].ParameterType : module.TypeSystem.Int32)), P("root", (spawnV2s != null ? spawnV2s.Parameters[2].ParameterType : module.TypeSystem.Object))),
                Plan(Arg.V2s(0), Arg.P(1), Arg.P(2)), "ZoneSystem.SpawnZone(Vector2i, SpawnMode, out GameObject)");

            // PlaceVegetation(Vector2s, ...) with 7 parameters: the bridge takes Vector2i and passes the rest through.
            var placeV2s = Find("PlaceVegetation", 7);
            // Only a seven-parameter overload with a Vector2s first parameter qualifies.
            if (placeV2s != null)
            {
                var mapped = new List<Tuple<string, TypeReference>> { P("zoneID", inj.Vector2i) };
                var adapt = new List<Arg> { Arg.V2s(0) };
                // Parameters 1 to 6 keep their native names and types, and the plan passes each
                // through at the same position. Only position 0 changes from Vector2i to Vector2s.
                for (int i = 1; i < placeV2s.Parameters.Count; i++)
                {
                    mapped.Add(P(placeV2s.Parameters[i].Name, placeV2s.Parameters[i].ParameterType));
                    adapt.Add(Arg.P(i));
                }
                inj.Forward(zs, "PlaceVegetation", placeV2s, mapped, adapt,
                    "ZoneSystem.PlaceVegetation(Vector2i, ...)");
            }
            else
            {
                inj.Skip("ZoneSystem.PlaceVegetation(Vector2i, ...)", "no 7-parameter PlaceVegetation(Vector2s, ...) on this build");
            }
        }

        /// <summary>
        /// Adds Vector2i entry points for two static InActiveArea overloads and the instance
        /// HaveInstanceInSector. Zones become positions through GetZonePos, and sectors are
        /// narrowed to Vector2s.
        /// </summary>
        private static void PatchZNetScene(ModuleDefinition module, Injector inj)
        {
            var zns = module.GetType("ZNetScene");
            if (zns == null || inj.Vector2i == null)
                return;

            string v2sName = inj.Vector2s.FullName;

            // InActiveArea(Vector2i zone, Vector2i refCenterZone) -> InActiveArea(Vector3 zone, Vector2s refCenterZone).
            var inActive = inj.Find(zns, "InActiveArea",
                m => m.IsStatic && m.Parameters.Count == 2
                     && m.Parameters[0].ParameterType.Name == "Vector3"
                     && m.Parameters[1].ParameterType.FullName == v2sName);

            // This second native overload takes two Vector3 values. It backs the (Vector2i,
            // Vector3) bridge below.
            var inActiveV3 = inj.Find(zns, "InActiveArea",
                m => m.IsStatic && m.Parameters.Count == 2
                     && m.Parameters[0].ParameterType.Name == "Vector3"
                     && m.Parameters[1].ParameterType.Name == "Vector3");

            // Arg.ZonePos(0) turns the bridge's Vector2i zone into the native Vector3 argument via
            // the GetZonePos(Vector2s) found in ResolveSectorHelpers. Arg.V2s(1) narrows the
            // reference zone.
            inj.Forward(zns, "InActiveArea", inActive,
                Ps(P("zone", inj.Vector2i), P("refCenterZone", inj.Vector2i)),
                Plan(Arg.ZonePos(0), Arg.V2s(1)),
                "ZNetScene.InActiveArea(Vector2i zone, Vector2i refCenterZone) -> InActiveArea(GetZonePos(zone), refCenterZone)", isStatic: true);

            // Only this bridge checks for null first and logs its own skip; the first forward is
            // handed inActive as found.
            if (inActiveV3 != null)
            {
                // The reference point's type is copied from the native second parameter and passed
                // through unchanged.
                inj.Forward(zns, "InActiveArea", inActiveV3,
                    Ps(P("zone", inj.Vector2i), P("refPoint", inActiveV3.Parameters[1].ParameterType)),
                    Plan(Arg.ZonePos(0), Arg.P(1)),
                    "ZNetScene.InActiveArea(Vector2i zone, Vector3 refPoint) -> InActiveArea(GetZonePos(zone), refPoint)", isStatic: true);
            }
            else
            {
                inj.Skip("ZNetScene.InActiveArea(Vector2i, Vector3)", "no static InActiveArea(Vector3, Vector3) on this build");
            }

            // HaveInstanceInSector(Vector2s) -> HaveInstanceInSector(Vector2i).
            var have = inj.Find(zns, "HaveInstanceInSector",
                m => m.Parameters.Count == 1 && m.Parameters[0].ParameterType.FullName == v2sName);
            // No isStatic here, so this is an instance bridge on ZNetScene.
            inj.Forward(zns, "HaveInstanceInSector", have,
                Ps(P("sector", inj.Vector2i)), Plan(Arg.V2s(0)), "ZNetScene.HaveInstanceInSector(Vector2i)");
        }

        /// <summary>
        /// Bridges three ZDOMan lookups from Vector2i. FindSectorObjects gets its
        /// SimulationDistance argument built from two ints. FindObjects and FindDistantObjects
        /// reuse a field as their scratch set. SectorToIndex gets a wrapper with an int result.
        /// </summary>
        private static void PatchZDOMan(ModuleDefinition module, Injector inj)
        {
            var zm = module.GetType("ZDOMan");
            var zdo = module.GetType("ZDO");
            if (zm == null || zdo == null || inj.Vector2i == null)
                return;

            string v2sName = inj.Vector2s.FullName;

            // FindSectorObjects(Vector2s, SimulationDistance, List<ZDO>, List<ZDO>): the bridge builds the SimulationDistance from area and distantArea.
            var findSector = inj.Find(zm, "FindSectorObjects",
                m => m.Parameters.Count == 4 && m.Parameters[0].ParameterType.FullName == v2sName);

            // A skip is logged here only when the native method exists but the SimulationDistance
            // constructor does not; every other case, including a missing native, goes to Forward.
            if (findSector != null && inj.SimulationDistanceCtor == null)
            {
                inj.Skip("ZDOMan.FindSectorObjects(Vector2i, int, int, List<ZDO>, List<ZDO>)",
                    "SimulationDistance(int, int, bool) not found on this build");
            }
            else
            {
                // The bridge has five parameters and the native four. For example, a call of
                // (sector, 2, 4, list, distantList) becomes native(Vector2s of sector,
                // SimulationDistance built from 2 and 4, list, distantList). Arg.SimDist(1, 2)
                // reads bridge parameters 1 and 2.
                inj.Forward(zm, "FindSectorObjects", findSector,
                    Ps(P("sector", inj.Vector2i), P("area", module.TypeSystem.Int32), P("distantArea", module.TypeSystem.Int32), P("sectorObjects", (findSector != null ? findSector.Parameters[2].ParameterType : module.TypeSystem.Object)), P("distantSectorObjects", (findSector != null ? findSector.Parameters[3].ParameterType : module.TypeSystem.Object))),
                    Plan(Arg.V2s(0), Arg.SimDist(1, 2), Arg.P(3), Arg.P(4)),
                    "ZDOMan.FindSectorObjects(Vector2i, int, int, List<ZDO>, List<ZDO>) -> SimulationDistance(area, distantArea, classic: true)");
            }

            // FindObjects/FindDistantObjects bridges clear and reuse this.m_visitedSectorIndices as the scratch set that the
            // Vector2s+HashSet overload takes explicitly.
            var visited = zm.Fields.FirstOrDefault(f => f.Name == "m_visitedSectorIndices");
            // Both FindObjects bridges need this field, so its absence skips the pair with one
            // message.
            if (visited == null)
            {
                inj.Skip("ZDOMan.FindObjects/FindDistantObjects(Vector2i, List<ZDO>)", "ZDOMan.m_visitedSectorIndices not found on this build");
            }
            else
            {
                // The same field is passed to both, so the two bridges share one scratch set on
                // each ZDOMan instance.
                BridgeFindObjects(module, inj, zm, "FindObjects", visited);
                BridgeFindObjects(module, inj, zm, "FindDistantObjects", visited);
            }

            // Re-expose the int-returning SectorToIndex(Vector2i) contract (-1 when out of range) as a wrapper.
            BridgeSectorToIndex(module, inj, zm);
        }

        /// <summary>
        /// Builds an instance method (Vector2i sector, List objects) that clears
        /// this.m_visitedSectorIndices, then calls the three-parameter native with a Vector2s built
        /// from the sector, the list, and that field as the third argument.
        /// </summary>
        private static void BridgeFindObjects(ModuleDefinition module, Injector inj, TypeDefinition zm, string name, FieldDefinition visited)
        {
            string v2sName = inj.Vector2s.FullName;
            var native = inj.Find(zm, name,
                m => m.Parameters.Count == 3 && m.Parameters[0].ParameterType.FullName == v2sName);

            string what = "ZDOMan." + name + "(Vector2i, List<ZDO>) (clears and reuses this.m_visitedSectorIndices)";
            // The native is matched by three parameters and a Vector2s first parameter; its second
            // parameter's type is reused for the bridge's objects parameter.
            if (native == null)
            {
                inj.Skip(what, "no 3-parameter " + name + "(Vector2s, List<ZDO>, HashSet<SectorIndex>) on this build");
                return;
            }
            // A two-parameter overload with a Vector2i first parameter already counts as present,
            // so no bridge is begun.
            if (inj.Has(zm, name, 2, inj.Vector2i.FullName))
                return;

            bool created;
            var bridge = inj.Begin(zm, name, module.TypeSystem.Void,
                Ps(P("sector", inj.Vector2i), P("objects", native.Parameters[1].ParameterType)), what, isStatic: false, created: out created);
            if (!created) return;

            var visitedRef = module.ImportReference(visited);
            // The Clear reference is built by hand on the field's own type, with HasThis set
            // because Clear is an instance method. This avoids resolving the collection's
            // definition just to import one member.
            var clear = new MethodReference("Clear", module.TypeSystem.Void, visitedRef.FieldType) { HasThis = true };
            var il = bridge.Body.GetILProcessor();
            // Clearing first means nothing left in the set from an earlier call is carried into
            // this one.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, visitedRef);
            il.Emit(OpCodes.Callvirt, clear);
            il.Emit(OpCodes.Ldarg_0);
            // The Vector2i argument is read by address (Ldarga_S) so Ldfld can take its fields
            // without copying the struct.
            il.Emit(OpCodes.Ldarga_S, bridge.Parameters[0]);
            il.Emit(OpCodes.Ldfld, inj.V2iX);
            // Conv_I2 keeps the low 16 bits: a component of 100 stays 100, while 70000 would
            // become 4464.
            il.Emit(OpCodes.Conv_I2);
            il.Emit(OpCodes.Ldarga_S, bridge.Parameters[0]);
            il.Emit(OpCodes.Ldfld, inj.V2iY);
            il.Emit(OpCodes.Conv_I2);
            il.Emit(OpCodes.Newobj, inj.Vector2sCtor);
            // Ldarg_S pushes the caller's list unchanged; the native method fills it.
            il.Emit(OpCodes.Ldarg_S, bridge.Parameters[1]);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, visitedRef);
            // A plain Call suffices because the target is a known non-virtual member resolved at
            // patch time.
            il.Emit(OpCodes.Call, module.ImportReference(native));
            il.Emit(OpCodes.Ret);
            inj.Commit(zm, bridge, what);
        }

        /// <summary>
        /// Builds instance SectorToIndex(Vector2i s) returning int. It calls static
        /// ZoneSystem.SectorToIndex(s.x, s.y) and keeps the returned struct in a local. A non-zero
        /// Sector field is returned as is; a zero Sector is returned only when s is (-256, -256),
        /// and -1 otherwise.
        /// </summary>
        private static void BridgeSectorToIndex(ModuleDefinition module, Injector inj, TypeDefinition zm)
        {
            // Calls ZoneSystem.SectorToIndex(int, int) and returns the struct's Sector field as an int. A zero Sector is
            // returned as -1 unless the sector is (-256, -256).
            if (inj.Has(zm, "SectorToIndex", 1, inj.Vector2i.FullName))
                return;
            var zsType = module.GetType("ZoneSystem");
            var native = inj.Find(zsType, "SectorToIndex", m => m.IsStatic && m.Parameters.Count == 2
                && m.Parameters[0].ParameterType.FullName == "System.Int32"
                && m.Parameters[1].ParameterType.FullName == "System.Int32");
            // Both the native converter and this field must exist for the bridge; either one
            // missing logs a single skip.
            var objBySector = zm.Fields.FirstOrDefault(f => f.Name == "m_objectsBySector");
            if (native == null || objBySector == null)
            {
                inj.Skip("ZDOMan.SectorToIndex(Vector2i) -> int (pre-1.0 contract, -1 when out of range)",
                    "ZoneSystem.SectorToIndex(int, int) or ZDOMan.m_objectsBySector not found on this build");
                return;
            }
            // Resolve the index field on the returned struct by name.
            var indexField = native.ReturnType.Resolve()?.Fields.FirstOrDefault(f => f.Name == "Sector" && !f.IsStatic);
            if (indexField == null)
            {
                inj.Skip("ZDOMan.SectorToIndex(Vector2i) -> int (pre-1.0 contract, -1 when out of range)",
                    "ZoneSystem.SectorIndex.Sector not found on this build");
                return;
            }

            bool created;
            var br = inj.Begin(zm, "SectorToIndex", module.TypeSystem.Int32,
                Ps(P("s", inj.Vector2i)), "ZDOMan.SectorToIndex(Vector2i) -> int (pre-1.0 contract, -1 when out of range)", isStatic: false, created: out created);
            if (!created) return;
            // The returned struct goes into a local so its Sector field can be read once by
            // address for the zero test and again by value for the result.
            var tmp = new VariableDefinition(module.ImportReference(native.ReturnType));
            br.Body.Variables.Add(tmp);
            br.Body.InitLocals = true;
            var il = br.Body.GetILProcessor();
            // Both branch targets are created up front so the forward branches can name them; they
            // are appended at the end.
            var retNeg = il.Create(OpCodes.Ldc_I4_M1);
            var retIdx = il.Create(OpCodes.Ldloc_S, tmp);
            il.Emit(OpCodes.Ldarga_S, br.Parameters[0]);
            il.Emit(OpCodes.Ldfld, inj.V2iX);
            il.Emit(OpCodes.Ldarga_S, br.Parameters[0]);
            il.Emit(OpCodes.Ldfld, inj.V2iY);
            il.Emit(OpCodes.Call, module.ImportReference(native));
            il.Emit(OpCodes.Stloc_S, tmp);
            il.Emit(OpCodes.Ldloca_S, tmp);
            il.Emit(OpCodes.Ldfld, module.ImportReference(indexField));
            // A non-zero index jumps straight to the return. For example, s = (3, 4) with Sector
            // 1234 returns 1234.
            il.Emit(OpCodes.Brtrue_S, retIdx);
            il.Emit(OpCodes.Ldarga_S, br.Parameters[0]);
            il.Emit(OpCodes.Ldfld, inj.V2iX);
            il.Emit(OpCodes.Ldc_I4, -256);
            // With Sector 0, any x other than -256 returns -1. For example, s = (0, 0) gives -1.
            il.Emit(OpCodes.Bne_Un_S, retNeg);
            il.Emit(OpCodes.Ldarga_S, br.Parameters[0]);
            il.Emit(OpCodes.Ldfld, inj.V2iY);
            il.Emit(OpCodes.Ldc_I4, -256);
            // Only when both components equal -256 does control fall through to retIdx, so s =
            // (-256, -256) with Sector 0 returns 0.
            il.Emit(OpCodes.Bne_Un_S, retNeg);
            // retIdx reloads the struct by value; Ldfld works on a value-type instance on the
            // stack as well as on an address.
            il.Append(retIdx);
            il.Emit(OpCodes.Ldfld, module.ImportReference(indexField));
            il.Emit(OpCodes.Ret);
            // retNeg pushes -1 and returns; it is placed after the first Ret so only the two
            // branches above reach it.
            il.Append(retNeg);
            il.Emit(OpCodes.Ret);
            inj.Commit(zm, br, "ZDOMan.SectorToIndex(Vector2i) -> int (pre-1.0 contract, -1 when out of range)");
        }

        /// <summary>
        /// Restores the older ItemDrop ZDO helpers, the OnCreateNew overloads and
        /// ItemData.GetTooltip by forwarding to the 1.0 methods with reordered or constant extra
        /// arguments.
        /// </summary>
        private static void PatchItemDrop(ModuleDefinition module, Injector inj)
        {
            var itemDrop = module.GetType("ItemDrop");
            if (itemDrop == null)
                return;

            // SaveToZDO/LoadFromZDO: same logical operation with ItemData moved to the front in 1.0.
            ForwardItemDropZdo(module, inj, itemDrop, "SaveToZDO", bridgeTwoArg: true);
            ForwardItemDropZdo(module, inj, itemDrop, "LoadFromZDO", bridgeTwoArg: false);

            // OnCreateNew(GameObject) / OnCreateNew(ItemDrop) -> the same with a trailing bool (passed false).
            foreach (var firstParam in new[] { "GameObject", "ItemDrop" })
            {
                // Parameter types are matched by simple Name, so GameObject and ItemDrop match
                // whatever namespace they come from; the second parameter must be bool.
                var native = inj.Find(itemDrop, "OnCreateNew",
                    m => m.IsStatic && m.Parameters.Count == 2 && m.Parameters[0].ParameterType.Name == firstParam
                         && m.Parameters[1].ParameterType.FullName == "System.Boolean");
                if (native == null)
                {
                    inj.Skip("ItemDrop.OnCreateNew(" + firstParam + ")", "no OnCreateNew(" + firstParam + ", bool) on this build");
                    continue;
                }
                // The single parameter keeps the native name and type, and false is appended for
                // the native bool.
                inj.Forward(itemDrop, "OnCreateNew", native,
                    Ps(P(native.Parameters[0].Name, native.Parameters[0].ParameterType)),
                    PassThroughPlus(1, Arg.False()),
                    "ItemDrop.OnCreateNew(" + firstParam + ")", isStatic: true);
            }

            // ItemDrop.ItemData.GetTooltip: 5 parameters -> + trailing bool (passed false).
            var itemData = itemDrop.NestedTypes.FirstOrDefault(t => t.Name == "ItemData");
            if (itemData != null)
            {
                // A static six-parameter GetTooltip is required; the bridge keeps its first five
                // parameters and passes false as the sixth.
                var native = inj.Find(itemData, "GetTooltip", m => m.IsStatic && m.Parameters.Count == 6);
                if (native != null)
                {
                    var five = native.Parameters.Take(5).Select(p => P(p.Name, p.ParameterType)).ToList();
                    inj.Forward(itemData, "GetTooltip", native, five,
                        PassThroughPlus(5, Arg.False()),
                        "ItemDrop.ItemData.GetTooltip(ItemData, int, bool, float, int)", isStatic: true);
                }
                else
                {
                    inj.Skip("ItemDrop.ItemData.GetTooltip(ItemData, int, bool, float, int)", "no 6-parameter GetTooltip on this build");
                }
            }
        }

        /// <summary>
        /// Matches native (ItemData, ZDO, int) and adds a bridge taking (int index, ItemData, ZDO).
        /// The plan P(1), P(2), P(0) rotates the index to the end, so a call of (3, data, zdo)
        /// becomes native(data, zdo, 3).
        /// </summary>
        private static void ForwardItemDropZdo(ModuleDefinition module, Injector inj, TypeDefinition itemDrop, string name, bool bridgeTwoArg)
        {
            var native = inj.Find(itemDrop, name, m => m.IsStatic && m.Parameters.Count == 3
                && m.Parameters[0].ParameterType.Name == "ItemData" && m.Parameters[2].ParameterType.FullName == "System.Int32");
            if (native == null)
            {
                inj.Skip("ItemDrop." + name + "(int, ItemData, ZDO)", "no " + name + "(ItemData, ZDO, int) on this build");
                return;
            }
            // Both types are copied from the native parameters, so the nested ItemData and the ZDO
            // reference resolve as the native method's do.
            var itemType = native.Parameters[0].ParameterType;
            var zdoType = native.Parameters[1].ParameterType;
            inj.Forward(itemDrop, name, native,
                Ps(P("index", module.TypeSystem.Int32), P("itemData", itemType), P("zdo", zdoType)),
                Plan(Arg.P(1), Arg.P(2), Arg.P(0)), "ItemDrop." + name + "(int, ItemData, ZDO)", isStatic: true);
            if (bridgeTwoArg)
            {
                // The two-argument form passes -1 for the index. For example, SaveToZDO(data, zdo)
                // runs native(data, zdo, -1).
                inj.Forward(itemDrop, name, native,
                    Ps(P("itemData", itemType), P("zdo", zdoType)),
                    Plan(Arg.P(0), Arg.P(1), Arg.I4(-1)), "ItemDrop." + name + "(ItemData, ZDO)", isStatic: true);
            }
        }

        /// <summary>
        /// Restores the twelve-parameter ConsoleCommand constructors and the two-parameter
        /// ConsoleEventArgs constructor by forwarding to the 1.0 constructors with one constant
        /// filled in.
        /// </summary>
        private static void PatchTerminal(ModuleDefinition module, Injector inj)
        {
            var terminal = module.GetType("Terminal");
            if (terminal == null)
                return;

            var consoleCommand = terminal.NestedTypes.FirstOrDefault(t => t.Name == "ConsoleCommand");
            if (consoleCommand != null)
            {
                foreach (var actionType in new[] { "ConsoleEvent", "ConsoleEventFailable" })
                {
                    // The two thirteen-parameter constructors differ only in the delegate type at
                    // index 2, which the loop selects by simple name.
                    var native = consoleCommand.Methods.FirstOrDefault(m => m.IsConstructor && m.Parameters.Count == 13
                        && m.Parameters[2].ParameterType.Name == actionType);

                    string what = "Terminal.ConsoleCommand..ctor(string, string, " + actionType + ", bool x5, ConsoleOptionsFetcher, bool x3) [12-arg pre-1.0 form]";
                    if (native == null)
                    {
                        inj.Skip(what, "no 13-parameter ConsoleCommand constructor taking " + actionType + " on this build");
                        continue;
                    }

                    // Native parameter 8 is left out of the bridge's signature, so the bridge has
                    // twelve parameters.
                    var mapped = new List<Tuple<string, TypeReference>>();
                    for (int i = 0; i < native.Parameters.Count; i++)
                    {
                        if (i == 8) continue; // dropped by the pre-1.0 overload
                        mapped.Add(P(native.Parameters[i].Name, native.Parameters[i].ParameterType));
                    }
                    // The plan maps bridge 0 to 7 onto native 0 to 7, supplies false for native 8,
                    // then maps bridge 8 to 11 onto native 9 to 12. For example, the bridge's
                    // ninth argument lands in the native tenth slot.
                    var plan = new List<Arg>();
                    for (int i = 0; i < 8; i++) plan.Add(Arg.P(i));
                    plan.Add(Arg.False());
                    for (int i = 8; i < 12; i++) plan.Add(Arg.P(i));

                    // The three trailing flags are positional. Each constructor bridge in this
                    // method and in PatchSmallAppendedParameters passes false, false, true.
                    inj.Forward(consoleCommand, ".ctor", native, mapped, plan, what, false, false, true);
                }
            }

            var consoleEventArgs = terminal.NestedTypes.FirstOrDefault(t => t.Name == "ConsoleEventArgs");
            if (consoleEventArgs != null)
            {
                // The native constructor takes a string first and three parameters in all. The
                // bridge takes the first two, and the plan passes them through and adds a null
                // third argument.
                var native = consoleEventArgs.Methods.FirstOrDefault(m => m.IsConstructor && m.Parameters.Count == 3 && m.Parameters[0].ParameterType.FullName == "System.String");
                inj.Forward(consoleEventArgs, ".ctor", native,
                    native == null ? Ps() : Ps(P("line", native.Parameters[0].ParameterType), P("context", native.Parameters[1].ParameterType)),
                    Plan(Arg.P(0), Arg.P(1), Arg.Null()),
                    "Terminal.ConsoleEventArgs..ctor(string, Terminal)", false, false, true);
            }
        }

        /// <summary>
        /// Covers single-method signature drift on Character, MessageHud, SEMan, EffectList and
        /// Inventory. Each block finds the longer native overload by parameter count, keeps its
        /// leading parameters, and supplies constants for the rest.
        /// </summary>
        private static void PatchCommonSignatureDrift(ModuleDefinition module, Injector inj)
        {
            // Character.Message(MessageType, string, int, Sprite) -> + trailing bool (passed false)
            var character = module.GetType("Character");
            if (character != null)
            {
                // Only the parameter count and a trailing bool are checked, so any five-parameter
                // Message ending in bool is taken as the target.
                var native = inj.Find(character, "Message", m => m.Parameters.Count == 5 && m.Parameters[4].ParameterType.FullName == "System.Boolean");
                if (native != null)
                {
                    var four = native.Parameters.Take(4).Select(p => P(p.Name, p.ParameterType)).ToList();
                    // Only this call passes false, true, false as the positional flags; the other
                    // non-constructor forwards rely on the defaults.
                    inj.Forward(character, "Message", native, four,
                        PassThroughPlus(4, Arg.False()), "Character.Message(MessageType, string, int, Sprite)", false, true, false);
                }
                else
                {
                    inj.Skip("Character.Message(MessageType, string, int, Sprite)", "no 5-parameter Message on this build");
                }
            }

            // MessageHud.ShowMessage: 5 parameters -> + trailing bool (passed true)
            var messageHud = module.GetType("MessageHud");
            if (messageHud != null)
            {
                // Selected by parameter count alone: the first six-parameter ShowMessage is the
                // target, and true fills its last slot.
                var native = inj.Find(messageHud, "ShowMessage", m => m.Parameters.Count == 6);
                if (native != null)
                {
                    var five = native.Parameters.Take(5).Select(p => P(p.Name, p.ParameterType)).ToList();
                    inj.Forward(messageHud, "ShowMessage", native, five,
                        PassThroughPlus(5, Arg.True()),
                        "MessageHud.ShowMessage(MessageType, string, int, Sprite, bool)");
                }
                else
                {
                    inj.Skip("MessageHud.ShowMessage(MessageType, string, int, Sprite, bool)", "no 6-parameter ShowMessage on this build");
                }
            }

            // SEMan.AddStatusEffect: 4 parameters -> + trailing parameter (passed -1)
            var semanType = module.GetType("SEMan");
            if (semanType != null)
            {
                // The first entry matches by FullName (System.Int32) and the second by simple Name
                // (StatusEffect); the lambda tests both forms so one filter serves each.
                foreach (var first in new[] { "System.Int32", "StatusEffect" })
                {
                    var native = inj.Find(semanType, "AddStatusEffect", m => m.Parameters.Count == 5
                        && (m.Parameters[0].ParameterType.FullName == first || m.Parameters[0].ParameterType.Name == first));
                    string what = "SEMan.AddStatusEffect(" + first + ", bool, int, float)";
                    if (native == null)
                    {
                        inj.Skip(what, "no 5-parameter AddStatusEffect on this build");
                        continue;
                    }
                    var four = native.Parameters.Take(4).Select(p => P(p.Name, p.ParameterType)).ToList();
                    // The fifth native argument is -1 supplied through Arg.I2.
                    inj.Forward(semanType, "AddStatusEffect", native, four,
                        PassThroughPlus(4, Arg.I2(-1)), what);
                }
            }

            // EffectList.Create: 5 parameters -> + trailing parameter (passed its default value)
            var effectList = module.GetType("EffectList");
            if (effectList != null)
            {
                var native = inj.Find(effectList, "Create", m => m.Parameters.Count == 6);
                if (native != null)
                {
                    var five = native.Parameters.Take(5).Select(p => P(p.Name, p.ParameterType)).ToList();
                    // The sixth argument is the default value of whatever type the native sixth
                    // parameter has, so the bridge adapts to that type.
                    inj.Forward(effectList, "Create", native, five,
                        PassThroughPlus(5, Arg.Default(native.Parameters[5].ParameterType)),
                        "EffectList.Create(Vector3, Quaternion, Transform, float, int)");
                }
                else
                {
                    inj.Skip("EffectList.Create(Vector3, Quaternion, Transform, float, int)", "no 6-parameter Create on this build");
                }
            }

            // Inventory.AddItem overloads each gained new parameters in 1.0.
            var inv = module.GetType("Inventory");
            if (inv != null)
            {
                // AddItem(ItemData item, int amount, int x, int y) -> + trailing bool (passed false)
                var f4 = inj.Find(inv, "AddItem", m => m.Parameters.Count == 5
                    && m.Parameters[0].ParameterType.Name == "ItemData" && m.Parameters[1].ParameterType.FullName == "System.Int32");
                if (f4 != null)
                {
                    var four = f4.Parameters.Take(4).Select(p => P(p.Name, p.ParameterType)).ToList();
                    inj.Forward(inv, "AddItem", f4, four,
                        PassThroughPlus(4, Arg.False()), "Inventory.AddItem(ItemData, int, int, int)");
                }

                // AddItem(string, int, int, int, long, string, bool) -> a bool (passed false) inserted before the last parameter
                var f7 = inj.Find(inv, "AddItem", m => m.Parameters.Count == 8
                    && m.Parameters[0].ParameterType.FullName == "System.String" && m.Parameters[6].ParameterType.FullName == "System.Boolean"
                    && m.Parameters[7].ParameterType.FullName == "System.Boolean");
                if (f7 != null)
                {
                    var six = f7.Parameters.Take(6).Select(p => P(p.Name, p.ParameterType)).ToList();
                    inj.Forward(inv, "AddItem", f7, six.Concat(new[] { P("pickedUp", module.TypeSystem.Boolean) }).ToList(),
                        Plan(Arg.P(0), Arg.P(1), Arg.P(2), Arg.P(3), Arg.P(4), Arg.P(5), Arg.False(), Arg.P(6)),
                        "Inventory.AddItem(string, int, int, int, long, string, bool)");
                }

                // AddItem(string, int, int, int, long, string, Vector2i grid, bool) -> a bool (passed false) inserted before the last
                // parameter and a trailing bool (passed true)
                var f8 = inj.Find(inv, "AddItem", m => m.Parameters.Count == 10
                    && m.Parameters[0].ParameterType.FullName == "System.String" && m.Parameters[6].ParameterType.Name == "Vector2i");
                if (f8 != null)
                {
                    var seven = f8.Parameters.Take(7).Select(p => P(p.Name, p.ParameterType)).ToList();
                    inj.Forward(inv, "AddItem", f8, seven.Concat(new[] { P("pickedUp", module.TypeSystem.Boolean) }).ToList(),
                        Plan(Arg.P(0), Arg.P(1), Arg.P(2), Arg.P(3), Arg.P(4), Arg.P(5), Arg.P(6), Arg.False(), Arg.P(7), Arg.True()),
                        "Inventory.AddItem(string, int, int, int, long, string, Vector2i, bool)");
                }

                // AddItem(string, int, float, Vector2i, bool, int, int, long, string, Dictionary, int, bool) -> + two trailing bools (passed false)
                var f12 = inj.Find(inv, "AddItem", m => m.Parameters.Count == 14
                    && m.Parameters[0].ParameterType.FullName == "System.String" && m.Parameters[3].ParameterType.Name == "Vector2i");
                if (f12 != null)
                {
                    var twelve = f12.Parameters.Take(12).Select(p => P(p.Name, p.ParameterType)).ToList();
                    inj.Forward(inv, "AddItem", f12, twelve,
                        PassThroughPlus(12, Arg.False(), Arg.False()),
                        "Inventory.AddItem(string, int, float, Vector2i, bool, int, int, long, string, Dictionary, int, bool)");
                }

                // Changed() -> Changed(bool, bool)
                var changed = inj.Find(inv, "Changed", m => m.Parameters.Count == 2);
                if (changed != null)
                {
                    inj.Forward(inv, "Changed", changed, Ps(),
                        Plan(Arg.False(), Arg.False()), "Inventory.Changed()");
                }
                else
                {
                    inj.Skip("Inventory.Changed()", "no 2-parameter Changed on this build");
                }
            }
        }

        /// <summary>
        /// Adds the older short forms of methods that gained one parameter, filling the new slot
        /// with a fixed value. In most blocks here a missing native is passed over without a skip
        /// entry; only Heightmap and TerrainComp log one.
        /// </summary>
        private static void PatchSmallAppendedParameters(ModuleDefinition module, Injector inj)
        {
            // Heightmap.Poke(bool) -> Poke(int, bool)
            var heightmap = module.GetType("Heightmap");
            if (heightmap != null)
            {
                // The constant goes first here: Plan(Arg.I4(0), Arg.P(0)) turns Poke(true) into
                // Poke(0, true).
                var native = inj.Find(heightmap, "Poke", m => m.Parameters.Count == 2 && m.Parameters[0].ParameterType.FullName == "System.Int32");
                if (native != null)
                {
                    inj.Forward(heightmap, "Poke", native, Ps(P("delayed", module.TypeSystem.Boolean)),
                        Plan(Arg.I4(0), Arg.P(0)), "Heightmap.Poke(bool)");
                }
                else
                {
                    inj.Skip("Heightmap.Poke(bool)", "no Poke(int, bool) on this build");
                }
            }

            // TerrainComp.Save() -> Save(bool)
            var terrainComp = module.GetType("TerrainComp");
            if (terrainComp != null)
            {
                // Only a one-parameter Save(bool) qualifies; the parameterless bridge calls it
                // with false.
                var native = inj.Find(terrainComp, "Save", m => m.Parameters.Count == 1 && m.Parameters[0].ParameterType.FullName == "System.Boolean");
                if (native != null)
                {
                    inj.Forward(terrainComp, "Save", native, Ps(), Plan(Arg.False()), "TerrainComp.Save()");
                }
                else
                {
                    inj.Skip("TerrainComp.Save()", "no Save(bool) on this build");
                }
            }

            // WorldGenerator.GetBiomeHeight: 5 parameters -> + trailing bool (passed true)
            var worldGen = module.GetType("WorldGenerator");
            if (worldGen != null)
            {
                // Selected by a parameter count of six; the bridge forwards the first five,
                // including the out parameter, and passes true last.
                var native = inj.Find(worldGen, "GetBiomeHeight", m => m.Parameters.Count == 6);
                if (native != null)
                {
                    var five = native.Parameters.Take(5).Select(p => P(p.Name, p.ParameterType)).ToList();
                    inj.Forward(worldGen, "GetBiomeHeight", native, five,
                        PassThroughPlus(5, Arg.True()), "WorldGenerator.GetBiomeHeight(Biome, float, float, out Color, bool)");
                }
            }

            // YesNoPopup: 5-parameter ctor -> + trailing bool (passed false)
            var ynp = module.GetType("YesNoPopup");
            if (ynp != null)
            {
                // Constructors are found directly on Methods, not through inj.Find.
                var native = ynp.Methods.FirstOrDefault(m => m.IsConstructor && m.Parameters.Count == 6);
                if (native != null)
                {
                    var five = native.Parameters.Take(5).Select(p => P(p.Name, p.ParameterType)).ToList();
                    inj.Forward(ynp, ".ctor", native, five,
                        PassThroughPlus(5, Arg.False()), "YesNoPopup..ctor(string, string, PopupButtonCallback, PopupButtonCallback, bool)", false, false, true);
                }
            }

            // Piece.SetCreator(long uid) -> + second parameter (passed its default value)
            var pieceType = module.GetType("Piece");
            if (pieceType != null)
            {
                var native = inj.Find(pieceType, "SetCreator", m => m.Parameters.Count == 2 && m.Parameters[0].ParameterType.FullName == "System.Int64");
                if (native != null)
                {
                    // The second argument is the default of the native second parameter's type, so
                    // SetCreator(uid) runs as native(uid, default).
                    inj.Forward(pieceType, "SetCreator", native, Ps(P("uid", module.TypeSystem.Int64)),
                        Plan(Arg.P(0), Arg.Default(native.Parameters[1].ParameterType)), "Piece.SetCreator(long)");
                }
            }

            // Player.PlacePiece(Piece, Vector3, Quaternion, bool) -> + trailing parameter (passed false)
            var playerType = module.GetType("Player");
            if (playerType != null)
            {
                // A Piece first parameter and five parameters in all are required.
                var native = inj.Find(playerType, "PlacePiece", m => m.Parameters.Count == 5 && m.Parameters[0].ParameterType.Name == "Piece");
                if (native != null)
                {
                    var four = native.Parameters.Take(4).Select(p => P(p.Name, p.ParameterType)).ToList();
                    inj.Forward(playerType, "PlacePiece", native, four,
                        PassThroughPlus(4, Arg.False()), "Player.PlacePiece(Piece, Vector3, Quaternion, bool)");
                }
            }

            // ZoneSystem.SpawnLocation(ZoneLocation, int, Vector3, Quaternion, SpawnMode, List<GameObject>) -> + trailing bool (passed false)
            var zoneType = module.GetType("ZoneSystem");
            if (zoneType != null)
            {
                // Chosen only by being the seven-parameter SpawnLocation; the first six are
                // forwarded and false goes last.
                var native = inj.Find(zoneType, "SpawnLocation", m => m.Parameters.Count == 7);
                if (native != null)
                {
                    var six = native.Parameters.Take(6).Select(p => P(p.Name, p.ParameterType)).ToList();
                    inj.Forward(zoneType, "SpawnLocation", native, six,
                        PassThroughPlus(6, Arg.False()), "ZoneSystem.SpawnLocation(ZoneLocation, int, Vector3, Quaternion, SpawnMode, List<GameObject>)");
                }
            }

            // VisEquipment.AttachArmor(int, int) -> + trailing int (passed 0)
            var visEquip = module.GetType("VisEquipment");
            if (visEquip != null)
            {
                // Any three-parameter AttachArmor is the target; 0 fills the third int.
                var native = inj.Find(visEquip, "AttachArmor", m => m.Parameters.Count == 3);
                if (native != null)
                {
                    var two = native.Parameters.Take(2).Select(p => P(p.Name, p.ParameterType)).ToList();
                    inj.Forward(visEquip, "AttachArmor", native, two,
                        PassThroughPlus(2, Arg.I4(0)), "VisEquipment.AttachArmor(int, int)");
                }
            }

            // Humanoid.IsTeleportable() -> IsTeleportable(bool)
            var humanoid = module.GetType("Humanoid");
            if (humanoid != null)
            {
                // The parameterless bridge calls IsTeleportable(false).
                var native = inj.Find(humanoid, "IsTeleportable", m => m.Parameters.Count == 1 && m.Parameters[0].ParameterType.FullName == "System.Boolean");
                if (native != null)
                {
                    inj.Forward(humanoid, "IsTeleportable", native, Ps(), Plan(Arg.False()), "Humanoid.IsTeleportable()");
                }
            }
        }

        /// <summary>
        /// Adds methods under the older names that forward to the renamed ones, so by-name patches
        /// written for the old names still find a target.
        /// </summary>
        private static void PatchRenamedPatchTargets(ModuleDefinition module, Injector inj)
        {
            // Container.RPC_OpenRespons / RPC_TakeAllRespons -> RPC_OpenResponse / RPC_TakeAllResponse.
            // Vanilla does not call the old names, so these are anchors for patches only.
            var container = module.GetType("Container");
            if (container != null)
            {
                // Each pair is old name then new name; the old name becomes the bridge and the new
                // name is the native target.
                var renames = new[] { Tuple.Create("RPC_OpenRespons", "RPC_OpenResponse"), Tuple.Create("RPC_TakeAllRespons", "RPC_TakeAllResponse") };
                foreach (var r in renames)
                {
                    var native = inj.Find(container, r.Item2, m => m.Parameters.Count == 2
                        && m.Parameters[0].ParameterType.FullName == "System.Int64"
                        && m.Parameters[1].ParameterType.FullName == "System.Boolean");
                    string what = "Container." + r.Item1 + "(long, bool) [patch anchor -> " + r.Item2 + "; vanilla does not call it]";
                    if (native == null)
                    {
                        inj.Skip(what, "no " + r.Item2 + "(long, bool) on this build");
                        continue;
                    }
                    // Both arguments pass through unchanged, so a call to the old name behaves
                    // exactly like the renamed method.
                    inj.Forward(container, r.Item1, native,
                        Ps(P("uid", module.TypeSystem.Int64), P("granted", module.TypeSystem.Boolean)),
                        Plan(Arg.P(0), Arg.P(1)), what);
                }
            }

            // Minimap.OnMapRightClick(UIInputHandler) -> RemovePinUnderPointer(). Vanilla wires a lambda instead, so only a patch binds it.
            // The handler parameter type is taken from OnMapMiddleClick.
            var minimap = module.GetType("Minimap");
            if (minimap != null)
            {
                var removePin = inj.Find(minimap, "RemovePinUnderPointer", m => m.Parameters.Count == 0);
                var middle = inj.Find(minimap, "OnMapMiddleClick", m => m.Parameters.Count == 1);
                // Both methods are needed, one as the call target and one as the source of the
                // handler type, so either one missing skips the bridge.
                if (removePin == null || middle == null)
                {
                    inj.Skip("Minimap.OnMapRightClick(UIInputHandler) [patch anchor -> RemovePinUnderPointer; vanilla wires a lambda instead]",
                        "Minimap.RemovePinUnderPointer() or OnMapMiddleClick(UIInputHandler) not found on this build");
                }
                else
                {
                    // Plan() pushes nothing: the handler argument is accepted for signature
                    // compatibility and ignored, and the bridge just calls
                    // RemovePinUnderPointer().
                    inj.Forward(minimap, "OnMapRightClick", removePin,
                        Ps(P("handler", middle.Parameters[0].ParameterType)),
                        Plan(),
                        "Minimap.OnMapRightClick(UIInputHandler) [patch anchor -> RemovePinUnderPointer; vanilla wires a lambda instead]");
                }
            }
        }

        /// <summary>
        /// Adds the older m_availablePieces field as an alias of m_availablePiecesByCategory
        /// through Injector.AliasField, unless the config switch is off.
        /// </summary>
        private static void PatchPieceTableAlias(ModuleDefinition module, Injector inj)
        {
            // 1.0 changed PieceTable.m_availablePieces from List<List<Piece>> to a HashSet<Piece>. The pre-1.0 field is injected
            // as an alias of m_availablePiecesByCategory, sharing its per-category lists.
            // Caveat: 1.0 inserted PieceCategory.DeepNorth at index 5, so a pre-1.0 mod that bakes numeric category values files
            // pieces one tab off; turn this off via config if a build-menu tab looks wrong.
            var pieceTable = module.GetType("PieceTable");
            if (pieceTable == null)
                return;
            // The switch is checked after the type lookup, so a build without PieceTable logs
            // nothing even when the alias is disabled.
            if (!_pieceTableAliasWanted)
            {
                Logger.LogWarning("SKIPPED PieceTable.m_availablePieces (List<List<Piece>>, alias of m_availablePiecesByCategory): disabled in Valheim10Compatibility.cfg (Bridges.PieceTableAvailablePiecesAlias = false).");
                return;
            }
            var existing = pieceTable.Fields.FirstOrDefault(f => f.Name == "m_availablePiecesByCategory");
            // existing is passed as found, including when no m_availablePiecesByCategory field
            // exists on this build.
            inj.AliasField(pieceTable, existing, "m_availablePieces", "PieceTable.m_availablePieces (List<List<Piece>>, alias of m_availablePiecesByCategory)");
        }

        private static void PatchZRoutedRpc(ModuleDefinition module, Injector inj)
        {
            // ZRoutedRpc.Everybody is a const; mods that read it with ldsfld throw MissingFieldException, so it is turned into a static field.
            var zrr = module.GetType("ZRoutedRpc");
            if (zrr == null)
                return;

            // With the switch off, Everybody keeps the game's own declaration and only a warning
            // is written.
            if (!_zRoutedRpcWanted)
            {
                Logger.LogWarning("SKIPPED ZRoutedRpc.Everybody (convert const to static field): disabled in Valheim10Compatibility.cfg (Bridges.ZRoutedRpcEverybodyStatic = false).");
                return;
            }
            // DeLiteralizeField receives the type and field name and does the conversion.
            inj.DeLiteralizeField(zrr, "Everybody", "ZRoutedRpc.Everybody (convert const to static field)");
        }
        private static void PatchHoverable(ModuleDefinition module, Injector inj)
        {
            // A pre-1.0 class implementing Hoverable without GetHoverOffset() would throw TypeLoadException; give the interface
            // method a default body that returns 0f.
            var hoverable = module.GetType("Hoverable");
            if (hoverable == null)
                return;
            if (!_hoverableDefaultWanted)
            {
                Logger.LogWarning("SKIPPED Hoverable.GetHoverOffset() default body (returns 0f, matching every vanilla call site's own fallback): disabled in Valheim10Compatibility.cfg (Bridges.HoverableGetHoverOffsetDefault = false).");
                return;
            }
            // DefaultizeInterfaceMethod gets a callback that writes the body, so the IL below
            // becomes the method's whole implementation.
            inj.DefaultizeInterfaceMethod(hoverable, "GetHoverOffset", il =>
            {
                // Pushes a float 0 and returns it, which is the value any implementer without its
                // own GetHoverOffset reports.
                il.Emit(OpCodes.Ldc_R4, 0.0f);
                il.Emit(OpCodes.Ret);
            }, "Hoverable.GetHoverOffset() default body (returns 0f, matching every vanilla call site's own fallback)");
        }

        /// <summary>
        /// Runs after every target assembly has been patched and only writes a closing log line; no
        /// state is reset.
        /// </summary>
        public static void Finish()
        {
            Logger.LogInfo("Valheim 1.0 Compatibility Patcher finished execution.");
        }
    }
}
