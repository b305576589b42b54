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
