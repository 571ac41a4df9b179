// The level's data assets (items and the like), made by ScriptableObject.CreateInstance the first time a scene
// builder asks for one by name, as the project's asset files would hold them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Host
{
    public static class Data
    {
        private static readonly Dictionary<(Type, string), ScriptableObject> made = new Dictionary<(Type, string), ScriptableObject>();

        public static void Clear() => made.Clear();

        public static T Get<T>(string name, Action<T> init = null) where T : ScriptableObject
        {
            if (made.TryGetValue((typeof(T), name), out var found)) return (T)found;
            var asset = ScriptableObject.CreateInstance<T>();
            asset.name = name;
            made[(typeof(T), name)] = asset;
            init?.Invoke(asset);
            return asset;
        }

        public static Item Item(string title) => Get<Item>(title, i => i.Set("title", title));
    }
}
