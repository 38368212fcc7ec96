// Stand-in for the TxLib library (not served here): only the members this program calls.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;

namespace Unclassified.TxLib
{
    /// <summary>
    /// Translated texts read from TxLib dictionary files: a root element holding
    /// &lt;culture name="en"&gt; elements, each holding &lt;text key="..."&gt;text&lt;/text&gt; entries.
    /// The chosen culture applies to every thread. All members are thread-safe.
    /// </summary>
    public static class Tx
    {
        private const string FallbackCulture = "en";

        private static readonly object syncRoot = new object();

        /// <summary>
        /// Texts by culture name, then by key.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> languages =
            new Dictionary<string, Dictionary<string, string>>();

        private static string currentCulture = FallbackCulture;

        /// <summary>
        /// Adds the dictionary stored as the named manifest resource of the calling assembly, e.g.
        /// "WindowTop.languages.txd". A missing resource adds nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadFromEmbeddedResource(string name)
        {
            var assembly = Assembly.GetCallingAssembly();

            using (var stream = assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                    return;

                Load(stream);
            }
        }

        /// <summary>
        /// Chooses the culture T uses on every thread, e.g. "en", "de" or "pt-BR".
        /// </summary>
        public static void SetCulture(string culture)
        {
            lock (syncRoot)
            {
                currentCulture = culture;
            }
        }

        /// <summary>
        /// The key's text in the chosen culture, else its English text, else the key itself.
        /// </summary>
        public static string T(string key)
        {
            lock (syncRoot)
            {
                if (TryGetText(currentCulture, key, out var text) || TryGetText(FallbackCulture, key, out text))
                    return text;

                return key;
            }
        }

        private static bool TryGetText(string culture, string key, out string text)
        {
            text = null;

            return languages.TryGetValue(culture, out var texts) && texts.TryGetValue(key, out text);
        }

        private static void Load(Stream stream)
        {
            var document = new XmlDocument();
            document.Load(stream);

            lock (syncRoot)
            {
                foreach (XmlElement cultureElement in document.DocumentElement.SelectNodes("culture[@name]"))
                {
                    var texts = new Dictionary<string, string>();
                    languages[cultureElement.GetAttribute("name")] = texts;

                    foreach (XmlElement textElement in cultureElement.SelectNodes("text[@key]"))
                        texts.TryAdd(textElement.GetAttribute("key"), textElement.InnerText);
                }
            }
        }
    }
}
