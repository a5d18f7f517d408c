/*
 * Tests activation outcomes and the saved-language round trip, each against a fresh temporary
 * folder, so no test sees another test's key or language file. Cases that need a server start a
 * local Python script through LicenceServerStandIn. That class sets the server environment
 * variable while the script runs and clears it on disposal. Once it is cleared, activation calls
 * get NoServer unless the variable is set again.
 */
using System.Diagnostics;
using ChequePlusUAE.Next.Models;
using ChequePlusUAE.Next.Services;
using Xunit;

// The tests share the licence-server setting and LanShareService's applied folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChequePlusUAE.Next.Tests;

public class ActivationAndLanguageTests
{
    /// <summary>
    /// Each call creates a new, empty, uniquely named temporary directory; nothing here deletes it.
    /// </summary>
    internal static string NewFolder() => Directory.CreateTempSubdirectory("chequeplus-").FullName;

    [Fact]
    public async Task NoStoredKey_IsNotActivated()
    {
        var result = await new ActivationStateService(NewFolder()).IsActivatedAsync();

        Assert.False(result.Activated);
        Assert.Equal(ActivationStatus.NoKey, result.Status);
    }

    [Fact]
    public async Task KeyThatTheServerRefuses_IsNotActivated_AndNotKept()
    {
        using var server = LicenceServerStandIn.Start();
        var folder = NewFolder();

        // A Refused status comes from the server's reply, and such a key must not be written. The
        // empty folder shows that no activation.key was created.
        var result = await new ActivationStateService(folder).ActivateAsync("CPU-2026-TEST");

        Assert.Equal(ActivationStatus.Refused, result.Status);
        Assert.Empty(Directory.GetFiles(folder));
        // A fresh service reading the same folder confirms that nothing was kept that a later
        // start-up check could accept.
        Assert.False((await new ActivationStateService(folder).IsActivatedAsync()).Activated);
    }

    [Fact]
    public async Task Activation_SaysWhyItFails()
    {
        var service = new ActivationStateService(NewFolder());
        string address;
        using (var server = LicenceServerStandIn.Start())
        {
            // The stand-in is up, so a call would have been answered Refused.
            Assert.Equal(ActivationStatus.EmptyKey, (await service.ActivateAsync("   ")).Status);
            // The address is kept so it can be reused after the server process has gone.
            address = server.Address;
        }

        // Dispose cleared the variable, so the address check fails before any request is sent.
        Assert.Equal(ActivationStatus.NoServer, (await service.ActivateAsync("CPU-2026-TEST")).Status);

        // Pointing back at the closed port gives a valid http address with nothing listening,
        // which must map to Unreachable rather than Refused.
        Environment.SetEnvironmentVariable(ActivationStateService.ServerVariable, address);
        try
        {
            Assert.Equal(ActivationStatus.Unreachable, (await service.ActivateAsync("CPU-2026-TEST")).Status);
        }
        finally
        {
            Environment.SetEnvironmentVariable(ActivationStateService.ServerVariable, null);
        }
    }

    [Fact]
    public async Task SavedLanguage_LoadsBack_AndArabicWhenNoneIsSaved()
    {
        var folder = NewFolder();

        // No language.txt exists yet, so LoadAsync falls back to Ar.
        Assert.Equal(AppLanguage.Ar, await new AppLanguageService(folder).LoadAsync());
        await new AppLanguageService(folder).SaveAsync(AppLanguage.Fr);
        Assert.Equal(AppLanguage.Fr, await new AppLanguageService(folder).LoadAsync());
    }

    /// <summary>
    /// Starts stubs/licence_server.py on a free port of 127.0.0.1 and points the setting at it.
    /// </summary>
    private sealed class LicenceServerStandIn : IDisposable
    {
        private readonly Process _process;

        private LicenceServerStandIn(Process process)
        {
            _process = process;
            // The script's first output line is taken as the base address. ReadLine blocks until
            // that line arrives.
            Address = process.StandardOutput.ReadLine()!;
            Environment.SetEnvironmentVariable(ActivationStateService.ServerVariable, Address);
        }

        public string Address { get; }

        public static LicenceServerStandIn Start()
        {
            var folder = AppContext.BaseDirectory;
            // Walks up one folder per pass from the test output folder to the first ancestor that
            // holds stubs/licence_server.py.
            while (!File.Exists(Path.Combine(folder, "stubs", "licence_server.py")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar))!;
            }

            var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(folder, "stubs", "licence_server.py"));
            // Port 0 is passed to the script, and the address is read back from its output, so the
            // tests never depend on a fixed port.
            start.ArgumentList.Add("0");
            return new LicenceServerStandIn(Process.Start(start)!);
        }

        public void Dispose()
        {
            // The variable is cleared first, so any later call outside this scope gets NoServer
            // rather than reaching for a closed port.
            Environment.SetEnvironmentVariable(ActivationStateService.ServerVariable, null);
            _process.Kill();
            // Waiting for exit ensures the process has ended before the next test starts.
            _process.WaitForExit();
        }
    }
}
