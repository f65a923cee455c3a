// Stand-in for Unity's Localization package (Unity.Localization.dll), which is not served by any
// registry: the selected locale and its code, which the plugin reads by name.
namespace UnityEngine.Localization
{
    public class Locale
    {
        public LocaleIdentifier Identifier { get; set; }
    }

    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code)
        {
            Code = code;
        }

        public string Code { get; }
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        public static Locale SelectedLocale { get; set; }
    }
}
