// Stand-in for I2 Localization: sources keep terms per language; a translation is looked up in the current language.
using System.Collections.Generic;
using UnityEngine;

namespace I2.Loc
{
    public class LanguageSourceData
    {
        // term -> language -> translation
        public readonly Dictionary<string, Dictionary<string, string>> Terms = new Dictionary<string, Dictionary<string, string>>();
    }

    public struct LocalizedString
    {
        public string mTerm;

        public static implicit operator string(LocalizedString s) => LocalizationManager.GetTranslation(s.mTerm);
        public static implicit operator LocalizedString(string term) => new LocalizedString { mTerm = term };
    }

    public static class LocalizationManager
    {
        public static List<LanguageSourceData> Sources = new List<LanguageSourceData> { new LanguageSourceData() };
        public static string CurrentLanguage = "English";

        public static string GetTranslation(string Term, bool FixForRTL = true, int maxLineLengthForRTL = 0, bool ignoreRTLnumbers = true,
            bool applyParameters = false, GameObject localParametersRoot = null, string overrideLanguage = null, bool allowLocalizedParameters = true)
        {
            foreach (LanguageSourceData source in Sources)
                if (Term != null && source.Terms.TryGetValue(Term, out Dictionary<string, string> languages) && languages.TryGetValue(overrideLanguage ?? CurrentLanguage, out string translation))
                    return translation;
            return null;
        }
    }
}
