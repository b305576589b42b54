// Stand-in for the game's framework: singletons. A plain replacement, not the real thing.
using UnityEngine;

namespace ColossalFramework
{
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        static T sInstance;

        // The one object of exactly type T, made on first use.
        public static T instance
        {
            get
            {
                if (sInstance == null)
                {
                    sInstance = Scene.FindExact<T>();
                    if (sInstance == null) sInstance = new GameObject(typeof(T).Name).AddComponent<T>();
                }
                return sInstance;
            }
        }
    }
}

namespace ColossalFramework.Plugins
{
    public class PluginManager
    {
        public enum MessageType { Error, Warning, Message }
    }
}

namespace ColossalFramework.Globalization
{
    // The game's texts by id (and key), as the loaded locale holds them.
    public class Locale
    {
        static readonly System.Collections.Generic.Dictionary<string, string> texts = new System.Collections.Generic.Dictionary<string, string>();

        public static void Set(string id, string key, string text) { texts[id + "|" + key] = text; }
        public static string Get(string id) { return GetUnchecked(id, null); }

        // A missing text reads as its id (and key), as an unlocalised one would.
        public static string GetUnchecked(string id, string key)
        {
            return texts.TryGetValue(id + "|" + key, out string text) ? text : key == null ? id : id + "[" + key + "]";
        }
    }
}

// Namespaces that the add-ons import without using anything from them.
namespace ColossalFramework.IO { internal static class Namespace { } }
namespace ColossalFramework.Steamworks { internal static class Namespace { } }
namespace ColossalFramework.Threading { internal static class Namespace { } }
namespace ColossalFramework.PlatformServices { internal static class Namespace { } }
