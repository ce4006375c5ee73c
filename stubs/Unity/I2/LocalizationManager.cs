// Stand-in for I2 Localization: sources keep terms per language; a translation is looked up in the current language, and a CSV's rows merge into a source.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace I2.Loc
{
    public enum eSpreadsheetUpdateMode { None, Replace, Merge, AddNewTerms }

    /// <summary>
    /// Terms here are a term to language to text dictionary; I2's LanguageSourceData keeps a list
    /// of TermData and a separate list of languages with their codes.
    /// </summary>
    public class LanguageSourceData
    {
        // term -> language -> translation
        public readonly Dictionary<string, Dictionary<string, string>> Terms = new Dictionary<string, Dictionary<string, string>>();

        // The first row names the columns: Key, then optional Type and Desc, then one column a language ("English [en]").
        public string Import_CSV(string Category, string CSVstring, eSpreadsheetUpdateMode UpdateMode = eSpreadsheetUpdateMode.Replace, char Separator = ',')
        {
            List<List<string>> rows = ReadCSV(CSVstring, Separator);
            if (rows.Count == 0) return "CSV file is empty";
            List<string> header = rows[0];
            if (UpdateMode == eSpreadsheetUpdateMode.Replace) Terms.Clear();
            foreach (List<string> row in rows.Skip(1).Where(r => r.Count > 0 && r[0] != ""))
            {
                string term = string.IsNullOrEmpty(Category) ? row[0] : Category + "/" + row[0];
                if (UpdateMode == eSpreadsheetUpdateMode.AddNewTerms && Terms.ContainsKey(term)) continue;
                if (!Terms.TryGetValue(term, out Dictionary<string, string> languages)) Terms[term] = languages = new Dictionary<string, string>();
                for (int column = 1; column < header.Count && column < row.Count; column++)
                {
                    if (header[column] == "Type" || header[column] == "Desc") continue;
                    // The language code in brackets is cut off and only the name kept, while I2
                    // records each column's language with its code.
                    languages[header[column].Split(" [")[0]] = row[column];
                }
            }
            return string.Empty;
        }

        private static List<List<string>> ReadCSV(string text, char separator)
        {
            List<List<string>> rows = new List<List<string>>();
            List<string> row = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c != '"') field.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]);
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == separator)
                {
                    row.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\n' || c == '\r')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(field.ToString());
                    field.Clear();
                    rows.Add(row);
                    row = new List<string>();
                }
                else field.Append(c);
            }
            if (field.Length > 0 || row.Count > 0)
            {
                row.Add(field.ToString());
                rows.Add(row);
            }
            return rows;
        }
    }

    public struct LocalizedString
    {
        public string mTerm;

        public static implicit operator string(LocalizedString s) => LocalizationManager.GetTranslation(s.mTerm);
        public static implicit operator LocalizedString(string term) => new LocalizedString { mTerm = term };
        public override string ToString() => this;
    }

    public static class LocalizationManager
    {
        public delegate void OnLocalizeCallback();

        public static event OnLocalizeCallback OnLocalizeEvent;
        public static List<LanguageSourceData> Sources = new List<LanguageSourceData>();
        private static string currentLanguage = "English";

        // Changing the language localizes everything again.
        public static string CurrentLanguage
        {
            get => currentLanguage;
            set
            {
                currentLanguage = value;
                LocalizeAll(true);
            }
        }

        // The terms of a category (the part of a term before its last '/'); all terms without one.
        public static List<string> GetTermsList(string Category = null) =>
            Sources.SelectMany(s => s.Terms.Keys).Where(t => Category == null || (t.LastIndexOf('/') >= 0 && t.Substring(0, t.LastIndexOf('/')) == Category)).Distinct().ToList();

        public static void UpdateSources()
        {
            // Only makes sure one empty source exists; I2's UpdateSources registers the language
            // sources found in the game's resources and scenes.
            if (Sources.Count == 0) Sources.Add(new LanguageSourceData());
        }

        // Localized components refresh their text (the stand-in keeps none), then the listeners hear of it.
        public static void LocalizeAll(bool Force = false) => OnLocalizeEvent?.Invoke();

        public static string GetTermTranslation(string Term) => GetTranslation(Term);

        // Fills each {[name]} in the text with its value.
        public static void ApplyLocalizationParams(ref string translation, Dictionary<string, object> parameters, bool allowLocalizedParameters = true)
        {
            foreach (KeyValuePair<string, object> parameter in parameters)
                translation = translation?.Replace("{[" + parameter.Key + "]}", parameter.Value?.ToString());
        }

        // A term with no translation in the current language reads as the term itself.
        public static string GetTranslation(string Term, bool FixForRTL = true, int maxLineLengthForRTL = 0, bool ignoreRTLnumbers = true,
            bool applyParameters = false, GameObject localParametersRoot = null, string overrideLanguage = null, bool allowLocalizedParameters = true)
        {
            // The right-to-left and parameter arguments are ignored here; I2 can fix right-to-left
            // text and fill parameters when they are asked for.
            foreach (LanguageSourceData source in Sources)
                if (Term != null && source.Terms.TryGetValue(Term, out Dictionary<string, string> languages) && languages.TryGetValue(overrideLanguage ?? CurrentLanguage, out string translation))
                    return translation;
            return Term;
        }
    }
}
