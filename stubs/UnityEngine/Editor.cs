// Stand-in for UnityEditor as the game names it, written from the game's calls: the editor-only tools
// (SantaHatAuthoring) import the namespace. A player has no asset database, so nothing loads from one.
namespace UnityEditor
{
    public static class AssetDatabase
    {
        public static T LoadAssetAtPath<T>(string assetPath) where T : UnityEngine.Object => null;
    }
}
