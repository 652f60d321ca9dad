using System;
using System.Collections.Generic;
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
        private const string BridgeTag = "Valheim10Compatibility bridge";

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
            var original = typeof(AccessTools).GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, args, null);
            if (original == null)
            {
                throw new MissingMethodException("AccessTools", name);
            }
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(HarmonyResolver).GetMethod(prefix, BindingFlags.NonPublic | BindingFlags.Static)));
        }

        private static bool MethodPrefix(Type type, string name, Type[] parameters, ref MethodInfo __result) =>
            ResolveMethod(type, name, parameters, false, ref __result);

        private static bool DeclaredMethodPrefix(Type type, string name, Type[] parameters, ref MethodInfo __result) =>
            ResolveMethod(type, name, parameters, true, ref __result);

        private static bool FieldPrefix(Type type, string name, ref FieldInfo __result) =>
            ResolveField(type, name, false, ref __result);

        private static bool DeclaredFieldPrefix(Type type, string name, ref FieldInfo __result) =>
            ResolveField(type, name, true, ref __result);

        // Returns false (skip the original) only when it answers the lookup itself.
        private static bool ResolveMethod(Type type, string name, Type[] parameters, bool declared, ref MethodInfo result)
        {
            if (type == null || name == null || parameters != null)
            {
                return true;
            }
            try
            {
                var methods = Candidates(type, declared, t => t.GetMethods(AccessTools.allDeclared).Where(m => m.Name == name).ToArray());
                if (methods.Length < 2)
                {
                    return true;
                }
                var natives = methods.Where(m => !IsBridge(m)).ToList();
                MethodInfo answer = null;
                if (natives.Count == 1)
                {
                    answer = natives[0];
                }
                else if (natives.Count > 1 && Patcher.PreferredOverloads.TryGetValue(natives[0].DeclaringType.FullName + "." + name, out var preferred))
                {
                    answer = natives.FirstOrDefault(m => m.GetParameters().Select(p => p.ParameterType.Name).SequenceEqual(preferred));
                }
                if (answer == null)
                {
                    return true;
                }
                result = answer;
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        private static bool ResolveField(Type type, string name, bool declared, ref FieldInfo result)
        {
            if (type == null || !AmbiguityGuard.AliasedFieldNames.Contains(name))
            {
                return true;
            }
            try
            {
                var fields = Candidates(type, declared, t => t.GetFields(AccessTools.allDeclared).Where(f => f.Name == name).ToArray());
                if (fields.Length < 2)
                {
                    return true;
                }
                var shape = _guard?.OldFieldShapeFor(fields[0].DeclaringType.FullName + "::" + name, CallerAssemblyName());
                var answer = fields.FirstOrDefault(f => shape != null && f.FieldType.Name == shape)
                    ?? fields.FirstOrDefault(f => !IsBridge(f));
                if (answer == null)
                {
                    return true;
                }
                result = answer;
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        // The members of that name that the original lookup would consider: the declared ones, or those of the nearest
        // type in the hierarchy that declares the name.
        private static T[] Candidates<T>(Type type, bool declared, Func<Type, T[]> ofName)
        {
            var found = ofName(type);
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
