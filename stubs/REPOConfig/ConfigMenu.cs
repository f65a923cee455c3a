// Stand-in for REPOConfig, a separate mod that lists every plugin's settings on a page of the
// game's menu, which is not served by any registry: only how it gathers those entries.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace REPOConfig
{
    public static class ConfigMenu
    {
        /// <summary>
        /// Called each time the menu opens: every loaded plugin's name to its config entries.
        /// </summary>
        private static Dictionary<string, ConfigEntryBase[]> GetModConfigEntries()
        {
            Dictionary<string, ConfigEntryBase[]> entries = new Dictionary<string, ConfigEntryBase[]>();
            foreach (BepInEx.PluginInfo info in Chainloader.PluginInfos.Values.Where(info => info.Instance != null))
            {
                entries[info.Metadata.Name] = info.Instance.Config.ToArray();
            }
            return entries;
        }
    }
}
