using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Valheim10Compatibility.Patcher
{
    /// <summary>
    /// Overload-ambiguity guard. It scans the plugin assemblies and records every member that a
    /// Harmony patch targets by name (`Type.GetMethod(name)`). It also records which plugins
    /// reference a field name that this patcher aliases. The overload bridges and field aliases
    /// ask it whether a rewrite would break such a plugin. When the guard is not available, it
    /// answers "no" and behaviour is unchanged.
    /// </summary>
    internal sealed class AmbiguityGuard
    {
        public bool Available { get; private set; }
        public int PluginsScanned { get; private set; }
        public int ByNameTargets { get; private set; }

        /// <summary>Plugins whose IL references an aliased field directly (ldfld/stfld).</summary>
        public int OldShapeFieldUsers { get; private set; }

        public string Root { get; private set; }
        public bool HookInstalled { get; set; }

        public static readonly string[] AliasedFieldNames = { "m_availablePieces" };

        /// <summary>
        /// Keyed by Cecil type full name ('/' for nested types). Holds the member names claimed by
        /// name.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _byName = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by "Type::member". Holds the plugin file names that claim that member.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _who = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by "Type+Nested::field". Maps each referencing assembly name to the field type
        /// name it uses.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _fieldShape = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by field name. Holds "plugin (Type.Method)" entries for reflection that always
        /// counts.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _reflectFatal = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Same shape as the fatal map, for AccessTools.Field/DeclaredField uses that are ignored
        /// while the hook is installed.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _reflectHooked = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        public static AmbiguityGuard Empty() => new AmbiguityGuard { Available = false };

        public static AmbiguityGuard Build(string pluginRoot, IEnumerable<string> extraSearchDirs, ManualLogSource log)
        {
            // When the folder is missing, this instance is returned with Available still false.
            var g = new AmbiguityGuard { Root = pluginRoot };
            if (string.IsNullOrEmpty(pluginRoot) || !Directory.Exists(pluginRoot))
            {
                log.LogWarning($"Ambiguity guard: plugin folder not found ('{pluginRoot}'); " +
                               "overload bridges are NOT protected against by-name Harmony patches.");
                return g;
            }

            var sw = Stopwatch.StartNew();
            var resolver = new DefaultAssemblyResolver();
            foreach (var d in extraSearchDirs ?? Enumerable.Empty<string>())
                if (!string.IsNullOrEmpty(d) && Directory.Exists(d))
                    resolver.AddSearchDirectory(d);

            string[] files;
            // The extra EndsWith filter keeps only exact ".dll" files, because a three-letter
            // "*.dll" pattern also matches longer extensions that begin with ".dll".
            try { files = Directory.GetFiles(pluginRoot, "*.dll", SearchOption.AllDirectories).Where(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)).ToArray(); }
            catch (Exception e) { log.LogWarning($"Ambiguity guard: could not enumerate '{pluginRoot}': {e.Message}"); return g; }

            int unparsable = 0;
            foreach (var f in files)
            {
                try
                {
                    // Each plugin's own folder is added so references between plugins resolve
                    // during the read.
                    resolver.AddSearchDirectory(Path.GetDirectoryName(f));
                    // Read from a byte image, so no file handle is held on the plugin dll.
                    var bytes = File.ReadAllBytes(f);
                    var ms = new MemoryStream(bytes);
                    var rp = new ReaderParameters { ReadingMode = ReadingMode.Immediate, AssemblyResolver = resolver, ReadSymbols = false };
                    using (var def = AssemblyDefinition.ReadAssembly(ms, rp))
                    {
                        var module = def.MainModule;
                        var plugin = Path.GetFileName(f);
                        // Only assemblies referencing 0Harmony are scanned for patch claims, but
                        // every assembly still gets the field-name check below.
                        bool usesHarmony = module.AssemblyReferences.Any(r => r.Name == "0Harmony");
                        if (usesHarmony)
                        {
                            g.PluginsScanned++;
                            foreach (var type in module.GetTypes())
                                unparsable += g.ScanType(type, plugin);
                        }
                        // Only assemblies that contain an aliased field name (UTF-8 or UTF-16) get
                        // an IL scan; string literals are only checked when the UTF-16 form exists.
                        foreach (var fname in AliasedFieldNames)
                        {
                            bool haveU8 = ContainsBytes(bytes, Encoding.UTF8.GetBytes(fname));
                            bool haveU16 = ContainsBytes(bytes, Encoding.Unicode.GetBytes(fname));
                            // String literals live in the UTF-16 user-string heap, while field and
                            // member names are stored as UTF-8, so a UTF-8-only match can only
                            // come from metadata references.
                            if (haveU8 || haveU16) g.ScanFieldUse(module, plugin, fname, checkLiterals: haveU16);
                        }
                    }
                }
                catch (Exception e)
                {
                    // This counter mixes unreadable files and unparsable attributes. It is
                    // reported only in the summary line.
                    unparsable++;
                    log.LogDebug($"Ambiguity guard: skipped '{Path.GetFileName(f)}': {e.GetType().Name}: {e.Message}");
                }
            }
            // The guard becomes available even when every file was skipped. Only a missing folder
            // or a failed enumeration leaves it off.
            g.Available = true;
            log.LogInfo($"Ambiguity guard: scanned {g.PluginsScanned} Harmony plugins under '{pluginRoot}' in {sw.ElapsedMilliseconds} ms; " +
                        $"{g.ByNameTargets} by-name patch targets recorded; " +
                        $"{g.OldShapeFieldUsers} plugin(s) reference a pre-1.0 field shape this patcher aliases" +
                        (unparsable > 0 ? $"; {unparsable} attribute(s)/file(s) could not be parsed" : "") + ".");
            return g;
        }

        // ----- scanning ---------------------------------------------------

        // Method names that Harmony treats as patch methods without an attribute.
        private static readonly string[] PatchMethodNames = { "Prefix", "Postfix", "Transpiler", "Finalizer", "ILManipulator" };

        /// <summary>What a [HarmonyPatch] declares.
        /// Ints so the scan stays independent of the Harmony API surface.</summary>
        private sealed class PatchInfo
        {
            public string Type;            // target type full name
            public string Method;          // explicit method name, if any
            public bool HasArgTypes;       // an overload-disambiguating parameter list applied
            public int MethodType;         // HarmonyLib.MethodType (0 = Normal, 3 = Constructor)
            public bool Any;               // at least one HarmonyPatch attribute was seen
        }

        /// <summary>Inherits a type-level [HarmonyPatch] into a member's patch info.</summary>
        private static PatchInfo Merge(PatchInfo baseInfo, IEnumerable<CustomAttribute> attrs, out int unparsable)
        {
            unparsable = 0;
            var info = new PatchInfo
            {
                Type = baseInfo?.Type, Method = baseInfo?.Method, HasArgTypes = baseInfo?.HasArgTypes ?? false,
                MethodType = baseInfo?.MethodType ?? 0, Any = baseInfo?.Any ?? false
            };
            foreach (var a in attrs)
            {
                if (a.AttributeType.Name != "HarmonyPatch") continue;
                info.Any = true;
                IList<CustomAttributeArgument> args;
                // Reading constructor arguments can throw when the attribute blob references an
                // unresolvable type. That attribute is counted and skipped.
                try { args = a.ConstructorArguments; }
                catch (Exception) { unparsable++; continue; }
                var strings = new List<string>();
                foreach (var arg in args)
                {
                    if (arg.Value is TypeReference tr) info.Type = tr.FullName;
                    else if (arg.Value is string s) strings.Add(s);
                    else if (arg.Type.FullName == "System.Type[]") info.HasArgTypes = true;
                    else if (arg.Type.Name == "MethodType")
                    {
                        // The enum value arrives boxed as its underlying integer type, so it is
                        // converted to an int.
                        try { info.MethodType = Convert.ToInt32(arg.Value); } catch (Exception) { unparsable++; }
                    }
                }
                // One string is a method name. Two or more strings are read as type name then
                // method name, and any further strings are ignored.
                if (strings.Count == 1) info.Method = strings[0];
                else if (strings.Count >= 2) { info.Type = NormalizeTypeName(strings[0]); info.Method = strings[1]; }
            }
            return info;
        }

        /// <summary>Harmony type-name strings may carry an assembly suffix and use '+' between
        /// nested types; the claim map uses the bare Cecil full name.</summary>
        private static string NormalizeTypeName(string harmonyTypeName)
        {
            if (string.IsNullOrEmpty(harmonyTypeName)) return harmonyTypeName;
            int comma = harmonyTypeName.IndexOf(',');
            if (comma > 0) harmonyTypeName = harmonyTypeName.Substring(0, comma);
            // Example: "Foo+Bar, SomeAsm" becomes "Foo/Bar". A comma at index 0 is left in place.
            return harmonyTypeName.Trim().Replace('+', '/');
        }

        private int ScanType(TypeDefinition type, string plugin)
        {
            int unparsable;
            var typeLevel = Merge(null, type.CustomAttributes, out unparsable);
            bool memberHas(string name) => type.Methods.Any(m => m.CustomAttributes.Any(c => c.AttributeType.Name == name));

            // Types with no HarmonyPatch at class level or on any method are skipped before the
            // costlier checks.
            if (!typeLevel.Any && !memberHas("HarmonyPatch")) return unparsable;

            // A TargetMethod / TargetMethods member computes the patched member at runtime,
            // so no by-name claim can be recorded for this class.
            if (type.Methods.Any(m => m.Name == "TargetMethod" || m.Name == "TargetMethods")) return unparsable;

            // A member with its own [HarmonyPatch] is recorded; a member without one inherits the
            // class-level attribute only when it is a patch method.
            foreach (var method in type.Methods)
            {
                bool own = method.CustomAttributes.Any(c => c.AttributeType.Name == "HarmonyPatch");
                // A method counts as a patch method when it carries another Harmony* attribute
                // (such as HarmonyPrefix) or has a conventional patch name.
                bool member = method.CustomAttributes
                    .Any(c => c.AttributeType.Name.StartsWith("Harmony", StringComparison.Ordinal) && c.AttributeType.Name != "HarmonyPatch")
                    || PatchMethodNames.Contains(method.Name);
                if (!own && !(typeLevel.Any && member)) continue;
                var info = Merge(typeLevel, method.CustomAttributes, out int mu);
                unparsable += mu;
                // A patch without a target type cannot be claimed. One with an explicit parameter
                // list resolves a single overload, so an added overload does not make it
                // ambiguous.
                if (info.Type == null || info.HasArgTypes) continue;
                string memberKey;
                switch (info.MethodType)
                {
                    case 0: // MethodType.Normal
                        memberKey = info.Method; break;
                    case 3: // MethodType.Constructor
                        memberKey = ".ctor"; break;
                    default:
                        // Getters, setters and other selectors are skipped, so they never produce
                        // a claim.
                        continue; // other selectors do not resolve by method name
                }
                if (string.IsNullOrEmpty(memberKey)) continue;
                Record(info.Type, memberKey, plugin);
            }
            return unparsable;
        }

        /// <summary>
        /// Records how `module` reaches `fieldName`: ldfld/stfld references go into the per-shape
        /// map; a string literal of the name in a method body is recorded as reflection use, fatal
        /// unless the only accessor seen is AccessTools.Field/DeclaredField.
        /// </summary>
        private void ScanFieldUse(ModuleDefinition module, string plugin, string fieldName, bool checkLiterals)
        {
            string asmName = module.Assembly.Name.Name;
            bool sawLocalRef = false;
            foreach (var type in module.GetTypes())
            {
                foreach (var method in type.Methods)
                {
                    if (!method.HasBody) continue;
                    bool hasLiteral = false;
                    var calledAccess = new List<MethodReference>();
                    foreach (var ins in method.Body.Instructions)
                    {
                        var fr = ins.Operand as FieldReference;
                        if (fr != null && fr.Name == fieldName)
                        {
                            // This key joins nested types with '+', unlike the '/' Cecil names
                            // used by the by-name claim map, so OldFieldShapeFor callers must pass
                            // "Outer+Inner::field".
                            string key = fr.DeclaringType.FullName.Replace('/', '+') + "::" + fr.Name;
                            if (!_fieldShape.TryGetValue(key, out var perAssembly))
                                _fieldShape[key] = perAssembly = new Dictionary<string, string>(StringComparer.Ordinal);
                            // Only the first reference per assembly is kept, so a later reference
                            // with a different field type does not replace it. sawLocalRef turns
                            // true only when a new assembly entry is added.
                            if (!perAssembly.ContainsKey(asmName)) { perAssembly[asmName] = fr.FieldType.Name; sawLocalRef = true; }
                        }
                        else if (checkLiterals)
                        {
                            if (ins.OpCode == OpCodes.Ldstr && ins.Operand as string == fieldName)
                                hasLiteral = true;
                            else if (ins.Operand is MethodReference mr)
                            {
                                if (ins.OpCode == OpCodes.Call || ins.OpCode == OpCodes.Callvirt) calledAccess.Add(mr);
                            }
                        }
                    }
                    if (!hasLiteral) continue;
                    bool viaAccessTools = calledAccess.Any(c => c.DeclaringType.FullName == "HarmonyLib.AccessTools" &&
                                                                (c.Name == "Field" || c.Name == "DeclaredField"));
                    // Any Type.GetField, Traverse.Field or AccessTools.FieldRefAccess call in the
                    // method makes the literal fatal, as does having no
                    // AccessTools.Field/DeclaredField call. The literal and the call only need to
                    // share a method body, not feed each other.
                    Add(calledAccess.Any(c => (c.DeclaringType.FullName == "System.Type" && c.Name == "GetField") ||
                                              (c.DeclaringType.FullName == "HarmonyLib.Traverse" && c.Name == "Field") ||
                                              c.DeclaringType.FullName == "HarmonyLib.AccessTools" && c.Name == "FieldRefAccess") || !viaAccessTools
                        ? _reflectFatal : _reflectHooked, fieldName, $"{plugin} ({type.Name}.{method.Name})");
                }
            }
            if (sawLocalRef) OldShapeFieldUsers++;
        }

        private static void Add(Dictionary<string, HashSet<string>> map, string key, string value)
        {
            // Plugin entries are de-duplicated ignoring case.
            if (!map.TryGetValue(key, out var set)) map[key] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            set.Add(value);
        }

        private static bool ContainsBytes(byte[] hay, byte[] needle)
        {
            // An empty needle, or a haystack shorter than the needle, is reported as no match.
            if (needle.Length == 0 || hay.Length < needle.Length) return false;
            byte first = needle[0];
            // Example: a 10-byte haystack and a 3-byte needle give last = 7, the final start
            // position where the whole needle still fits.
            int last = hay.Length - needle.Length;
            for (int i = 0; i <= last; i++)
            {
                if (hay[i] != first) continue;
                int j = 1;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return true;
            }
            return false;
        }

        private void Record(string type, string method, string plugin)
        {
            if (!_byName.TryGetValue(type, out var set)) _byName[type] = set = new HashSet<string>(StringComparer.Ordinal);
            // This counts distinct type/member pairs, not plugins, so two plugins patching the
            // same name add one.
            if (set.Add(method)) ByNameTargets++;
            string key = type + "::" + method;
            if (!_who.TryGetValue(key, out var who)) _who[key] = who = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            who.Add(plugin);
        }

        // ----- querying ---------------------------------------------------

        private bool PatchedByName(string typeFullName, string method) =>
            _byName.TryGetValue(typeFullName, out var set) && set.Contains(method);

        // True when `type` has a single `methodName` and a plugin patches that name by name, on
        // the type itself or on a subclass that inherits the name without declaring it.
        public bool WouldBreak(TypeDefinition type, string methodName, out string offenders)
        {
            offenders = null;
            if (!Available) return false;                        // guard off: behaviour unchanged
            // The answer is false when the name is absent or already declared more than once. Only
            // a single declaration is reported.
            int count = type.Methods.Count(m => m.Name == methodName);
            if (count != 1) return false;

            var hits = new List<string>();
            if (PatchedByName(type.FullName, methodName))
                hits.AddRange(_who[type.FullName + "::" + methodName]);
            // Only subclasses in the same module as `type` are checked.
            foreach (var t in type.Module.GetTypes())
            {
                if (t == type || !DerivesFrom(t, type)) continue;
                // A subclass that declares its own member with this name is resolved by its own
                // declaration, so it is not counted.
                if (t.Methods.Any(m => m.Name == methodName)) continue; // own member: its own patches are fine
                if (PatchedByName(t.FullName, methodName)) hits.AddRange(_who[t.FullName + "::" + methodName]);
            }
            if (hits.Count == 0) return false;
            // Offenders are de-duplicated ignoring case and sorted, so the message is the same on
            // every run.
            offenders = string.Join(", ", hits.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s).ToArray());
            return true;
        }

        /// <summary>
        /// True when a plugin reads `fieldName` by reflection in a way the alias would break.
        /// Uses that count as hooked are ignored while the runtime hook is installed.
        /// </summary>
        public bool FieldAliasWouldBreak(string fieldName, out string offenders)
        {
            offenders = null;
            if (!Available) return false;
            var reasons = new List<string>();
            if (_reflectFatal.TryGetValue(fieldName, out var fatal)) reasons.AddRange(fatal);
            // Hooked uses are ignored only while HookInstalled is true, and HookInstalled is set
            // from outside this class.
            if (!HookInstalled && _reflectHooked.TryGetValue(fieldName, out var hooked)) reasons.AddRange(hooked);
            if (reasons.Count == 0) return false;
            offenders = string.Join(", ", reasons.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s).ToArray());
            return true;
        }

        // The field type name that `assemblyName` uses when it references `fieldKey`
        // ("Type+Nested::field"), or null when it has no such reference.
        public string OldFieldShapeFor(string fieldKey, string assemblyName)
        {
            // A null assembly name returns null instead of reaching the dictionary lookup.
            if (assemblyName == null) return null;
            return _fieldShape.TryGetValue(fieldKey, out var per) && per.TryGetValue(assemblyName, out var s) ? s : null;
        }

        /// <summary>
        /// Walks resolvable base types only (at most 32 levels), matching by full type name;
        /// an unresolvable base stops the walk.
        /// </summary>
        private static bool DerivesFrom(TypeDefinition sub, TypeDefinition baseType)
        {
            TypeReference b = sub.BaseType;
            // The 32-level cap also ends the walk on a cyclic base chain. A deeper hierarchy
            // reports false.
            for (int guard = 0; b != null && guard++ < 32; )
            {
                if (b.FullName == baseType.FullName) return true;
                TypeDefinition def;
                try { def = b.Resolve(); } catch (Exception) { return false; }
                if (def == null) return false;
                b = def.BaseType;
            }
            return false;
        }
    }
}
