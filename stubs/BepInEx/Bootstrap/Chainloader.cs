// Replacement for BepInEx: the loader's table of loaded plug-ins.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
