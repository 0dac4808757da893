// Part of the stand-in for the Unity engine: Resources. The game's art, sounds and shaders are not shipped, so nothing
// loads (null, as the game's own null paths expect); built-in resources are blank placeholders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;

        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            var request = new ResourceRequest();
            request.Complete();
            return request;
        }

        public static T[] LoadAll<T>(string path) where T : Object => Array.Empty<T>();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var blank = (T)Activator.CreateInstance(typeof(T), true);
            blank.name = path;
            return blank;
        }

        public static void UnloadAsset(Object assetToUnload) { }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Object.AllLive()) if (o is T t) found.Add(t);
            return found.ToArray();
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset => null;
    }

    public class TextAsset : Object
    {
        public TextAsset() : this("") { }
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }
}
