// Stand-in for the Unity engine (UnityEngine): layer masks and the layer name table.
namespace UnityEngine
{
    public struct LayerMask
    {
        static readonly string[] s_Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < s_Names.Length ? s_Names[layer] : "";
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : System.Array.IndexOf(s_Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
