/*
 * Adds compatibility members to a Cecil module: forwarding methods that rebuild their arguments
 * and call a native target, methods whose bodies the caller builds between Begin and Commit, field
 * aliases kept in step by constructor IL, const fields turned into static fields, and default
 * bodies for abstract interface methods. Each operation first checks whether the member already
 * exists, then asks AmbiguityGuard whether a new overload or field name would make by-name lookups
 * ambiguous, and records the outcome in the public counters and detail lists. The caller must
 * assign the helper references before forwarding with plans that use them. Members added by
 * Forward, Commit or AliasField get an ObsoleteAttribute naming what they forward to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Valheim10Compatibility.Patcher
{
    // Adds bridge methods and field aliases to a module so calls compiled against an older build
    // resolve again, and counts what was injected, skipped or refused.
    internal sealed class Injector
    {
        /// <summary>
        /// Every new member and every type or method reference used in a bridge is imported into
        /// this module.
        /// </summary>
        private readonly ModuleDefinition _module;
        private readonly ManualLogSource _log;
        /// <summary>
        /// Consulted before any new overload or field alias is added, and reports which plugins
        /// look the name up by reflection.
        /// </summary>
        private readonly AmbiguityGuard _guard;

        /// <summary>
        /// Helper references the caller assigns; nothing here sets them. EmitArg checks some of
        /// them for null and reports failure so Forward skips the bridge instead of emitting a call
        /// to nothing.
        /// </summary>
        public TypeReference Vector2i;
        public TypeReference Vector2s;
        /// <summary>
        /// Called with two shorts, since EmitVector2s narrows both int fields with conv.i2 before
        /// newobj.
        /// </summary>
        public MethodReference Vector2sCtor;
        public FieldReference V2iX;
        public FieldReference V2iY;
        public MethodReference GetZonePosV2s; // GetZonePos(Vector2s)
        /// <summary>
        /// Receives the two bridge arguments named by Arg.Index and Arg.Index2, then the constant 1
        /// as a bool.
        /// </summary>
        public MethodReference SimulationDistanceCtor; // two bridge arguments plus a trailing true

        /// <summary>
        /// Injected counts members actually added; Begin's return-type refusals raise both Blocked
        /// and BlockedReturnTypeOnly, so the latter is a subset of the former.
        /// </summary>
        public int Injected { get; private set; }
        public int Skipped { get; private set; }
        public int Blocked { get; private set; }
        public int BlockedReturnTypeOnly { get; private set; }
        public int AlreadyPresent { get; private set; }
        // Refused by the guard, but the Harmony resolution hook is installed, so the bridge was injected anyway.
        public int Advisory { get; private set; }
        /// <summary>
        /// SkipDetails and BlockDetails hold labels of members not bridged; AdvisoryDetails holds
        /// labels injected despite a guard refusal, each with the plugin named by the guard.
        /// </summary>
        public readonly List<string> SkipDetails = new List<string>();
        public readonly List<string> BlockDetails = new List<string>();
        public readonly List<string> AdvisoryDetails = new List<string>();

        public Injector(ModuleDefinition module, ManualLogSource log, AmbiguityGuard guard)
        {
            _module = module;
            _log = log;
            _guard = guard;
        }

        /// <summary>
        /// Matches on name and parameter count, then compares each expected type by FullName; a
        /// null entry matches any type. For example, expected types [Int32, null] match both
        /// Foo(int, string) and Foo(int, float). The return type is never compared.
        /// </summary>
        private static bool SameShape(MethodDefinition m, string name, IList<TypeReference> paramTypes)
        {
            if (m.Name != name || m.Parameters.Count != paramTypes.Count)
            {
                return false;
            }
            for (int i = 0; i < paramTypes.Count; i++)
            {
                if (paramTypes[i] != null && m.Parameters[i].ParameterType.FullName != paramTypes[i].FullName)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true only when the guard reports a clash and the Harmony resolution hook is
        /// absent; with the hook installed the clash is logged as advisory and the caller goes on
        /// to inject.
        /// </summary>
        private bool RefusedByGuard(TypeDefinition type, string name, string label)
        {
            string by;
            if (!_guard.WouldBreak(type, name, out by))
            {
                return false;
            }
            // The hook is expected to send the by-name patch to the native overload, so the new
            // overload is no threat.
            if (HarmonyResolver.Installed)
            {
                Advisory++;
                AdvisoryDetails.Add(label + " (by-name patch in " + by + ")");
                _log.LogInfo("  by-name Harmony patch on " + type.Name + "." + name + " in " + by
                    + ": the resolution hook steers it to the native overload, so this bridge is injected anyway.");
                return false;
            }
            // Without the hook the overload is refused and counted as blocked.
            Blocked++;
            BlockDetails.Add(label + " (would break: " + by + ")");
            _log.LogWarning("BLOCKED " + label + ": adding this overload would make the by-name Harmony patch in "
                + by + " ambiguous, which kills that plugin at PatchAll(). Left unbridged deliberately "
                + "(the Harmony resolution hook is not installed).");
            return true;
        }

        /// <summary>
        /// Builds a public method with the given name and parameters whose IL loads this (unless
        /// static), pushes one value per plan entry in order, calls the target and returns its
        /// result, so the plan must match the target's parameter list exactly. Returns true only
        /// when the bridge was added to the type.
        /// </summary>
        public bool Forward(TypeDefinition type, string name, MethodDefinition target,
            IList<Tuple<string, TypeReference>> bridgeParams, IList<Arg> plan, string label,
            bool isStatic = false, bool virtualCall = false, bool isConstructor = false)
        {
            // A null target, typically from Find, is counted as a skip.
            if (target == null)
            {
                Skipped++;
                SkipDetails.Add(label);
                _log.LogWarning("SKIPPED " + label + ": no matching target on this build - plugins calling it stay broken.");
                return false;
            }

            // Compares parameter types only, so an existing method that differs solely by return
            // type also counts as present here, unlike in Begin.
            var wanted = bridgeParams.Select(p => p.Item2).ToList();
            if (type.Methods.Any(m => SameShape(m, name, wanted)))
            {
                AlreadyPresent++;
                _log.LogInfo("present natively, no bridge needed: " + label);
                return false;
            }

            // Constructors are not checked against by-name Harmony patches.
            if (!isConstructor && RefusedByGuard(type, name, label))
            {
                return false;
            }

            // HideBySig lets the bridge sit beside methods of the same name that differ by
            // signature.
            var attrs = MethodAttributes.Public | MethodAttributes.HideBySig;
            if (isStatic)
            {
                attrs |= MethodAttributes.Static;
            }
            if (isConstructor)
            {
                attrs |= MethodAttributes.SpecialName | MethodAttributes.RTSpecialName;
            }
            // Constructors return void; other bridges return the target's return type imported
            // into this module.
            var bridge = new MethodDefinition(name, attrs,
                isConstructor ? _module.TypeSystem.Void : _module.ImportReference(target.ReturnType));

            var bridgeParamDefs = new List<ParameterDefinition>();
            foreach (var p in bridgeParams)
            {
                // Parameter types are imported so they resolve from within this module.
                var pd = new ParameterDefinition(p.Item1, ParameterAttributes.None, _module.ImportReference(p.Item2));
                bridge.Parameters.Add(pd);
                bridgeParamDefs.Add(pd);
            }

            // For instance bridges, including constructor bridges, argument 0 is pushed first so
            // the target runs on the same object.
            var il = bridge.Body.GetILProcessor();
            if (!isStatic)
            {
                il.Emit(OpCodes.Ldarg_0);
            }
            foreach (var a in plan)
            {
                // On failure the half-built method is simply dropped; it has not been added to the
                // type, so no partial member remains.
                if (!EmitArg(il, bridge, bridgeParamDefs, a))
                {
                    Skipped++;
                    SkipDetails.Add(label);
                    _log.LogWarning("SKIPPED " + label + ": a required helper (Vector2s / GetZonePos / SimulationDistance) is unavailable on this build.");
                    return false;
                }
            }
            // callvirt is used only when requested and the target is an instance method; static
            // targets always get call.
            il.Emit(virtualCall && !target.IsStatic ? OpCodes.Callvirt : OpCodes.Call, _module.ImportReference(target));
            il.Emit(OpCodes.Ret);

            // The method is added before tagging, so a tagging failure leaves it injected and
            // counted.
            type.Methods.Add(bridge);
            Tag(bridge, target);
            Injected++;
            _log.LogInfo("Injected " + label);
            return true;
        }

        /// <summary>
        /// Pushes the value for one Arg onto the stack. Returns false when a needed helper
        /// reference is null or the kind is not handled, which makes Forward skip the whole bridge.
        /// </summary>
        private bool EmitArg(ILProcessor il, MethodDefinition bridge, IList<ParameterDefinition> bridgeParams, Arg a)
        {
            switch (a.Kind)
            {
                case ArgKind.FromParameter:
                    // Arg.Index counts bridge parameters only; Cecil works out the real argument
                    // slot, which is shifted by one for instance methods.
                    il.Emit(OpCodes.Ldarg_S, bridgeParams[a.Index]);
                    return true;
                case ArgKind.ConstI4:
                    // With NarrowToI2 the constant is truncated to 16 bits: 70000 becomes 4464.
                    EmitI4(il, a.Value);
                    if (a.NarrowToI2)
                    {
                        il.Emit(OpCodes.Conv_I2); // (short) cast
                    }
                    return true;
                case ArgKind.ConstNull:
                    il.Emit(OpCodes.Ldnull);
                    return true;
                // Pushes default(T) for a value type: a fresh zeroed local, initobj, then its
                // value. Each such argument adds its own local.
                case ArgKind.DefaultOf:
                    var def = new VariableDefinition(_module.ImportReference(a.TypeRef));
                    bridge.Body.Variables.Add(def);
                    bridge.Body.InitLocals = true;
                    il.Emit(OpCodes.Ldloca_S, def);
                    il.Emit(OpCodes.Initobj, _module.ImportReference(a.TypeRef));
                    il.Emit(OpCodes.Ldloc_S, def);
                    return true;
                // Pushes the address of a fresh local for an out or ref parameter; whatever the
                // target writes there is discarded.
                case ArgKind.OutLocal:
                    var local = new VariableDefinition(_module.ImportReference(a.TypeRef));
                    bridge.Body.Variables.Add(local);
                    bridge.Body.InitLocals = true;
                    il.Emit(OpCodes.Ldloca_S, local);
                    return true;
                // Only Vector2sCtor and V2iX are checked here before the conversion is emitted.
                case ArgKind.Vector2sFromV2i:
                    if (Vector2sCtor == null || V2iX == null)
                    {
                        return false;
                    }
                    // new Vector2s(v.x, v.y) - int fields narrowed to short.
                    EmitVector2s(il, bridgeParams[a.Index]);
                    return true;
                case ArgKind.ZonePosOfV2i:
                    if (Vector2sCtor == null || V2iX == null || GetZonePosV2s == null)
                    {
                        return false;
                    }
                    // GetZonePos(new Vector2s(v.x, v.y)).
                    EmitVector2s(il, bridgeParams[a.Index]);
                    il.Emit(OpCodes.Call, GetZonePosV2s);
                    return true;
                case ArgKind.SimulationDist:
                    if (SimulationDistanceCtor == null)
                    {
                        return false;
                    }
                    // Pushed in the order Index, Index2, then true, matching the constructor's
                    // parameter order.
                    il.Emit(OpCodes.Ldarg_S, bridgeParams[a.Index]);
                    il.Emit(OpCodes.Ldarg_S, bridgeParams[a.Index2]);
                    il.Emit(OpCodes.Ldc_I4_1); // trailing true
                    il.Emit(OpCodes.Newobj, SimulationDistanceCtor);
                    return true;
                // Reads the field from the bridge's own instance.
                case ArgKind.ThisField:
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldfld, a.Field);
                    return true;
            }
            // Kinds not listed above fall through to false.
            return false;
        }

        /// <summary>
        /// Loads the Vector2i argument by address so both fields are read in place, and narrows
        /// each with conv.i2, which truncates: an x of 40000 becomes -25536.
        /// </summary>
        private void EmitVector2s(ILProcessor il, ParameterDefinition p)
        {
            il.Emit(OpCodes.Ldarga_S, p);
            il.Emit(OpCodes.Ldfld, V2iX);
            il.Emit(OpCodes.Conv_I2);
            il.Emit(OpCodes.Ldarga_S, p);
            il.Emit(OpCodes.Ldfld, V2iY);
            il.Emit(OpCodes.Conv_I2);
            il.Emit(OpCodes.Newobj, Vector2sCtor);
        }

        /// <summary>
        /// -1 has a one-byte opcode; every other value uses the general ldc.i4 form, which accepts
        /// any int.
        /// </summary>
        private static void EmitI4(ILProcessor il, int v)
        {
            if (v == -1)
            {
                il.Emit(OpCodes.Ldc_I4_M1);
                return;
            }
            il.Emit(OpCodes.Ldc_I4, v);
        }

        /// <summary>
        /// Turns a boxed constant into a single load instruction. A ulong is reinterpreted bit for
        /// bit as a long. Every other type goes through Convert.ToInt64 and is truncated to int, so
        /// true becomes 1 and a uint of 4000000000 becomes -294967296.
        /// </summary>
        private static Instruction LoadConstant(ILProcessor il, object value)
        {
            if (value == null)
            {
                return il.Create(OpCodes.Ldnull);
            }
            if (value is string)
            {
                return il.Create(OpCodes.Ldstr, (string)value);
            }
            if (value is float)
            {
                return il.Create(OpCodes.Ldc_R4, (float)value);
            }
            if (value is double)
            {
                return il.Create(OpCodes.Ldc_R8, (double)value);
            }
            if (value is long || value is ulong)
            {
                return il.Create(OpCodes.Ldc_I8, value is long ? (long)value : unchecked((long)(ulong)value));
            }
            return il.Create(OpCodes.Ldc_I4, unchecked((int)Convert.ToInt64(value)));
        }

        /// <summary>
        /// A null type gives null, which Forward counts as a skip.
        /// </summary>
        public MethodDefinition Find(TypeDefinition type, string name, Func<MethodDefinition, bool> pred)
        {
            return type == null ? null
                : type.Methods.FirstOrDefault(m => m.Name == name && pred(m));
        }

        /// <summary>
        /// The first-parameter check applies only when a full name is given, and then requires at
        /// least one parameter.
        /// </summary>
        public bool Has(TypeDefinition type, string name, int paramCount, string firstParamFullName = null)
        {
            return type != null && type.Methods.Any(m => m.Name == name
                && m.Parameters.Count == paramCount
                && (firstParamFullName == null || (m.Parameters.Count > 0
                    && m.Parameters[0].ParameterType.FullName == firstParamFullName)));
        }

        /// <summary>
        /// Shared by the callers below so that every skip is counted, listed and logged in the same
        /// way.
        /// </summary>
        public void Skip(string label, string why)
        {
            Skipped++;
            SkipDetails.Add(label);
            _log.LogWarning("SKIPPED " + label + ": " + why);
        }

        // For bodies too custom for Forward's shape. Returns null when the method is already present
        // or the overload is refused; the caller fills the body and calls Commit.
        public MethodDefinition Begin(TypeDefinition type, string name, TypeReference returnType,
            IList<Tuple<string, TypeReference>> bridgeParams, string label, bool isStatic, out bool created)
        {
            // created is true only on the path that returns a new method.
            created = false;
            var wanted = bridgeParams.Select(p => p.Item2).ToList();
            // Unlike Forward, this also compares the return type, so a same-parameter method with
            // a different return type falls through to the block below.
            if (type.Methods.Any(m => SameShape(m, name, wanted) && m.ReturnType.FullName == returnType.FullName))
            {
                AlreadyPresent++;
                _log.LogInfo("present natively, no bridge needed: " + label);
                return null;
            }
            // Same parameters but a different return type.
            var sameShape = type.Methods.FirstOrDefault(m => SameShape(m, name, wanted));
            // Blocked regardless of the Harmony hook, because reflection by name cannot tell these
            // overloads apart.
            if (sameShape != null)
            {
                Blocked++;
                BlockedReturnTypeOnly++;
                BlockDetails.Add(label + " (return-type-only overload of "
                    + sameShape.ReturnType.Name + " " + name + ")");
                _log.LogWarning("BLOCKED " + label + ": this would differ from the existing " + sameShape.ReturnType.Name
                    + " " + name + "(...) by RETURN TYPE ALONE. Type.GetMethod cannot disambiguate that, so every "
                    + "plugin reflecting on this name would throw AmbiguousMatchException at startup. Left unbridged "
                    + "deliberately; pre-1.0 call sites to it stay broken.");
                return null;
            }
            // The guard runs only once the shape checks have passed.
            if (RefusedByGuard(type, name, label))
            {
                return null;
            }
            var attrs = MethodAttributes.Public | MethodAttributes.HideBySig;
            if (isStatic)
            {
                attrs |= MethodAttributes.Static;
            }
            // The body is left empty and the method is not yet on the type; it appears only when
            // the caller fills it and calls Commit.
            var bridge = new MethodDefinition(name, attrs, _module.ImportReference(returnType));
            foreach (var p in bridgeParams)
            {
                bridge.Parameters.Add(new ParameterDefinition(p.Item1, ParameterAttributes.None, _module.ImportReference(p.Item2)));
            }
            created = true;
            return bridge;
        }

        /// <summary>
        /// Adds a method from Begin without checking it again, tags it with no target, and counts
        /// it as injected.
        /// </summary>
        public void Commit(TypeDefinition type, MethodDefinition bridge, string label)
        {
            type.Methods.Add(bridge);
            Tag(bridge, null);
            Injected++;
            _log.LogInfo("Injected " + label);
        }

        // Field alias for compile-time field references. The mirror is kept by appending a store after
        // every constructor assignment of the native field; a field assigned anywhere else, or whose alias
        // name is looked up by reflection, cannot be aliased safely and is refused.
        public bool AliasField(TypeDefinition type, FieldDefinition native, string aliasName, string label)
        {
            // A missing native field is counted as a skip, not a failure.
            if (native == null)
            {
                Skip(label, "the native field is not on this build");
                return false;
            }
            if (native.IsStatic)
            {
                Skip(label, "static fields are not aliased");
                return false;
            }
            // Counts as present only when a field has both the alias name and the native field's
            // type.
            if (type.Fields.Any(f => f.Name == aliasName && f.FieldType.FullName == native.FieldType.FullName))
            {
                AlreadyPresent++;
                _log.LogInfo("present natively, no alias needed: " + label);
                return false;
            }
            string by;
            // Unlike method overloads, this refusal is not lifted by the Harmony hook.
            if (_guard.FieldAliasWouldBreak(aliasName, out by))
            {
                Blocked++;
                BlockDetails.Add(label + " (reflected by name in " + by + ")");
                _log.LogWarning("BLOCKED " + label + ": " + by + " look this field up by name through "
                    + "Type.GetField / Traverse.Field, which throws AmbiguousMatchException the moment two "
                    + "fields share the name. Left unaliased deliberately.");
                return false;
            }
            // Scans every method with a body in every type of the module, excluding only the
            // owning type's constructors (static ones included), for a stfld to the native field;
            // any match refuses the alias, since only constructor stores are mirrored.
            var badWrites = _module.GetTypes().SelectMany(t => t.Methods)
                .Where(m => m.HasBody && !(m.IsConstructor && m.DeclaringType == type)
                    && m.Body.Instructions.Any(i => i.OpCode == OpCodes.Stfld && i.Operand is FieldReference fr
                        && SameField(fr, native)))
                .Select(m => m.FullName).ToList();
            if (badWrites.Count > 0)
            {
                Skip(label, native.Name + " is reassigned outside the constructor (" + string.Join(", ", badWrites.ToArray())
                    + "); an alias could not be kept in sync");
                return false;
            }

            // The alias is public and has the native field's type imported into this module.
            var alias = new FieldDefinition(aliasName, FieldAttributes.Public, _module.ImportReference(native.FieldType));
            int mirrored = 0;
            // Only instance constructors with bodies are rewritten.
            foreach (var ctor in type.Methods.Where(m => m.IsConstructor && !m.IsStatic && m.HasBody))
            {
                var il = ctor.Body.GetILProcessor();
                // Collect first: we insert while scanning.
                foreach (var st in ctor.Body.Instructions
                    .Where(i => i.OpCode == OpCodes.Stfld && i.Operand is FieldReference fr && SameField(fr, native))
                    .ToList())
                {
                    // After each store, inserts this.alias = this.native as ldarg.0, ldarg.0,
                    // ldfld native, stfld alias; each instruction goes after the one before it, so
                    // the sequence stays in order.
                    var ldThis = il.Create(OpCodes.Ldarg_0);
                    var ldThis2 = il.Create(OpCodes.Ldarg_0);
                    var ldSrc = il.Create(OpCodes.Ldfld, native);
                    var stDst = il.Create(OpCodes.Stfld, alias);
                    il.InsertAfter(st, ldThis);
                    il.InsertAfter(ldThis, ldThis2);
                    il.InsertAfter(ldThis2, ldSrc);
                    il.InsertAfter(ldSrc, stDst);
                    mirrored++;
                }
            }
            // Nothing was inserted in this case, so the constructors are unchanged and the alias
            // is dropped.
            if (mirrored == 0)
            {
                Skip(label, "no constructor of " + type.Name + " assigns " + native.Name + "; the alias would stay null");
                return false;
            }
            // The field is added only after the constructor IL that stores to it has been written,
            // so both exist together.
            type.Fields.Add(alias);
            TagField(alias, native);
            Injected++;
            _log.LogInfo(string.Format("Injected {0} (alias of {1} {2}, mirrored in {3} constructor assignment(s))",
                label, native.FieldType.Name, native.Name, mirrored));
            return true;
        }

        // Turns a const field into a plain static field so ldsfld against it resolves.
        public bool DeLiteralizeField(TypeDefinition type, string fieldName, string label)
        {
            // A null type returns false without being counted.
            if (type == null)
            {
                return false;
            }
            // Takes the first field of that name, whatever its type.
            var f = type.Fields.FirstOrDefault(x => x.Name == fieldName);
            if (f == null)
            {
                Skip(label, "field not found on this build");
                return false;
            }
            // A field that is not a constant needs no change and counts as present.
            if (!f.IsLiteral)
            {
                AlreadyPresent++;
                _log.LogInfo("present as regular field, no de-literalization needed: " + label);
                return false;
            }
            // The constant's value is read before the flags and the constant are cleared.
            var value = f.Constant;
            // Clearing Literal and HasDefault leaves an ordinary static field with storage that
            // ldsfld can read.
            f.Attributes &= ~FieldAttributes.Literal;
            f.Attributes &= ~FieldAttributes.HasDefault;
            f.HasConstant = false;
            f.Constant = null;
            // The static constructor now assigns the former constant's value.
            var cctor = type.Methods.FirstOrDefault(x => x.IsConstructor && x.IsStatic);
            // When the type has no static constructor, one holding only ret is created so there is
            // an instruction to insert before.
            if (cctor == null)
            {
                cctor = new MethodDefinition(".cctor", MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.HideBySig
                    | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, _module.TypeSystem.Void);
                cctor.Body.GetILProcessor().Emit(OpCodes.Ret);
                type.Methods.Add(cctor);
            }
            var il = cctor.Body.GetILProcessor();
            // Both new instructions go before the old first instruction, load then store, so the
            // value is assigned before any existing static initializer code runs.
            var first = cctor.Body.Instructions[0];
            il.InsertBefore(first, LoadConstant(il, value));
            il.InsertBefore(first, il.Create(OpCodes.Stsfld, f));
            Injected++;
            _log.LogInfo("Injected " + label + " (de-literalized const -> static field for ldsfld compatibility)");
            return true;
        }

        // Gives an abstract parameterless interface method a default body emitted by the caller.
        public bool DefaultizeInterfaceMethod(TypeDefinition iface, string methodName, Action<ILProcessor> emitBody, string label)
        {
            // A null interface returns false without being counted.
            if (iface == null)
            {
                return false;
            }
            // Takes the first parameterless method of that name.
            var m = iface.Methods.FirstOrDefault(x => x.Name == methodName && x.Parameters.Count == 0);
            if (m == null)
            {
                Skip(label, "method not found on this build");
                return false;
            }
            if (!m.IsAbstract)
            {
                AlreadyPresent++;
                _log.LogInfo("present as a concrete method, no default needed: " + label);
                return false;
            }
            // Strip the abstract attribute and give it a real body.
            m.Attributes &= ~MethodAttributes.Abstract;
            // The new body holds only what emitBody writes, which must be a complete body ending
            // in ret. Only the Abstract flag is cleared; the other method flags are untouched, and
            // the method is not tagged.
            m.Body = new MethodBody(m);
            emitBody(m.Body.GetILProcessor());
            Injected++;
            _log.LogInfo("Injected " + label + " (gave the interface's abstract method a default body, so non-overriding implementers still pass VTable setup)");
            return true;
        }

        /// <summary>
        /// Matches on identity or, for references that are distinct objects, on name, declaring
        /// type full name and field type full name.
        /// </summary>
        private static bool SameField(FieldReference fr, FieldDefinition def)
        {
            if (fr == def)
            {
                return true;
            }
            return fr.Name == def.Name && fr.DeclaringType.FullName == def.DeclaringType.FullName
                && fr.FieldType.FullName == def.FieldType.FullName;
        }

        /// <summary>
        /// Uses short type names, for example Foo(Vector2i,Int32).
        /// </summary>
        private static string SimpleSig(MethodDefinition m)
        {
            return m.Name + "(" + string.Join(",", m.Parameters.Select(p => p.ParameterType.Name).ToArray()) + ")";
        }

        // Marks each bridge obsolete, naming its target where there is one.
        private void Tag(MethodDefinition bridge, MethodDefinition target)
        {
            // Constructor targets and caller-built bodies get the plain message without an arrow.
            var what = "Valheim10Compatibility bridge";
            if (target != null && !target.IsConstructor)
            {
                what = what + " -> " + SimpleSig(target);
            }
            // The bridge name is passed only for the warning when tagging fails.
            AddObsolete(bridge.CustomAttributes, what, bridge.Name);
        }

        private void TagField(FieldDefinition alias, FieldDefinition native)
        {
            AddObsolete(alias.CustomAttributes,
                "Valheim10Compatibility bridge -> " + native.FieldType.Name + " " + native.Name, alias.Name);
        }

        // Never fatal: a failure is logged and the member stays untagged.
        private void AddObsolete(ICollection<CustomAttribute> attributes, string message, string what)
        {
            try
            {
                // The ObsoleteAttribute(string) constructor is taken from the runtime the patcher
                // runs on and imported into the module.
                var attr = new CustomAttribute(_module.ImportReference(
                    typeof(ObsoleteAttribute).GetConstructor(new[] { typeof(string) })));
                // The message argument is typed with the module's own string type.
                attr.ConstructorArguments.Add(new CustomAttributeArgument(_module.TypeSystem.String, message));
                attributes.Add(attr);
            }
            catch (Exception e)
            {
                // The caller has already added and counted the member, so a failure here only
                // leaves it untagged.
                _log.LogWarning("Could not tag bridge " + what + " with ObsoleteAttribute: " + e.Message);
            }
        }
    }
}
