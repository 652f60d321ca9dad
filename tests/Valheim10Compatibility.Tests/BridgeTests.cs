/*
 * Tests one bridge per case against the shared in-process patched game, calling each pre-1.0 shape
 * by reflection. They check which 1.0 target it reaches and the argument list that target stored
 * in the static Received.Args. Because Received holds only the last call, each assertion reads it
 * right after its own call. A few cases build their own run through Harness.Patch, or emit IL and
 * dynamic types to reach what plain reflection can't.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

namespace Valheim10Compatibility.Tests
{
    // One test a bridge job: the pre-1.0 shape exists on the patched stand-in game and reaches its 1.0 target
    // with the planned arguments.
    public class BridgeTests
    {
        /// <summary>
        /// Every test in this class shares the single cached run, so nothing here may change its
        /// state beyond Received.
        /// </summary>
        private readonly PatchedGame _game = Harness.Default;

        [Fact]
        public void AssemblyUtilsBridgesForwardToTheirOneZeroTargets()
        {
            var ext = _game.Utils.GetType("StringExtensionMethods");
            // The one-parameter bridge must pass true. The hash starts from the flag, so with
            // false the result for "Wood" would differ by 31^4 = 923521.
            var bridge = ext.GetMethod("GetStableHashCode", new[] { typeof(string) });
            Assert.Equal(ext.GetMethod("GetStableHashCode", new[] { typeof(string), typeof(bool) }).Invoke(null, new object[] { "Wood", true }),
                bridge.Invoke(null, new object[] { "Wood" }));

            var zInput = _game.Utils.GetType("ZInput");
            // The bridge getter must return pointerPosition, which is (1, 2, 0). Vector3 is a
            // struct, so the values are compared field by field.
            Assert.Equal(zInput.GetProperty("pointerPosition").GetValue(null), zInput.GetMethod("get_mousePosition").Invoke(null, null));
        }

        [Fact]
        public void SectorBridgesConvertVector2iAndKeepThePreOneZeroIndexContract()
        {
            // The target stores its single argument. A Vector2s with x = 3 and y = -4 shows the
            // int-to-short conversion kept the sign.
            _game.Call("ZoneSystem", "PokeLocalZone", _game.New("ZoneSystem"), _game.V2i(3, -4));
            dynamic sector = _game.Received.Single();
            Assert.Equal(((short)3, (short)-4), ((short)sector.x, (short)sector.y));

            var zdoMan = _game.New("ZDOMan");
            // The bridged index is (y + 256) * 512 + x + 256: for (1, 2) that gives 258 * 512 +
            // 257 = 132353.
            Assert.Equal((2 + 256) * 512 + 1 + 256, _game.Call("ZDOMan", "SectorToIndex", zdoMan, _game.V2i(1, 2)));
            // x = 300 gives 300 + 256 = 556, past a 512-wide row, so the bridge answers -1 instead
            // of an index.
            Assert.Equal(-1, _game.Call("ZDOMan", "SectorToIndex", zdoMan, _game.V2i(300, 0)));
            // (-256, -256) is the lowest corner and maps to index 0.
            Assert.Equal(0, _game.Call("ZDOMan", "SectorToIndex", zdoMan, _game.V2i(-256, -256)));

            // Return-type-only overloads are refused.
            Assert.Single(_game.Type("ZDO").GetMethods(), m => m.Name == "GetSector");
            Assert.Single(_game.Type("ZoneSystem").GetMethods(), m => m.Name == "GetZone");
            // The log counts the refused overloads, so these two single-method checks line up with
            // the logged 2.
            Assert.Contains("2 would be a return-type-only overload", _game.Log);
        }

        [Fact]
        public void ItemDropZdoBridgesMoveTheIndexBehindItemDataAndZdo()
        {
            var item = _game.New("ItemDrop+ItemData");
            var zdo = _game.New("ZDO");
            // SaveToZDO is static, hence the null target. The pre-1.0 shape passes the int first,
            // and the 1.0 target receives it last.
            _game.Call("ItemDrop", "SaveToZDO", null, 7, item, zdo);
            Assert.Equal(new[] { item, zdo, 7 }, _game.Received);

            // The shape without an index gets -1 appended.
            _game.Call("ItemDrop", "SaveToZDO", null, item, zdo);
            Assert.Equal(new[] { item, zdo, -1 }, _game.Received);
        }

        [Fact]
        public void ConsoleCommandBridgeInsertsFalseForTheParameterOneZeroAdded()
        {
            // Of the 12-parameter constructors, the one whose third parameter is a ConsoleEvent is
            // taken as the pre-1.0 shape.
            var ctor = _game.Type("Terminal+ConsoleCommand").GetConstructors().Single(c => c.GetParameters().Length == 12
                && c.GetParameters()[2].ParameterType.Name == "ConsoleEvent");
            var args = new object[] { "spawn", "help", null, true, true, true, true, true, null, true, true, true };
            ctor.Invoke(args);
            // The 1.0 constructor receives 13 values: the first eight, then the inserted false,
            // then the remaining four.
            Assert.Equal(args.Take(8).Append(false).Concat(args.Skip(8)), _game.Received);
        }

        [Fact]
        public void AppendedParameterBridgesFillInTheirPlannedValues()
        {
            // PatchCommonSignatureDrift: a false inserted before the last parameter.
            _game.Call("Inventory", "AddItem", _game.New("Inventory"), "Wood", 1, 2, 3, 4L, "me", true);
            Assert.Equal(new object[] { "Wood", 1, 2, 3, 4L, "me", false, true }, _game.Received);

            // PatchSmallAppendedParameters: the added int goes in front of the pre-1.0 argument.
            _game.Call("Heightmap", "Poke", _game.New("Heightmap"), true);
            Assert.Equal(new object[] { 0, true }, _game.Received);
        }

        [Fact]
        public void RenamedPatchAnchorsCallTheirOneZeroNames()
        {
            // The anchor keeps the pre-1.0 name exactly as spelled here.
            var anchor = _game.Type("Container").GetMethod("RPC_OpenRespons");
            Assert.Equal("Valheim10Compatibility bridge -> RPC_OpenResponse(Int64,Boolean)", anchor.GetCustomAttribute<ObsoleteAttribute>().Message);
            anchor.Invoke(_game.New("Container"), new object[] { 5L, true });
            Assert.Equal(new object[] { 5L, true }, _game.Received);

            // The UIInputHandler is not forwarded. The member reached stores an empty argument
            // list, replacing the { 5L, true } left by the previous call.
            _game.Type("Minimap").GetMethod("OnMapRightClick").Invoke(_game.New("Minimap"), new[] { _game.New("UIInputHandler") });
            Assert.Empty(_game.Received);
        }

        [Fact]
        public void PieceTableAliasSharesTheCategoryListsSetInTheConstructor()
        {
            var table = _game.New("PieceTable");
            // IL allows two fields with one name when their types differ, which C# can't declare.
            // Only the List`1 one is the alias.
            var fields = _game.Type("PieceTable").GetFields().Where(f => f.Name == "m_availablePieces").ToList();
            var alias = fields.Single(f => f.FieldType.Name == "List`1");
            Assert.Equal(2, fields.Count);
            // Same, not Equal: both fields must hold one list instance, so a change seen through
            // either name shows in the other.
            Assert.Same(_game.Type("PieceTable").GetField("m_availablePiecesByCategory").GetValue(table), alias.GetValue(table));
        }

        [Fact]
        public void ZRoutedRpcEverybodyIsReadWithLdsfld()
        {
            object ReadEverybody(PatchedGame game)
            {
                // skipVisibility is true so the emitted method can read the field regardless of
                // access checks.
                var read = new DynamicMethod("ReadEverybody", typeof(long), Type.EmptyTypes, true);
                var il = read.GetILGenerator();
                // A literal const has no storage, so ldsfld only succeeds once the patcher has
                // turned Everybody into a real static field.
                il.Emit(OpCodes.Ldsfld, game.Type("ZRoutedRpc").GetField("Everybody"));
                il.Emit(OpCodes.Ret);
                return read.Invoke(null, null);
            }
            Assert.Equal(0L, ReadEverybody(_game));

            // The former constant's value is kept, not reset to zero.
            var other = Harness.Patch(module => module.GetType("ZRoutedRpc")?.Fields.Single(f => f.Name == "Everybody").Constant = 42L);
            Assert.Equal(42L, ReadEverybody(other));
        }

        [Fact]
        public void HoverableImplementerWithoutGetHoverOffsetLoadsAndAnswersZero()
        {
            var hoverable = _game.Type("Hoverable");
            // A dynamic type built in a separate assembly plays a plugin compiled against the
            // pre-1.0 interface, which has no GetHoverOffset.
            var type = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("PreOneZeroPlugin"), AssemblyBuilderAccess.Run)
                .DefineDynamicModule("PreOneZeroPlugin").DefineType("OldHoverable", TypeAttributes.Public, typeof(object), new[] { hoverable });
            foreach (var name in new[] { "GetHoverText", "GetHoverName" })
            {
                // Public, Virtual, NewSlot and Final let each method implement the interface
                // member of the same name and signature implicitly.
                var method = type.DefineMethod(name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.NewSlot | MethodAttributes.Final,
                    typeof(string), Type.EmptyTypes);
                method.GetILGenerator().Emit(OpCodes.Ldnull);
                method.GetILGenerator().Emit(OpCodes.Ret);
            }
            // CreateType only succeeds if every interface member left unimplemented has a body in
            // the interface itself. Invoking through the interface method then returns that body's
            // 0.
            var instance = Activator.CreateInstance(type.CreateType());
            Assert.Equal(0f, hoverable.GetMethod("GetHoverOffset").Invoke(instance, null));
        }
    }
}
