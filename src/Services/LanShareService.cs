namespace ChequePlusUAE.Next.Services;

/// <summary>
/// Applies the saved LAN sharing settings: while sharing is on and the shared folder exists, the data
/// file is read and written in that folder; otherwise on this computer.
/// </summary>
public sealed class LanShareService
{
    // Null means this computer. It is static because every SettingsService, whichever page made it,
    // must read and write the same place.
    public static string? SharedDataFolder { get; private set; }

    private readonly SettingsService _settingsService;

    public LanShareService(SettingsService? settingsService = null)
    {
        _settingsService = settingsService ?? new SettingsService();
    }

    public async Task ApplyStartupSettingsAsync()
    {
        var settings = await _settingsService.LoadProgramSettingsAsync();
        SharedDataFolder = settings.LanShareEnabled && Directory.Exists(settings.LanSharedFolderPath)
            ? settings.LanSharedFolderPath
            : null;
    }
}
