using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace TelsaTor.I18N
{
    /// <summary>
    /// Makes REPOConfig's settings page show this plugin's entries in the display language only.
    /// REPOConfig gathers the entries each time its menu opens, so a language switch shows the
    /// next time the menu is opened.
    /// </summary>
    public sealed class I18NSwitcher
    {
        /// <summary>
        /// Harmony postfixes are static, so the hook reaches the switcher that installed it here.
        /// </summary>
        private static I18NSwitcher _installed;

        private readonly I18NRegistry _registry;
        private readonly Harmony _harmony;
        private readonly string _pluginName;
        private readonly ManualLogSource _logger;

        public I18NSwitcher(I18NRegistry registry, Harmony harmony, string pluginName, ManualLogSource logger)
        {
            _registry = registry;
            _harmony = harmony;
            _pluginName = pluginName;
            _logger = logger;
        }

        /// <summary>
        /// REPOConfig is another mod and may be absent; then the hook is skipped.
        /// </summary>
        public void InstallRepoConfigHook()
        {
            Type configMenu = AccessTools.TypeByName("REPOConfig.ConfigMenu");
            if (configMenu == null)
            {
                _logger.LogInfo("REPOConfig not found, its settings page is left as it is.");
                return;
            }

            _installed = this;
            _harmony.Patch(
                AccessTools.Method(configMenu, "GetModConfigEntries"),
                postfix: new HarmonyMethod(typeof(I18NSwitcher), nameof(GetModConfigEntriesPostfix)));
        }

        /// <summary>
        /// Replaces this plugin's entries with those of the display language in force, by section,
        /// then higher order first.
        /// </summary>
        private static void GetModConfigEntriesPostfix(Dictionary<string, ConfigEntryBase[]> __result)
        {
            I18NSwitcher switcher = _installed;
            if (__result == null || switcher == null || !__result.ContainsKey(switcher._pluginName))
            {
                return;
            }

            bool chinese = switcher._registry.UseChinese;
            __result[switcher._pluginName] = switcher._registry.Pairs
                .Select(pair => (Entry: chinese ? pair.Zh : pair.En, pair.Order))
                .OrderBy(item => item.Entry.Definition.Section, StringComparer.Ordinal)
                .ThenByDescending(item => item.Order)
                .Select(item => item.Entry)
                .ToArray();
        }
    }
}
