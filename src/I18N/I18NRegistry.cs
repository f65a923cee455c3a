using System.Collections.Generic;
using BepInEx.Configuration;

namespace TelsaTor.I18N
{
    /// <summary>
    /// Binds every setting twice in the one config file, under its English and under its Chinese
    /// section, key and description, so the file holds both and the settings page can show either.
    /// The English entry is the one handed back; the two are kept equal.
    /// </summary>
    public sealed class I18NRegistry
    {
        public enum DisplayLanguage
        {
            English,
            中文
        }

        private readonly ConfigFile _config;

        public I18NRegistry(ConfigFile config)
        {
            _config = config;
        }

        public ConfigEntry<DisplayLanguage> LanguageEntry { get; private set; }

        public bool UseChinese => LanguageEntry != null && LanguageEntry.Value == DisplayLanguage.中文;

        /// <summary>
        /// Every English/Chinese pair with its order, the language pair first, for the switcher.
        /// </summary>
        internal List<(ConfigEntryBase En, ConfigEntryBase Zh, int Order)> Pairs { get; } = new List<(ConfigEntryBase En, ConfigEntryBase Zh, int Order)>();

        /// <summary>
        /// Its order is the highest, so the switch stands first on the settings page.
        /// </summary>
        public void BindLanguage(bool defaultChinese, string sectionEn, string sectionZh)
        {
            LanguageEntry = Bind(sectionEn, sectionZh, "Display Language", "显示语言",
                "Language of these settings.", "这些设置的显示语言。",
                defaultChinese ? DisplayLanguage.中文 : DisplayLanguage.English, order: int.MaxValue);
        }

        /// <summary>
        /// The Chinese entry takes the English one's value at bind time, so where the two lines of
        /// the file disagree the English line wins. Afterwards a change to either is copied to the
        /// other; SettingChanged is raised only on a real change, so the copy does not loop.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string sectionEn, string sectionZh, string keyEn, string keyZh,
            string descriptionEn, string descriptionZh, T defaultValue,
            AcceptableValueBase acceptableValues = null, int order = 0)
        {
            ConfigEntry<T> english = _config.Bind(sectionEn, keyEn, defaultValue, new ConfigDescription(descriptionEn, acceptableValues));
            ConfigEntry<T> chinese = _config.Bind(sectionZh, keyZh, defaultValue, new ConfigDescription(descriptionZh, acceptableValues));
            chinese.Value = english.Value;
            english.SettingChanged += (sender, args) => chinese.Value = english.Value;
            chinese.SettingChanged += (sender, args) => english.Value = chinese.Value;
            Pairs.Add((english, chinese, order));
            return english;
        }

        /// <summary>
        /// The two entries are not linked: each is pinned to its own value by a one-value list, so
        /// an old or edited value in the file is put back.
        /// </summary>
        public ConfigEntry<string> BindReadOnly(string sectionEn, string sectionZh, string keyEn, string keyZh,
            string valueEn, string valueZh, int order = 0)
        {
            ConfigEntry<string> english = _config.Bind(sectionEn, keyEn, valueEn,
                new ConfigDescription("Read-only.", new AcceptableValueList<string>(valueEn)));
            ConfigEntry<string> chinese = _config.Bind(sectionZh, keyZh, valueZh,
                new ConfigDescription("只读。", new AcceptableValueList<string>(valueZh)));
            Pairs.Add((english, chinese, order));
            return english;
        }
    }
}
