/*
 * Prefixes four AccessTools lookups so that a by-name lookup meeting several members of one name
 * returns a single chosen member instead of a bridge or an ambiguity. Install applies the prefixes
 * once and records the AmbiguityGuard. Each prefix passes a resolver to Answer, which skips
 * AccessTools only when a member was found. Methods are narrowed by dropping tagged bridges, then
 * by Patcher.PreferredOverloads. Fields are narrowed by the guard's expected shape for the calling
 * assembly, found on the stack.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace Valheim10Compatibility.Patcher
{
    /// <summary>
    /// Harmony resolution hook. Prefixes HarmonyLib's AccessTools.Method / DeclaredMethod / Field / DeclaredField so
    /// that a by-name lookup (no parameter types) resolves past the compatibility bridges to the native member, and a
    /// vanilla-added overload (Patcher.PreferredOverloads) to its pre-1.0 shape. Every other lookup is left to Harmony.
    /// </summary>
    internal static class HarmonyResolver
    {
        /// <summary>
        /// A bridge is recognised by an ObsoleteAttribute whose message starts with this text,
        /// compared ordinally; a member with any other message counts as native.
        /// </summary>
        private const string BridgeTag = "Valheim10Compatibility bridge";

        /// <summary>
        /// Every Install call sets this, even one that returns early because the hook is already
        /// in, so the latest caller's guard is the one NativeField consults.
        /// </summary>
        private static AmbiguityGuard _guard;

        public static bool Installed { get; private set; }
        public static string Status { get; private set; } = "not installed";

        public static bool Install(ManualLogSource log, AmbiguityGuard guard)
        {
            _guard = guard;
            if (Installed)
            {
                return true;
            }
            try
            {
                var harmony = new Harmony("Valheim10Compatibility.ResolutionHook");
                // Hook looks the overloads up by these exact parameter types, so AccessTools
                // overloads with other signatures are not hooked.
                var methodArgs = new[] { typeof(Type), typeof(string), typeof(Type[]), typeof(Type[]) };
                var fieldArgs = new[] { typeof(Type), typeof(string) };
                Hook(harmony, "Method", methodArgs, nameof(MethodPrefix));
                Hook(harmony, "DeclaredMethod", methodArgs, nameof(DeclaredMethodPrefix));
                Hook(harmony, "Field", fieldArgs, nameof(FieldPrefix));
                Hook(harmony, "DeclaredField", fieldArgs, nameof(DeclaredFieldPrefix));
                Installed = true;
                Status = "installed on AccessTools.Method, DeclaredMethod, Field and DeclaredField";
                return true;
            }
            catch (Exception e)
            {
                Status = "could not be installed (" + e.GetType().Name + ": " + e.Message + ")";
                log.LogDebug("Harmony resolution hook: " + e);
                return false;
            }
        }

        private static void Hook(Harmony harmony, string name, Type[] args, string prefix)
        {
            // A missing overload throws, so Install's catch records the failure in Status and
            // returns false.
            var original = typeof(AccessTools).GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, args, null);
            if (original == null)
            {
                throw new MissingMethodException("AccessTools", name);
            }
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(HarmonyResolver).GetMethod(prefix, BindingFlags.NonPublic | BindingFlags.Static)));
        }

        /// <summary>
        /// Harmony fills prefix arguments by parameter name, so type, name and parameters must keep
        /// AccessTools.Method's names. A caller that passed parameter types gets no answer here,
        /// and Harmony's exact lookup runs.
        /// </summary>
        private static bool MethodPrefix(Type type, string name, Type[] parameters, ref MethodInfo __result) =>
            Answer(() => parameters == null ? NativeMethod(type, name, false) : null, ref __result);

        private static bool DeclaredMethodPrefix(Type type, string name, Type[] parameters, ref MethodInfo __result) =>
            Answer(() => parameters == null ? NativeMethod(type, name, true) : null, ref __result);

        private static bool FieldPrefix(Type type, string name, ref FieldInfo __result) =>
            Answer(() => NativeField(type, name, false), ref __result);

        private static bool DeclaredFieldPrefix(Type type, string name, ref FieldInfo __result) =>
            Answer(() => NativeField(type, name, true), ref __result);

        // Skips the original lookup only when the hook has an answer of its own; a failure leaves the lookup to Harmony.
        private static bool Answer<T>(Func<T> resolve, ref T result) where T : class
        {
            T answer;
            try
            {
                answer = resolve();
            }
            catch (Exception)
            {
                // A resolver that throws counts as having no answer, so a fault in the hook falls
                // back to the plugin's own lookup.
                return true;
            }
            if (answer == null)
            {
                return true;
            }
            result = answer;
            return false;
        }

        private static MethodInfo NativeMethod(Type type, string name, bool declared)
        {
            if (type == null || name == null)
            {
                return null;
            }
            var methods = Candidates(type, declared, t => t.GetMethods(AccessTools.allDeclared).Where(m => m.Name == name).ToArray());
            // With zero or one member of the name there is nothing ambiguous, and Harmony's own
            // lookup gives the same answer.
            if (methods.Length < 2)
            {
                return null;
            }
            // Example: PokeLocalZone with a native Vector2s form and a tagged Vector2i bridge
            // leaves one native, which is returned.
            var natives = methods.Where(m => !IsBridge(m)).ToList();
            if (natives.Count == 1)
            {
                return natives[0];
            }
            // allDeclared is declared-only, so all candidates share one declaring type and
            // natives[0] gives the key, such as "Inventory.Load". The overload whose parameter
            // type names equal the listed names, in order, is returned, or null when none does.
            if (natives.Count > 1 && Patcher.PreferredOverloads.TryGetValue(natives[0].DeclaringType.FullName + "." + name, out var preferred))
            {
                return natives.FirstOrDefault(m => m.GetParameters().Select(p => p.ParameterType.Name).SequenceEqual(preferred));
            }
            return null;
        }

        private static FieldInfo NativeField(Type type, string name, bool declared)
        {
            // Only names registered as aliased fields are considered; every other field lookup is
            // left to Harmony.
            if (type == null || !AmbiguityGuard.AliasedFieldNames.Contains(name))
            {
                return null;
            }
            var fields = Candidates(type, declared, t => t.GetFields(AccessTools.allDeclared).Where(f => f.Name == name).ToArray());
            if (fields.Length < 2)
            {
                return null;
            }
            // The guard names the field type that the calling assembly expects, compared with
            // Type.Name, where a generic shows only its arity, such as "List`1". With no guard or
            // no entry, shape is null and the first non-bridge field wins.
            var shape = _guard?.OldFieldShapeFor(fields[0].DeclaringType.FullName + "::" + name, CallerAssemblyName());
            return fields.FirstOrDefault(f => shape != null && f.FieldType.Name == shape)
                ?? fields.FirstOrDefault(f => !IsBridge(f));
        }

        // The members of that name that the original lookup would consider: the declared ones, or those of the nearest
        // type in the hierarchy that declares the name.
        private static T[] Candidates<T>(Type type, bool declared, Func<Type, T[]> ofName)
        {
            var found = ofName(type);
            // The walk up runs only for non-declared lookups and stops at the first type that
            // declares the name; members of that name further up are not counted.
            for (var t = type.BaseType; !declared && found.Length == 0 && t != null; t = t.BaseType)
            {
                found = ofName(t);
            }
            return found;
        }

        private static bool IsBridge(MemberInfo member) =>
            member.GetCustomAttributes(typeof(ObsoleteAttribute), false).Cast<ObsoleteAttribute>()
                .Any(a => a.Message != null && a.Message.StartsWith(BridgeTag, StringComparison.Ordinal));

        // The first stack frame outside HarmonyLib and this patcher.
        private static string CallerAssemblyName()
        {
            // Frames with no method or declaring type are passed over. If no outside frame is
            // found, null goes to the guard as the caller.
            foreach (var frame in new StackTrace().GetFrames() ?? new StackFrame[0])
            {
                var asm = frame.GetMethod()?.DeclaringType?.Assembly;
                if (asm != null && asm != typeof(Harmony).Assembly && asm != typeof(HarmonyResolver).Assembly)
                {
                    return asm.GetName().Name;
                }
            }
            return null;
        }
    }
}
