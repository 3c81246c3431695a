using System.Globalization;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using System.Threading;
using ReSI_Resources.Properties;
using WPFLocalizeExtension.Engine;
using Xunit;

namespace ReSI.Tests
{
    public class ResourcesTests
    {
        [Theory]
        [InlineData("de-DE", "Ja", "Falsches Passwort")]
        [InlineData("en-US", "Yes", "Wrong password")]
        public void The_texts_are_read_in_the_language_the_program_starts_with(string culture, string yes, string wrongPassword)
        {
            var before = Thread.CurrentThread.CurrentUICulture;
            try
            {
                LocalizeDictionary.Instance.Culture = new CultureInfo(culture);

                Assert.Equal(yes, Resources._Yes);
                Assert.Equal(wrongPassword, Resources.WrongPassword);
            }
            finally
            {
                LocalizeDictionary.Instance.Culture = before;
            }
        }

        [Fact]
        public void Every_german_text_has_the_placeholders_of_the_english_one()
        {
            var english = Resources.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, false).Cast<System.Collections.DictionaryEntry>();
            var german = Resources.ResourceManager.GetResourceSet(new CultureInfo("de"), true, false);

            foreach (var entry in english)
            {
                var translated = german.GetString((string)entry.Key);
                Assert.NotNull(translated);
                Assert.Equal(Placeholders((string)entry.Value), Placeholders(translated));
            }
        }

        private static string[] Placeholders(string text) => Regex.Matches(text, @"\{\d+\}").Cast<Match>().Select(m => m.Value).Distinct().OrderBy(p => p).ToArray();
    }
}
