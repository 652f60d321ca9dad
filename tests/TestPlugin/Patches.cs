using System;
using HarmonyLib;

// Targets a bridged method by name: the bridge is BLOCKED without the resolution hook, steered past with it.
[HarmonyPatch(typeof(ZoneSystem), "PokeLocalZone")]
public static class PokeLocalZonePatch
{
    public static void Prefix()
    {
    }
}

// Targets a vanilla-added overload by name, as a pre-1.0 plugin does: ambiguous on plain 1.0.
[HarmonyPatch(typeof(Inventory), "Load")]
public static class InventoryLoadPatch
{
    public static void Prefix()
    {
    }
}

// Reads the aliased field through AccessTools while PatchAll runs.
[HarmonyPatch(typeof(PieceTable), "SetCategory")]
public static class SetCategoryPatch
{
    public static bool Prepare()
    {
        Console.WriteLine("TestPlugin: m_availablePieces is " + AccessTools.Field(typeof(PieceTable), "m_availablePieces").FieldType.Name);
        return true;
    }

    public static void Prefix()
    {
    }
}
