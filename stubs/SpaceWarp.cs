// Stand-in for the SpaceWarp modding library: its asset lookup and its Transform search helpers.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SpaceWarp.API.Assets
{
    public static class AssetManager
    {
        /// <summary>No art ships with the stand-in, so every asset is a blank placeholder.</summary>
        public static T GetAsset<T>(string path) where T : Object, new() { return new T(); }
    }
}

namespace SpaceWarp.API.Game.Extensions
{
    public static class TransformExtensions
    {
        /// <summary>The first descendant with this name, depth first, or null.</summary>
        public static Transform FindChildRecursive(this Transform transform, string name)
        {
            return transform.FindChildren(name, true)?.First();
        }

        /// <summary>The children (or, recursive, all descendants) with this name, or null when none has it.</summary>
        public static IEnumerable<Transform> FindChildren(this Transform transform, string name, bool recursive)
        {
            var found = new List<Transform>();
            for (int i = 0; i < transform.childCount; i++)
            {
                var child = transform.GetChild(i);
                if (child.gameObject.name == name) found.Add(child);
                if (recursive) found.AddRange(child.FindChildren(name, true) ?? Enumerable.Empty<Transform>());
            }
            return found.Count > 0 ? found : null;
        }
    }
}
