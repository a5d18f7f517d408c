using System.Text.Json;
using ChequePlusUAE.Next.Models;

namespace ChequePlusUAE.Next.Services;

/// <summary>
/// The settings and data service that both pages use, storing JSON under the user's local application
/// data. The data cache is shared by every instance, so a load without force sees what another page
/// saved.
/// </summary>
public sealed class SettingsService
{
    public static readonly string LocalFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChequePlusUAE.Next");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static AppData? _cache;
    private static string? _cachePath;

    private readonly string _folder;

    public SettingsService(string? folder = null)
    {
        _folder = folder ?? LocalFolder;
    }

    // The data file follows the LAN settings that LanShareService last applied. Program settings
    // always stay in this computer's folder.
    private string DataPath => Path.Combine(LanShareService.SharedDataFolder ?? _folder, "data.json");
    private string ProgramSettingsPath => Path.Combine(_folder, "settings.json");

    public async Task<AppData> LoadAsync(bool force = false)
    {
        var path = DataPath;
        if (force || _cache is null || _cachePath != path)
        {
            _cache = await ReadAsync<AppData>(path);
            _cachePath = path;
        }

        return _cache;
    }

    /// <summary>
    /// A blank name is refused (false). The first company becomes the active one, which the Cheques
    /// page preselects.
    /// </summary>
    public async Task<bool> AddCompanyAsync(string name)
    {
        name = name?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            return false;
        }

        var data = await LoadAsync(force: true);
        var company = new Company { Id = NewId(), Name = name };
        data.Companies.Add(company);
        if (string.IsNullOrEmpty(data.ActiveCompanyId))
        {
            data.ActiveCompanyId = company.Id;
        }

        await SaveAsync(data);
        return true;
    }

    /// <summary>
    /// Each linked account gets its checkbook record (bank name, company name, 0 remaining, 0 alert),
    /// which the Settings page lists and edits.
    /// </summary>
    public async Task AddAccountAsync(string companyId, string bankCode, string bankName, string accountLabel, string accountNumber)
    {
        var data = await LoadAsync(force: true);
        var account = new LinkedAccount
        {
            Id = NewId(),
            CompanyId = companyId,
            BankCode = bankCode,
            BankName = bankName,
            AccountLabel = accountLabel,
            AccountNumber = accountNumber
        };
        data.Accounts.Add(account);

        var companyName = data.Companies.FirstOrDefault(x => string.Equals(x.Id, companyId, StringComparison.OrdinalIgnoreCase))?.Name ?? string.Empty;
        data.Checkbooks.Add(new Checkbook { Id = NewId(), AccountId = account.Id, BankName = bankName, CompanyName = companyName });
        await SaveAsync(data);
    }

    /// <summary>
    /// An unknown id changes nothing. Ids match ignoring case, as the Settings page matches them.
    /// </summary>
    public async Task UpdateCheckbookAsync(string id, int remainingLeaves, int alertThreshold)
    {
        var data = await LoadAsync(force: true);
        var checkbook = data.Checkbooks.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        if (checkbook is null)
        {
            return;
        }

        checkbook.RemainingLeaves = remainingLeaves;
        checkbook.AlertThreshold = alertThreshold;
        await SaveAsync(data);
    }

    public Task<ProgramSettings> LoadProgramSettingsAsync() => ReadAsync<ProgramSettings>(ProgramSettingsPath);

    public Task SaveProgramSettingsAsync(ProgramSettings settings) => WriteAsync(ProgramSettingsPath, settings);

    /// <summary>
    /// Program settings go back to their defaults. The data file is not touched.
    /// </summary>
    public Task ResetApplicationSettingsOnlyAsync() => SaveProgramSettingsAsync(new ProgramSettings());

    private async Task SaveAsync(AppData data)
    {
        var path = DataPath;
        await WriteAsync(path, data);
        _cache = data;
        _cachePath = path;
    }

    private static string NewId() => Guid.NewGuid().ToString("N");

    private static async Task<T> ReadAsync<T>(string path) where T : new()
    {
        if (!File.Exists(path))
        {
            return new T();
        }

        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream) ?? new T();
    }

    private static async Task WriteAsync<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, value, JsonOptions);
    }
}
