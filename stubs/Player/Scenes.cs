// The Player's scene table: what each scene the game loads contains, since the scenes themselves are not in
// the repository. "--scene TypeName" instead hosts one MonoBehaviour of the game on a fresh GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Player
{
    public static class Scenes
    {
        public const string Default = "MainMenu";

        /// <summary>The scenes in the build settings, by index.</summary>
        public static readonly string[] BuildIndex = { "MainMenu", "World" };

        private static readonly Dictionary<string, Action> Table = new Dictionary<string, Action>
        {
            { "MainMenu", () => { } },
            { "World", () => { } },
        };

        public static void Build(string name, int index)
        {
            if (name == null && index >= 0 && index < BuildIndex.Length) name = BuildIndex[index];
            if (name != null && Table.TryGetValue(name, out Action build)) { build(); return; }
            Type type = name == null ? null : Player.Game.GetTypes().FirstOrDefault(t => t.Name == name && typeof(MonoBehaviour).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null)
            {
                Debug.LogError("Scene '" + (name ?? index.ToString()) + "' is not in the Player's scene table.");
                return;
            }
            Host(type);
        }

        /// <summary>A tool scene: the MonoBehaviour on a fresh GameObject named after it.</summary>
        public static MonoBehaviour Host(Type type)
        {
            GameObject go = new GameObject(type.Name);
            return (MonoBehaviour)go.AddComponent(type);
        }
    }
}
