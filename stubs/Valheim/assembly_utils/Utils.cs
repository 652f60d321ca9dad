// Stand-in for Valheim 1.0's assembly_utils.dll and the Unity types that the game's signatures name: only the 1.0
// members that the patcher looks for (shared/game-shapes.md), with plain bodies. Not the game.
namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;
    }

    public class GameObject
    {
    }

    public class Transform
    {
    }

    public class Sprite
    {
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public struct Vector2s
{
    public short x;
    public short y;

    public Vector2s(short x, short y)
    {
        this.x = x;
        this.y = y;
    }
}

public static class StringExtensionMethods
{
    // The hash starts from the flag, so a caller can tell which value arrived.
    public static int GetStableHashCode(this string str, bool restrictToAscii)
    {
        int hash = restrictToAscii ? 1 : 0;
        foreach (char c in str)
            hash = hash * 31 + c;
        return hash;
    }
}

public class ZInput
{
    public static UnityEngine.Vector3 pointerPosition => new UnityEngine.Vector3(1f, 2f, 0f);
}
