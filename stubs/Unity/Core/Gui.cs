// Stand-in for Unity's immediate-mode GUI: nothing is drawn (OnGUI is not called by the stand-in loop).
namespace UnityEngine
{
    public static class GUI
    {
        public static void Label(Rect position, string text) { }
    }
}
