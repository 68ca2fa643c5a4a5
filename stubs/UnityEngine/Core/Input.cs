// Stand-in for Unity's Input: the console host has no keyboard or mouse, so nothing is ever pressed.
namespace UnityEngine
{
    public enum KeyCode
    {
        Escape = 27, Space = 32
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetMouseButtonDown(int button) => false;
    }
}
