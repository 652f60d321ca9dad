using System.Collections.Generic;

namespace Valheim10Compatibility.Patcher
{
    public static partial class Patcher
    {
        // Vanilla-added overloads: "Type.Method" -> the parameter type names of the pre-1.0 overload that a by-name
        // Harmony lookup resolves to while the resolution hook is installed.
        internal static readonly Dictionary<string, string[]> PreferredOverloads = new Dictionary<string, string[]>
        {
            { "Inventory.Load", new[] { "ZPackage" } },
            { "PieceTable.SetCategory", new[] { "Int32" } },
            { "Attack.GetAttackEitr", new string[0] },
        };
    }
}
