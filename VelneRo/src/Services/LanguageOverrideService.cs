using System;
using System.IO;

namespace VelneRo.Services;

/// <summary>
/// Keeps the language chosen on the debug page in a file beside the app's logs and database. An
/// empty tag means the system language.
/// </summary>
public static class LanguageOverrideService
{
    private static readonly string OverrideFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FendezaApp",
        "language.txt");

    public static string GetSavedOverride()
    {
        return File.Exists(OverrideFilePath) ? NormalizeLanguageTag(File.ReadAllText(OverrideFilePath)) : string.Empty;
    }

    public static void SaveOverride(string languageTag)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(OverrideFilePath)!);
        File.WriteAllText(OverrideFilePath, NormalizeLanguageTag(languageTag));
    }

    public static string NormalizeLanguageTag(string? languageTag)
    {
        return string.IsNullOrWhiteSpace(languageTag) ? string.Empty : languageTag.Trim();
    }
}
