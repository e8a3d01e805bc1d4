/*
 * Loads the mod's asset bundle from the plugin assembly's folder and picks out the chaos and frost
 * prefabs by file-name suffix. It logs every asset name and whether each prefab was found. If the
 * file is missing or fails to load, an error is logged and Bundle and the prefabs stay null.
 */
using System.IO;
using UnityEngine;

namespace YAPYAPExpanded
{
    internal static class AssetLoader
    {
        internal static AssetBundle Bundle { get; private set; }
        internal static GameObject ChaosVisual { get; private set; }
        internal static GameObject FrostVisual { get; private set; }
        internal static string Directory { get { return Path.GetDirectoryName(typeof(YAPYAPExpanded.Plugin).Assembly.Location); } }
        /// <summary>
        /// Comes from RealityVisualAssets, not from the bundle.
        /// </summary>
        internal static GameObject RealityVisual { get { return RealityVisualAssets.Template; } }
        internal static void Load()
        {
            string path = Path.Combine(Directory, "yapyapexpanded");
            if (!File.Exists(path)) { Plugin.Log.LogError("AssetBundle not found: " + path); return; }

            Bundle = AssetBundle.LoadFromFile(path);
            if (Bundle == null) { Plugin.Log.LogError("AssetBundle.LoadFromFile returned null"); return; }
            Plugin.Log.LogInfo("AssetBundle loaded");

            string[] names = Bundle.GetAllAssetNames();
            foreach (string n in names) Plugin.Log.LogInfo("Asset: " + n);

            // Matching by ending, ignoring case, lets the prefab sit in any folder inside the
            // bundle.
            ChaosVisual = LoadPrefabByEnding(names, "/haos.prefab");
            FrostVisual = LoadPrefabByEnding(names, "/frost.prefab");

            Plugin.Log.LogInfo("Chaos visual: " + (ChaosVisual != null ? ChaosVisual.name : "NOT FOUND"));
            Plugin.Log.LogInfo("Frost visual: " + (FrostVisual != null ? FrostVisual.name : "NOT FOUND"));

        }

        /// <summary>
        /// Returns the first asset whose name ends with the suffix, or null if none does. It reads
        /// Bundle, so it only works once Load has set it.
        /// </summary>
        private static GameObject LoadPrefabByEnding(string[] names, string ending)
        {
            foreach (string n in names)
            if (n.EndsWith(ending, System.StringComparison.OrdinalIgnoreCase))
            return Bundle.LoadAsset<GameObject>(n);

            return null;
        }
    }
}
