/*
 * Checks, for each resource set of the server assembly, that every English string has a non-empty
 * Hebrew translation with the same placeholders. For Properties.Resources it also checks that
 * FlowDirection flips for Hebrew.
 */
using System.Collections;
using System.Globalization;
using System.Resources;
using SMSFromPC_Server;
using Xunit;

namespace Tests
{
    public class ResourcesTests
    {
        [Theory]
        [InlineData("App_Res")]
        [InlineData("MainWindow_Res")]
        [InlineData("ConversationWindow_Res")]
        [InlineData("ToastWindow_Res")]
        [InlineData("Properties.Resources")]
        public void EveryStringHasAHebrewValueWithTheSamePlaceholders(string resources)
        {
            // Base names are namespace-qualified, as in "SMSFromPC_Server.App_Res"; AppInfo only
            // serves to find the assembly.
            var manager = new ResourceManager("SMSFromPC_Server." + resources, typeof(AppInfo).Assembly);
            CultureInfo hebrew = new CultureInfo("he");
            // tryParents is false, so only the neutral resources are enumerated.
            foreach (DictionaryEntry entry in manager.GetResourceSet(CultureInfo.InvariantCulture, true, false))
            {
                string english = entry.Value as string;
                // Non-string resources are skipped.
                if (english == null) continue;
                // Without parent fallback, a missing Hebrew key yields null rather than the
                // English text, so the next assertion fails on it.
                string translated = manager.GetResourceSet(hebrew, true, false).GetString((string)entry.Key);
                Assert.False(string.IsNullOrEmpty(translated), resources + "." + entry.Key);
                // Presence must agree both ways: a translation that drops or adds "{0}" fails.
                foreach (string placeholder in new[] { "{0}", "{1}", "{VersionTag}" })
                    Assert.Equal(english.Contains(placeholder), translated.Contains(placeholder));
            }
            if (resources == "Properties.Resources")
            {
                Assert.Equal("LeftToRight", manager.GetString("FlowDirection", CultureInfo.InvariantCulture));
                Assert.Equal("RightToLeft", manager.GetString("FlowDirection", hebrew));
            }
        }
    }
}
