// Stand-in for Valheim 1.0's assembly_valheim.dll: only the 1.0 members that the patcher looks for
// (shared/game-shapes.md), in their 1.0 shape and none of the pre-1.0 forms that its bridges add. Not the game.
// Bodies are plain; a member whose bridge reorders, converts or fills in arguments stores what it received in
// Received.Args, or returns it, so that a call through the bridge shows what arrived.
using System.Collections.Generic;
using UnityEngine;

public static class Received
{
    public static object[] Args;

    public static void Set(params object[] args)
    {
        Args = args;
    }
}

public class ZPackage
{
}

public class StatusEffect
{
}

public class ZoneLocation
{
}

public class UIInputHandler
{
}

public delegate void PopupButtonCallback();

public class ZDO
{
    /// <summary>
    /// This always returns the fixed sector (1, 2), unlike the game, where the sector follows the
    /// object's position.
    /// </summary>
    public Vector2s GetSector() => new Vector2s(1, 2);
}

public class ZoneSystem
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost,
    }

    public struct SectorIndex
    {
        public int Sector;
    }

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * 64f, 0f, id.y * 64f);

    /// <summary>
    /// This truncates toward zero, unlike the game, which floors after shifting by half a zone. For
    /// example, x = 40 gives zone 0 here and 1 in the game, and x = -40 gives 0 here and -1 there.
    /// </summary>
    public static Vector2s GetZone(Vector3 point) => new Vector2s((short)(point.x / 64f), (short)(point.z / 64f));

    // Sectors from -256 to 255 on each axis; outside that, the default index (Sector 0).
    public static SectorIndex SectorToIndex(int x, int y)
    {
        x += 256;
        y += 256;
        if (x < 0 || y < 0 || x >= 512 || y >= 512)
            return default(SectorIndex);
        return new SectorIndex { Sector = y * 512 + x };
    }

    public void PokeLocalZone(Vector2s zoneID) => Received.Set(zoneID);

    public bool IsZoneGenerated(Vector2s zoneID)
    {
        Received.Set(zoneID);
        return true;
    }

    public bool IsZoneLoaded(Vector2s zoneID)
    {
        Received.Set(zoneID);
        return true;
    }

    /// <summary>
    /// This reports success and returns a fresh empty GameObject without spawning anything. Only
    /// zoneID and mode are recorded, not the out argument.
    /// </summary>
    public bool SpawnZone(Vector2s zoneID, SpawnMode mode, out GameObject root)
    {
        Received.Set(zoneID, mode);
        root = new GameObject();
        return true;
    }

    public void PlaceVegetation(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap, List<GameObject> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        Received.Set(zoneID, zoneCenterPos, parent, hmap, clearAreas, mode, spawnedObjects);
    }

    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects, bool forceSpawn)
    {
        Received.Set(location, seed, pos, rot, mode, spawnedGhostObjects, forceSpawn);
        return null;
    }
}

public class SimulationDistance
{
    public SimulationDistance(int area, int distantArea, bool classic)
    {
        Received.Set(area, distantArea, classic);
    }
}

public class ZNetScene
{
    public static bool InActiveArea(Vector3 zone, Vector2s refCenterZone)
    {
        Received.Set(zone, refCenterZone);
        return true;
    }

    public static bool InActiveArea(Vector3 zone, Vector3 refPoint)
    {
        Received.Set(zone, refPoint);
        return true;
    }

    public bool HaveInstanceInSector(Vector2s sector)
    {
        Received.Set(sector);
        return true;
    }
}

public class ZDOMan
{
    public HashSet<ZoneSystem.SectorIndex> m_visitedSectorIndices = new HashSet<ZoneSystem.SectorIndex>();
    public List<ZDO>[] m_objectsBySector;

    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        Received.Set(sector, distance, sectorObjects, distantSectorObjects);
    }

    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        Received.Set(sector, objects, visited);
    }

    public void FindDistantObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        Received.Set(sector, objects, visited);
    }
}

public class ItemDrop
{
    public class ItemData
    {
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool compact)
        {
            return string.Join(",", qualityLevel, crafting, worldLevel, stackOverride, compact);
        }
    }

    public static void SaveToZDO(ItemData item, ZDO zdo, int index) => Received.Set(item, zdo, index);

    public static void LoadFromZDO(ItemData item, ZDO zdo, int index) => Received.Set(item, zdo, index);

    public static void OnCreateNew(GameObject go, bool fromServer) => Received.Set(go, fromServer);

    public static void OnCreateNew(ItemDrop item, bool fromServer) => Received.Set(item, fromServer);
}

public class Terminal
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate object ConsoleEventFailable(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleCommand
    {
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat, bool isNetwork, bool onlyServer, bool isSecret, bool allowInDevBuild, bool remoteCommand, ConsoleOptionsFetcher optionsFetcher, bool alwaysRefreshTabOptions, bool onlyAdmin, bool isDedicated)
        {
            Received.Set(command, description, action, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, remoteCommand, optionsFetcher, alwaysRefreshTabOptions, onlyAdmin, isDedicated);
        }

        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat, bool isNetwork, bool onlyServer, bool isSecret, bool allowInDevBuild, bool remoteCommand, ConsoleOptionsFetcher optionsFetcher, bool alwaysRefreshTabOptions, bool onlyAdmin, bool isDedicated)
        {
            Received.Set(command, description, action, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, remoteCommand, optionsFetcher, alwaysRefreshTabOptions, onlyAdmin, isDedicated);
        }
    }

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context, string sender)
        {
            Received.Set(line, context, sender);
        }
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center,
    }

    public void ShowMessage(MessageType type, string text, int amount, Sprite icon, bool showPopup, bool fromServer)
    {
        Received.Set(type, text, amount, icon, showPopup, fromServer);
    }
}

public class Character
{
    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon, bool fromServer)
    {
        Received.Set(type, msg, amount, icon, fromServer);
    }
}

public class SEMan
{
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel, short variant)
    {
        Received.Set(nameHash, resetTime, itemLevel, skillLevel, variant);
        return null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime, int itemLevel, float skillLevel, short variant)
    {
        Received.Set(statusEffect, resetTime, itemLevel, skillLevel, variant);
        return statusEffect;
    }
}

public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, float delay)
    {
        Received.Set(basePos, baseRot, baseParent, scale, variant, delay);
        return new GameObject[0];
    }
}

public class Inventory
{
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool fromPickup)
    {
        // This always reports success and stores nothing, unlike the game, so the inventory stays
        // empty.
        Received.Set(item, amount, x, y, fromPickup);
        return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool worldLevel, bool pickedUp)
    {
        Received.Set(name, stack, quality, variant, crafterID, crafterName, worldLevel, pickedUp);
        return null;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool worldLevel, bool pickedUp, bool slotCheck)
    {
        Received.Set(name, stack, quality, variant, crafterID, crafterName, position, worldLevel, pickedUp, slotCheck);
        return null;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant, long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp, bool silent, bool slotCheck)
    {
        Received.Set(name, stack, durability, pos, equipped, quality, variant, crafterID, crafterName, customData, worldLevel, pickedUp, silent, slotCheck);
        return null;
    }

    public void Changed(bool save, bool silent) => Received.Set(save, silent);

    public void Load(ZPackage pkg) => Received.Set(pkg);

    public void Load(ZPackage pkg, bool merge) => Received.Set(pkg, merge);
}

public class Heightmap
{
    public enum Biome
    {
        None,
        Meadows,
    }

    public void Poke(int heightmapVersion, bool delayed) => Received.Set(heightmapVersion, delayed);
}

public class TerrainComp
{
    public void Save(bool force) => Received.Set(force);
}

public class WorldGenerator
{
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration, bool cache)
    {
        Received.Set(biome, wx, wy, preGeneration, cache);
        mask = default(Color);
        // This returns wx + wy and a default mask instead of computing terrain height;
        // preGeneration and cache are only recorded.
        return wx + wy;
    }
}

public class YesNoPopup
{
    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool closeOnYes, bool modal)
    {
        Received.Set(header, text, yesCallback, noCallback, closeOnYes, modal);
    }
}

public class Piece
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture,
        DeepNorth,
    }

    public void SetCreator(long uid, string creatorName) => Received.Set(uid, creatorName);
}

public class Player
{
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool fromServer)
    {
        Received.Set(piece, pos, rot, doAttack, fromServer);
        return true;
    }
}

public class VisEquipment
{
    public void AttachArmor(int itemHash, int variant, int layer) => Received.Set(itemHash, variant, layer);
}

public class Humanoid
{
    /// <summary>
    /// This is always true, unlike the game, which checks the inventory for items that cannot be
    /// teleported when checkInventory is set.
    /// </summary>
    public bool IsTeleportable(bool checkInventory)
    {
        Received.Set(checkInventory);
        return true;
    }
}

public class Container
{
    public void RPC_OpenResponse(long uid, bool granted) => Received.Set(uid, granted);

    public void RPC_TakeAllResponse(long uid, bool granted) => Received.Set(uid, granted);
}

public class Minimap
{
    public void RemovePinUnderPointer() => Received.Set();

    /// <summary>
    /// This has an empty body: no map action is taken and nothing is recorded in Received.
    /// </summary>
    public void OnMapMiddleClick(UIInputHandler handler)
    {
    }
}

public class PieceTable
{
    public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();
    public HashSet<Piece> m_availablePieces = new HashSet<Piece>();

    public void SetCategory(int index) => Received.Set(index);

    public void SetCategory(Piece.PieceCategory category) => Received.Set(category);
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
}

public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();

    float GetHoverOffset();
}

public class Attack
{
    public float GetAttackEitr() => 0f;

    public float GetAttackEitr(float skillFactor) => skillFactor;
}
