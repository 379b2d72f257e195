using System;
using System.Globalization;

namespace CommunicationsClients.Language
{
    /// <summary>
    /// Supplies the texts of the Phrases in the current language. The texts are the string
    /// resources of Properties/Resources, named like the phrases: English is the neutral language,
    /// German (1031) a satellite.
    /// </summary>
    internal class LanguageProvider
    {
        /// <summary>
        /// Raised after SetLanguage, so that every I18N binding refreshes its text.
        /// </summary>
        internal event EventHandler LanguageChanged;

        /// <summary>
        /// The LCIDs of the languages that have texts.
        /// </summary>
        internal int[] Languages { get; } = { 1033, 1031 };

        internal int GetDefaultLanguage()
        {
            return 1033;
        }

        internal void SetLanguage(int lcid)
        {
            Properties.Resources.Culture = CultureInfo.GetCultureInfo(lcid);
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The phrase's text in the current language, with args formatted into its placeholders.
        /// </summary>
        internal string Get(Phrases phrase, params object[] args)
        {
            string text = Properties.Resources.ResourceManager.GetString(phrase.ToString(), Properties.Resources.Culture);
            return string.Format(text, args);
        }
    }
}
