using System;
using System.Collections.Generic;
using System.IO;

namespace CommonLogic.Components
{
    /// <summary>Translations: setParameters(language, language folder) loads "key=text" lines of
    /// &lt;folder&gt;/&lt;language&gt;.lng; GetTrad gives the text of a key, or the key itself when none.</summary>
    public static partial class Translator
    {
        public static string lang = "english";
        private static Dictionary<string, string> table = new Dictionary<string, string>();

        public static void setParameters(string language, string parameter)
        {
            lang = string.IsNullOrEmpty(language) ? "english" : language.ToLowerInvariant();
            Dictionary<string, string> loaded = new Dictionary<string, string>();
            try
            {
                string file = Path.Combine(parameter ?? string.Empty, lang + ".lng");
                if (File.Exists(file))
                {
                    foreach (string line in File.ReadAllLines(file))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0)
                            loaded[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Replace("\\n", "\n");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.error("Translator: " + ex.Message);
            }
            table = loaded;
        }

        public static string GetTrad(string key)
        {
            string text;
            if (key != null && table.TryGetValue(key, out text))
                return text;
            return key;
        }
    }
}
