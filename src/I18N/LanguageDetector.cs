/*
 * Decides whether Chinese should be the default display language. It first reads the game's locale
 * code through reflection: the game's own LocalizationManager active locale comes first, then
 * Unity Localization's LocalizationSettings.SelectedLocale. If that gives no Chinese answer, it
 * scans the loaded BepInEx plugins for keyword or GUID matches. The Unity Localization lookups are
 * resolved once and cached in static fields, and ReadLocaleCode reuses them. Every reflection
 * failure is caught and turned into null or false, so callers never see an exception.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace TelsaTor.I18N
{
    internal static class LanguageDetector
    {
        private const string ChineseLocaleCodePrefix = "zh";

        /// <summary>
        /// Set before the lookup runs, so the Unity Localization types are searched at most once
        /// per process, even when the lookup fails or throws. The four fields below keep whatever
        /// it found, or null.
        /// </summary>
        private static bool _reflectionResolved;
        private static Type _localizationSettingsType;
        private static PropertyInfo _selectedLocaleProp;
        private static PropertyInfo _localeIdentifierProp;
        private static PropertyInfo _identifierCodeProp;

        /// <summary>
        /// A Chinese game locale wins immediately. A non-Chinese or unreadable locale does not
        /// return false here; it falls through to the plugin scan, so a Chinese-translation plugin
        /// can still make Chinese the default.
        /// </summary>
        public static bool DetectDefault()
        {
            // 优先看游戏内置语言设置
            if (DetectFromGameLocale())
            {
                return true;
            }
            // 回退到 BepInEx 插件关键词
            return DetectDefault(
                DefaultChineseKeywords,
                DefaultChineseEnvironmentPluginGuids);
        }

        /// <summary>
        /// 判断游戏内置语言设置是否为中文（zh-* locale code）。
        /// </summary>
        public static bool IsGameLocaleChinese()
        {
            return DetectFromGameLocale();
        }

        /// <summary>
        /// 读取游戏内置语言当前 locale 代码。
        /// 主来源为 LocalizationManager.ActiveLocale；
        /// 最终兜底读取 UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale（通过反射）。
        /// </summary>
        public static bool TryReadGameLocaleCode(out string code)
        {
            code = null;
            try
            {
                // The game's own manager is asked first. A null or empty result moves on to Unity
                // Localization's selected locale, and only a non-empty code counts as success.
                code = TryReadGameActiveLocaleCode();
                if (!string.IsNullOrEmpty(code))
                {
                    return true;
                }

                code = TryReadSelectedLocaleCode();
                return !string.IsNullOrEmpty(code);
            }
            catch
            {
                code = null;
                return false;
            }
        }

        /// <summary>
        /// Ordinal, case-insensitive prefix test, so "zh", "zh-CN" and "ZH-Hant" count as Chinese,
        /// while "en-US", null and "" do not.
        /// </summary>
        public static bool IsChineseCode(string code)
        {
            return !string.IsNullOrEmpty(code) &&
                   code.StartsWith(ChineseLocaleCodePrefix, StringComparison.OrdinalIgnoreCase);
        }

        private static bool DetectFromGameLocale()
        {
            return TryReadGameLocaleCode(out var code) && IsChineseCode(code);
        }

        /// <summary>
        /// 通过反射读取游戏内置的 LocalizationManager.ActiveLocale.LocaleReference 的当前生效语言代码。
        /// </summary>
        private static string TryReadGameActiveLocaleCode()
        {
            try
            {
                // The name is assembly-qualified, so this resolves only when Assembly-CSharp is
                // loaded. Otherwise GetType returns null and the method returns null without
                // throwing.
                var managerType = Type.GetType("LocalizationManager, Assembly-CSharp");
                if (managerType == null) return null;

                // The manager is reached through its public static instance field, so a null
                // singleton gives null here, and a caller can try again later.
                var instanceField = managerType.GetField(
                    "instance", BindingFlags.Public | BindingFlags.Static);
                var manager = instanceField?.GetValue(null);
                if (manager == null) return null;

                var activeLocaleField = managerType.GetField("ActiveLocale");
                var activeLocale = activeLocaleField?.GetValue(manager);
                if (activeLocale == null) return null;

                var localeRefField = activeLocale.GetType().GetField("LocaleReference");
                var localeRef = localeRefField?.GetValue(activeLocale);
                return ReadLocaleCode(localeRef);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 通过反射访问 Unity Localization 的 LocalizationSettings.SelectedLocale，作为兜底方案。
        /// </summary>
        private static string TryReadSelectedLocaleCode()
        {
            try
            {
                // The cache is resolved on first use. SelectedLocale is a static property, so it
                // is read with a null target.
                ResolveReflectionCache();
                if (_localizationSettingsType == null || _selectedLocaleProp == null)
                {
                    return null;
                }
                var locale = _selectedLocaleProp.GetValue(null, null);
                return ReadLocaleCode(locale);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the Identifier and Code properties cached by ResolveReflectionCache. Until that has
        /// run, or when they were not found, it looks them up on the locale's own type.
        /// </summary>
        private static string ReadLocaleCode(object locale)
        {
            if (locale == null) return null;
            try
            {
                // An Identifier that is null, or a Code that is missing or not a string, gives
                // null. Any exception thrown by reflection also ends in null.
                var identifier = (_localeIdentifierProp ?? locale.GetType().GetProperty("Identifier"))?.GetValue(locale, null);
                if (identifier == null) return null;
                return (_identifierCodeProp ?? identifier.GetType().GetProperty("Code"))?.GetValue(identifier, null) as string;
            }
            catch
            {
                return null;
            }
        }

        private static void ResolveReflectionCache()
        {
            if (_reflectionResolved) return;
            _reflectionResolved = true;

            try
            {
                _localizationSettingsType = Type.GetType(
                    "UnityEngine.Localization.Settings.LocalizationSettings, Unity.Localization");
                if (_localizationSettingsType != null)
                {
                    _selectedLocaleProp = _localizationSettingsType.GetProperty("SelectedLocale");
                    if (_selectedLocaleProp != null)
                    {
                        // Identifier and Code are taken from the declared property types, so
                        // ReadLocaleCode can skip per-call lookups for locales of exactly those
                        // types.
                        _localeIdentifierProp = _selectedLocaleProp.PropertyType?.GetProperty("Identifier");
                        _identifierCodeProp = _localeIdentifierProp?.PropertyType?.GetProperty("Code");
                    }
                }
            }
            catch
            {
                // A failed lookup clears the entry points so that TryReadSelectedLocaleCode
                // returns null. The flag stays set, so no retry happens.
                _localizationSettingsType = null;
                _selectedLocaleProp = null;
            }
        }

        public static bool DetectDefault(IEnumerable<string> chineseKeywords, IEnumerable<string> chineseEnvironmentPluginGuids)
        {
            // ToFilteredArray drops null and empty entries and returns null when nothing is left.
            // Null, empty or all-blank arguments therefore fall back to the built-in lists.
            string[] keywords = ToFilteredArray(chineseKeywords) ?? DefaultChineseKeywords;
            string[] plugins = ToFilteredArray(chineseEnvironmentPluginGuids) ?? DefaultChineseEnvironmentPluginGuids;

            try
            {
                // Each loaded plugin is checked by its GUID key and its metadata name. A keyword
                // found as a case-insensitive substring of either ends the scan with true, and so
                // does a GUID equal to one in the list. For example, a plugin named "X 汉化" matches
                // the keyword 汉化.
                foreach (var entry in Chainloader.PluginInfos)
                {
                    // Null GUIDs or names become empty strings so IndexOf can run on them; a
                    // non-empty keyword never matches an empty string.
                    string guid = entry.Key ?? string.Empty;
                    string name = entry.Value?.Metadata?.Name ?? string.Empty;

                    for (int i = 0; i < keywords.Length; i++)
                    {
                        string keyword = keywords[i];
                        if (guid.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }

                    for (int j = 0; j < plugins.Length; j++)
                    {
                        if (string.Equals(guid, plugins[j], StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // no-op
            }

            return false;
        }

        private static string[] ToFilteredArray(IEnumerable<string> source)
        {
            if (source == null)
            {
                return null;
            }

            var list = new List<string>();
            foreach (string value in source)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    list.Add(value);
                }
            }

            return list.Count == 0 ? null : list.ToArray();
        }

        public static readonly string[] DefaultChineseKeywords =
        {
            "chinese",
            "简体",
            "繁體",
            "繁体",
            "汉化",
            "中文"
        };

        /// <summary>
        /// These are compared as whole GUIDs, ignoring case, not as substrings like the keywords
        /// above.
        /// </summary>
        public static readonly string[] DefaultChineseEnvironmentPluginGuids =
        {
            "gravydevsupreme.xunity.autotranslator"
        };
    }
}
