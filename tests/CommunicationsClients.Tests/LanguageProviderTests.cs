/*
 * Checks that SetLanguage switches Get between the English neutral texts and the 1031 German
 * satellite, and raises LanguageChanged.
 */
using CommunicationsClients.Language;
using Xunit;

namespace CommunicationsClients.Tests
{
    public class LanguageProviderTests
    {
        [Fact]
        public void SetLanguageSwitchesTheTextsAndTellsTheBindings()
        {
            var provider = new LanguageProvider();
            // The culture is shared by every provider, so it is set explicitly before the English
            // text is checked.
            provider.SetLanguage(provider.GetDefaultLanguage());
            Assert.Equal("Next", provider.Get(Phrases.general_next));

            bool changed = false;
            provider.LanguageChanged += (sender, e) => changed = true;
            Assert.Contains(1031, provider.Languages);
            provider.SetLanguage(1031);

            Assert.True(changed);
            Assert.Equal("Weiter", provider.Get(Phrases.general_next));
            // Get formats "boom" into the phrase's placeholder.
            Assert.Equal("Ein unerwarteter Fehler ist aufgetreten: boom", provider.Get(Phrases.error_unknown, "boom"));
        }
    }
}
