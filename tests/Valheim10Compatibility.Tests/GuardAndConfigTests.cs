/*
 * Checks, in-process, the config the patcher writes and the switches that turn its parts off. It
 * also covers the ambiguity guard scanning a plugin folder while the resolution hook is off. The
 * rest covers the refusals: members already native, targets absent from the build, and a field
 * alias whose source field is reassigned after construction. Each case builds its own run through
 * Harness.Patch, using a prepare step, extra config text or a plugin folder. It asserts on the
 * captured log and the loaded types.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace Valheim10Compatibility.Tests
{
    // The config, the ambiguity guard with the resolution hook off, and the Injector's refusal rules, in-process.
    public class GuardAndConfigTests
    {
        [Fact]
        public void ConfigIsWrittenWithEverySwitchAndASwitchTurnedFalseTurnsItsPartOff()
        {
            // Harness prepends ResolutionHook = false. This text adds one more switch after it.
            var game = Harness.Patch(config: "[Bridges]\nZRoutedRpcEverybodyStatic = false\n");

            var cfg = File.ReadAllText(Path.Combine(game.Root, "config", "Valheim10Compatibility.cfg"));
            // The patcher rewrites the file with every switch and its description line, keeping
            // the values it read, including the one turned false here.
            foreach (var setting in new[] { "ResolutionHook = false", "PieceTableAvailablePiecesAlias = true", "ZRoutedRpcEverybodyStatic = false",
                "HoverableGetHoverOffsetDefault = true", "ObjectDBDuplicateItems = true", "[Shields]", "## De-literalize ZRoutedRpc.Everybody" })
                Assert.Contains(setting, cfg);
            Assert.Contains("Harmony resolution hook disabled in Valheim10Compatibility.cfg", game.Log);
            // With its switch off, Everybody stays a literal const.
            Assert.True(game.Type("ZRoutedRpc").GetField("Everybody").IsLiteral);
        }

        [Fact]
        public void ByNamePatchBlocksItsBridgeWhileTheHookIsOff()
        {
            // TestPlugin patches ZoneSystem.PokeLocalZone by name. With the hook off, a second
            // overload would make that lookup ambiguous, so the bridge is withheld.
            var game = Harness.Patch(pluginPath: Harness.TestPlugin);

            Assert.Contains("BLOCKED ZoneSystem.PokeLocalZone(Vector2i): adding this overload would make the by-name Harmony patch in TestPlugin.dll ambiguous", game.Log);
            Assert.Single(game.Type("ZoneSystem").GetMethods(), m => m.Name == "PokeLocalZone");
        }

        [Fact]
        public void PluginReadingTheAliasThroughTypeGetFieldBlocksTheAlias()
        {
            // The plugin is only scanned, never run: the ldnull receiver would fail at run time.
            // What the guard needs is the field name loaded just before a Type.GetField(string)
            // call.
            var plugins = Directory.CreateTempSubdirectory("v10c-plugins").FullName;
            var plugin = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("ReflectingPlugin", new Version(1, 0)), "ReflectingPlugin", ModuleKind.Dll);
            var module = plugin.MainModule;
            var type = new TypeDefinition("", "Reader", Mono.Cecil.TypeAttributes.Public, module.TypeSystem.Object);
            var read = new MethodDefinition("Read", Mono.Cecil.MethodAttributes.Public | Mono.Cecil.MethodAttributes.Static, module.TypeSystem.Object);
            var il = read.Body.GetILProcessor();
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Ldstr, "m_availablePieces");
            il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(Type).GetMethod("GetField", new[] { typeof(string) })));
            il.Emit(OpCodes.Ret);
            type.Methods.Add(read);
            module.Types.Add(type);
            plugin.Write(Path.Combine(plugins, "ReflectingPlugin.dll"));

            var game = Harness.Patch(pluginPath: plugins);

            // The log names the plugin file and the type and method holding the reflective read.
            Assert.Contains("BLOCKED PieceTable.m_availablePieces (List<List<Piece>>, alias of m_availablePiecesByCategory): ReflectingPlugin.dll (Reader.Read)", game.Log);
            Assert.Single(game.Type("PieceTable").GetFields(), f => f.Name == "m_availablePieces");
        }

        [Fact]
        public void MissingPluginFolderWarnsAndProtectsNothing()
        {
            // Harness never creates the default plugins folder, so the guard has nothing to scan.
            // All 47 bridges go in unguarded.
            var game = Harness.Default;

            Assert.Contains("Ambiguity guard: plugin folder not found", game.Log);
            Assert.Contains("assembly_valheim: 47 bridge(s) injected", game.Log);
        }

        [Fact]
        public void NativeMembersAreLeftAloneAndMissingTargetsAreSkippedWithTheirReason()
        {
            var game = Harness.Patch(prepare: module =>
            {
                var heightmap = module.GetType("Heightmap");
                // The prepare step also runs on assembly_utils, which has no Heightmap, so it
                // returns early there.
                if (heightmap == null)
                    return;
                // A native Poke(bool) matches the pre-1.0 shape, so the patcher must count it as
                // present and add nothing.
                var poke = new MethodDefinition("Poke", Mono.Cecil.MethodAttributes.Public, module.TypeSystem.Void);
                poke.Parameters.Add(new ParameterDefinition("delayed", Mono.Cecil.ParameterAttributes.None, module.TypeSystem.Boolean));
                poke.Body.GetILProcessor().Emit(OpCodes.Ret);
                heightmap.Methods.Add(poke);
                var terrainComp = module.GetType("TerrainComp");
                // Removing Save leaves the Save() bridge with no Save(bool) target, so it is
                // skipped with that reason.
                terrainComp.Methods.Remove(terrainComp.Methods.Single(m => m.Name == "Save"));
            });

            Assert.Contains("present natively, no bridge needed: Heightmap.Poke(bool)", game.Log);
            Assert.Contains("SKIPPED TerrainComp.Save(): no Save(bool) on this build", game.Log);
            Assert.Contains("1 already native, 1 skipped (no target on this build)", game.Log);
            // Only the native one-parameter Poke exists, so no bridge was added beside it.
            Assert.Single(game.Type("Heightmap").GetMethods(), m => m.Name == "Poke" && m.GetParameters().Length == 1);
        }

        [Fact]
        public void FieldAliasIsRefusedWhenTheFieldIsReassignedOutsideTheConstructor()
        {
            var game = Harness.Patch(prepare: module =>
            {
                var table = module.GetType("PieceTable");
                if (table == null)
                    return;
                // Storing null outside the constructor would leave the alias pointing at the old
                // list, so the patcher must refuse the alias.
                var reset = new MethodDefinition("ResetCategories", Mono.Cecil.MethodAttributes.Public, module.TypeSystem.Void);
                var il = reset.Body.GetILProcessor();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldnull);
                il.Emit(OpCodes.Stfld, table.Fields.Single(f => f.Name == "m_availablePiecesByCategory"));
                il.Emit(OpCodes.Ret);
                table.Methods.Add(reset);
            });

            // The log gives the reassigning method in Cecil's full-name form.
            Assert.Contains("m_availablePiecesByCategory is reassigned outside the constructor (System.Void PieceTable::ResetCategories())", game.Log);
            Assert.Single(game.Type("PieceTable").GetFields(), f => f.Name == "m_availablePieces");
        }
    }
}
