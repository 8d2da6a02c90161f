/*
 * Checks that LocalizationHelper switches its UI texts and formatted messages with the chosen
 * language, falls back to English for unknown codes, and reads a saved language back at startup.
 * Both tests change process-wide language state, so the second one restores the settings file and
 * resets to English when it finishes.
 */
namespace MapPhotoExplorer.Tests;

public class LocalizationHelperTests
{
    [Fact]
    public void Texts_FollowTheChosenLanguage_AndUnsupportedCodesFallBackToEnglish()
    {
        LocalizationHelper.SetLanguage("ja");
        Assert.Equal("貼り付け", LocalizationHelper.UI.Paste);
        Assert.Equal("全 12 ファイル（GPS あり 3）", LocalizationHelper.FormatFileCount(12, 3));

        LocalizationHelper.SetLanguage("en");
        Assert.Equal("Paste", LocalizationHelper.UI.Paste);
        Assert.Equal("Total files", LocalizationHelper.UI.TotalFiles);
        Assert.Equal("Total 12 files (3 with GPS)", LocalizationHelper.FormatFileCount(12, 3));
        Assert.Equal("Path not found: C:\\x", LocalizationHelper.ErrorMessages.PathNotFound("C:\\x"));

        // An unrecognised code such as "xx" must leave CurrentLanguage at "en" rather than at the
        // requested code.
        LocalizationHelper.SetLanguage("xx");
        Assert.Equal("en", LocalizationHelper.CurrentLanguage);
        Assert.Equal("Paste", LocalizationHelper.UI.Paste);

        // A language without its own resx reads the neutral (English) file.
        LocalizationHelper.SetLanguage("de");
        Assert.Equal("Paste", LocalizationHelper.UI.Paste);
    }

    [Fact]
    public void SavedLanguage_IsReadBackAtStartup()
    {
        // The settings file is the real one, so its prior text is captured here and put back
        // afterwards; null means the file did not exist and is deleted instead.
        string? before = File.Exists(LocalizationHelper.LanguageSettingFile)
            ? File.ReadAllText(LocalizationHelper.LanguageSettingFile) : null;
        try
        {
            LocalizationHelper.SetUserLanguage("ja");
            // Switching to English after saving shows that Initialize takes the language from the
            // saved file, not from the current state.
            LocalizationHelper.SetLanguage("en");

            LocalizationHelper.Initialize(null);

            Assert.Equal("ja", LocalizationHelper.CurrentLanguage);
            Assert.Equal("名前", LocalizationHelper.UI.Name);
        }
        finally
        {
            if (before == null) File.Delete(LocalizationHelper.LanguageSettingFile);
            else File.WriteAllText(LocalizationHelper.LanguageSettingFile, before);
            LocalizationHelper.SetLanguage("en");
        }
    }
}
