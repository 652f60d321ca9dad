using Mono.Cecil;

namespace Valheim10Compatibility.Patcher
{
    internal enum ArgKind
    {
        FromParameter,
        ConstI4,
        ConstNull,
        DefaultOf,
        OutLocal,
        Vector2sFromV2i,
        ZonePosOfV2i,
        SimulationDist,
        ThisField,
    }

    // One argument of a bridge's call to its target: where Injector.EmitArg takes the value from.
    internal sealed class Arg
    {
        public ArgKind Kind;
        public int Index;
        public int Index2;
        public int Value;
        public bool NarrowToI2;
        public TypeReference TypeRef;
        public FieldReference Field;

        public static Arg P(int index) => new Arg { Kind = ArgKind.FromParameter, Index = index };
        public static Arg True() => I4(1);
        public static Arg False() => I4(0);
        public static Arg I4(int value) => new Arg { Kind = ArgKind.ConstI4, Value = value };
        public static Arg I2(int value) => new Arg { Kind = ArgKind.ConstI4, Value = value, NarrowToI2 = true };
        public static Arg Null() => new Arg { Kind = ArgKind.ConstNull };
        public static Arg Default(TypeReference type) => new Arg { Kind = ArgKind.DefaultOf, TypeRef = type };

        // new Vector2s(v.x, v.y) of the bridge's Vector2i parameter.
        public static Arg V2s(int index) => new Arg { Kind = ArgKind.Vector2sFromV2i, Index = index };

        // ZoneSystem.GetZonePos(new Vector2s(v.x, v.y)) of the bridge's Vector2i parameter.
        public static Arg ZonePos(int index) => new Arg { Kind = ArgKind.ZonePosOfV2i, Index = index };

        // new SimulationDistance(area, distantArea, true) from two bridge parameters.
        public static Arg SimDist(int area, int distantArea) => new Arg { Kind = ArgKind.SimulationDist, Index = area, Index2 = distantArea };
    }
}
