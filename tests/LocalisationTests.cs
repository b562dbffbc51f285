/*
 * Checks text lookup: template text for a known key, the key itself when none exists, and game
 * text placed in Resources winning over the template.
 */
using System;
using System.IO;
using Template;
using Xunit;

namespace Tests
{
    public class LocalisationTests
    {
        [Fact]
        public void GameTextOverTemplateTextElseTheKey()
        {
            var template = Harness.Wake().AcquireManager<TemplateDataManager>();
            Assert.Equal("Close", template.ConvertLocalisationText("close"));
            Assert.Equal("missing", template.ConvertLocalisationText("missing"));

            string gameFile = Path.Combine(AppContext.BaseDirectory, "Resources", "data_game_localisation.json");
            // The file is written beside the program, where the Resources stub looks, before a new
            // Wake reads it, and deleted in finally so later tests don't see it.
            File.WriteAllText(gameFile, "{\"Map\":{\"close\":{\"en-gb\":\"Shut\"}}}");
            try
            {
                Assert.Equal("Shut", Harness.Wake().AcquireManager<TemplateDataManager>().ConvertLocalisationText("close"));
            }
            finally
            {
                File.Delete(gameFile);
            }
        }
    }
}
