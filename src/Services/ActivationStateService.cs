using System.Net.Http.Json;
using System.Text.Json;

namespace ChequePlusUAE.Next.Services;

public enum ActivationStatus
{
    Activated,
    NoKey,
    EmptyKey,
    NoServer,
    Refused,
    Unreachable
}

public sealed record ActivationResult(ActivationStatus Status)
{
    public bool Activated => Status == ActivationStatus.Activated;
}

/// <summary>
/// Activation is a key that the licence server confirms. The key is kept under the user's local
/// application data only once the server has accepted it, and every check asks the server again.
/// </summary>
public sealed class ActivationStateService
{
    // The licence server's address is a setting of the machine (e.g. http://licence.example:8765);
    // none is built in, and without it nothing activates.
    public const string ServerVariable = "CHEQUEPLUS_LICENSE_SERVER";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly string _keyPath;

    public ActivationStateService(string? folder = null)
    {
        _keyPath = Path.Combine(folder ?? SettingsService.LocalFolder, "activation.key");
    }

    public async Task<ActivationResult> IsActivatedAsync()
    {
        if (!File.Exists(_keyPath))
        {
            return new ActivationResult(ActivationStatus.NoKey);
        }

        return await AskServerAsync(await File.ReadAllTextAsync(_keyPath));
    }

    public async Task<ActivationResult> ActivateAsync(string key)
    {
        key = key?.Trim() ?? string.Empty;
        var result = await AskServerAsync(key);
        if (result.Activated)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_keyPath)!);
            await File.WriteAllTextAsync(_keyPath, key);
        }

        return result;
    }

    /// <summary>
    /// The server answers POST {server}/activate {"key": ...} with {"activated": true} for a valid key.
    /// Any other answer is a refusal; no answer at all is Unreachable.
    /// </summary>
    private static async Task<ActivationResult> AskServerAsync(string key)
    {
        key = key.Trim();
        if (key.Length == 0)
        {
            return new ActivationResult(ActivationStatus.EmptyKey);
        }

        var server = Environment.GetEnvironmentVariable(ServerVariable)?.Trim().TrimEnd('/');
        // Only an http(s) address counts; with no setting, a bare "/activate" can parse as a file path.
        if (!Uri.TryCreate(server + "/activate", UriKind.Absolute, out var address) || !address.Scheme.StartsWith(Uri.UriSchemeHttp))
        {
            return new ActivationResult(ActivationStatus.NoServer);
        }

        try
        {
            using var response = await Http.PostAsJsonAsync(address, new { key });
            var reply = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<LicenceReply>() : null;
            return new ActivationResult(reply?.Activated == true ? ActivationStatus.Activated : ActivationStatus.Refused);
        }
        catch (JsonException)
        {
            return new ActivationResult(ActivationStatus.Refused);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new ActivationResult(ActivationStatus.Unreachable);
        }
    }

    private sealed record LicenceReply(bool Activated);
}
