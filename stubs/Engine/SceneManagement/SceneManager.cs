// Stand-in for the Unity engine (UnityEngine.SceneManagement): scenes (one loaded scene plus DontDestroyOnLoad).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal static readonly Scene DontDestroyOnLoad = new Scene { handle = -1, name = "DontDestroyOnLoad" };

        public int handle { get; internal set; }
        public string name { get; internal set; }
        public bool IsValid() => handle != 0;

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static Scene s_Active = new Scene { handle = 1, name = "SampleScene" };

        /// <summary>
        /// Unlike Unity, which returns whichever scene is actually active, this stub always gives
        /// the same fixed scene.
        /// </summary>
        public static Scene GetActiveScene() => s_Active;

        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.m_Scene = scene;
    }
}
