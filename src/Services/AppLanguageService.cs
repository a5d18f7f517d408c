using System.Globalization;
using ChequePlusUAE.Next.Models;

namespace ChequePlusUAE.Next.Services;

/// <summary>
/// The saved language is read once at start-up and applied for the whole run, so a new choice applies
/// at the next start.
/// </summary>
public sealed class AppLanguageService
{
    // The language that the pages' T() reads. It stays Arabic until ApplyRuntimeLanguage runs.
    public static AppLanguage Current { get; private set; } = AppLanguage.Ar;

    private readonly string _path;

    public AppLanguageService(string? folder = null)
    {
        _path = Path.Combine(folder ?? SettingsService.LocalFolder, "language.txt");
    }

    /// <summary>
    /// Arabic when nothing, or nothing known, is saved.
    /// </summary>
    public async Task<AppLanguage> LoadAsync()
    {
        var saved = File.Exists(_path) ? (await File.ReadAllTextAsync(_path)).Trim() : string.Empty;
        return Enum.TryParse(saved, out AppLanguage language) && Enum.IsDefined(language) ? language : AppLanguage.Ar;
    }

    public async Task SaveAsync(AppLanguage language)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await File.WriteAllTextAsync(_path, language.ToString());
    }

    public static void ApplyRuntimeLanguage(AppLanguage language)
    {
        Current = language;
        var culture = CultureInfo.GetCultureInfo(language switch
        {
            AppLanguage.Fr => "fr-FR",
            AppLanguage.En => "en-US",
            _ => "ar-AE"
        });
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }

    /// <summary>
    /// Any language other than Fr or En falls back to Arabic, as MainWindow's T does.
    /// </summary>
    public static string Text(AppLanguage language, string arabic, string french, string english) => language switch
    {
        AppLanguage.Fr => french,
        AppLanguage.En => english,
        _ => arabic
    };
}
