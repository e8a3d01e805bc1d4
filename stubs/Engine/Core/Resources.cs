// Stand-in for the Unity engine (UnityEngine): loaded-object queries.
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live(typeof(T), true).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live(type, true).ToArray();
    }
}
