/*
 * Tests SettingsService's stored data and program settings, the switch of the data file to a LAN
 * folder, and the bank catalogue, each in its own temporary folder. Writes go through one service.
 * Results are read back through a new SettingsService with force: true, because the data cache is
 * static and would otherwise answer from memory instead of from data.json.
 * AddCompanyWithAccountAsync builds the shared fixture of one company with one account.
 */
using ChequePlusUAE.Next.Models;
using ChequePlusUAE.Next.Services;
using Xunit;
using static ChequePlusUAE.Next.Tests.ActivationAndLanguageTests;

namespace ChequePlusUAE.Next.Tests;

public class DataTests
{
    [Fact]
    public async Task FirstCompanyBecomesActive_AndBlankNameIsRefused()
    {
        var folder = NewFolder();
        var service = new SettingsService(folder);

        // A name of only spaces trims to empty and is refused before anything is loaded or
        // written.
        Assert.False(await service.AddCompanyAsync("  "));
        Assert.True(await service.AddCompanyAsync("Gulf Trading"));
        Assert.True(await service.AddCompanyAsync("Desert Supplies"));

        var data = await new SettingsService(folder).LoadAsync(force: true);
        Assert.Equal(new[] { "Gulf Trading", "Desert Supplies" }, data.Companies.Select(x => x.Name));
        // Only the first company added becomes active; adding the second leaves ActiveCompanyId as
        // it was.
        Assert.Equal(data.Companies[0].Id, data.ActiveCompanyId);
    }

    [Fact]
    public async Task AddedAccount_IsStored_WithItsCheckbook()
    {
        var folder = NewFolder();
        var companyId = await AddCompanyWithAccountAsync(new SettingsService(folder));

        var data = await new SettingsService(folder).LoadAsync(force: true);
        var account = Assert.Single(data.Accounts);
        Assert.Equal((companyId, "ADCB", "Abu Dhabi Commercial Bank", "Main account", "012-345678-001"),
            (account.CompanyId, account.BankCode, account.BankName, account.AccountLabel, account.AccountNumber));
        var checkbook = Assert.Single(data.Checkbooks);
        // The checkbook copies the account's bank name and looks up the company name by id. Both
        // counters start at zero.
        Assert.Equal(("Abu Dhabi Commercial Bank", "Gulf Trading", 0, 0),
            (checkbook.BankName, checkbook.CompanyName, checkbook.RemainingLeaves, checkbook.AlertThreshold));
    }

    [Fact]
    public async Task CheckbookUpdate_IsStored_AndUnknownIdChangesNothing()
    {
        var folder = NewFolder();
        var service = new SettingsService(folder);
        await AddCompanyWithAccountAsync(service);
        // Without force, this is answered from the cache that the preceding saves filled.
        var id = (await service.LoadAsync()).Checkbooks[0].Id;

        // Upper-casing the id exercises the case-insensitive match.
        await service.UpdateCheckbookAsync(id.ToUpperInvariant(), 25, 5);
        // An unknown id returns before any save, so the stored values stay 25 and 5.
        await service.UpdateCheckbookAsync("unknown", 1, 1);

        var checkbook = Assert.Single((await new SettingsService(folder).LoadAsync(force: true)).Checkbooks);
        Assert.Equal((25, 5), (checkbook.RemainingLeaves, checkbook.AlertThreshold));
    }

    [Fact]
    public async Task Reset_RestoresLanDefaults_AndKeepsTheData()
    {
        var folder = NewFolder();
        var service = new SettingsService(folder);
        await AddCompanyWithAccountAsync(service);
        // Sharing is turned on in the saved settings only. ApplyStartupSettingsAsync is never
        // called, so the data file stays in the local folder.
        await service.SaveProgramSettingsAsync(new ProgramSettings { LanShareEnabled = true, LanSharedFolderPath = NewFolder() });

        await service.ResetApplicationSettingsOnlyAsync();

        var settings = await new SettingsService(folder).LoadProgramSettingsAsync();
        Assert.False(settings.LanShareEnabled);
        Assert.Equal(string.Empty, settings.LanSharedFolderPath);
        var data = await new SettingsService(folder).LoadAsync(force: true);
        // The reset rewrote settings.json only; the company, the account and the checkbook are all
        // still there.
        Assert.Equal((1, 1, 1), (data.Companies.Count, data.Accounts.Count, data.Checkbooks.Count));
    }

    [Fact]
    public async Task DataFile_IsInTheSharedFolder_OnlyWhileSharingIsOnAndTheFolderExists()
    {
        var local = NewFolder();
        var shared = NewFolder();
        var service = new SettingsService(local);
        var lanService = new LanShareService(service);
        try
        {
            // Saving these settings moves nothing by itself. The data path changes only once
            // ApplyStartupSettingsAsync sets SharedDataFolder.
            await service.SaveProgramSettingsAsync(new ProgramSettings { LanShareEnabled = true, LanSharedFolderPath = shared });
            await lanService.ApplyStartupSettingsAsync();
            await service.AddCompanyAsync("Gulf Trading");

            // AddCompanyAsync wrote to the shared folder and nothing to the local one.
            Assert.True(File.Exists(Path.Combine(shared, "data.json")));
            Assert.False(File.Exists(Path.Combine(local, "data.json")));
            // A service built on the local folder still reads the shared file, because DataPath
            // follows the static SharedDataFolder rather than the service's own folder.
            Assert.Equal("Gulf Trading", Assert.Single((await new SettingsService(local).LoadAsync(force: true)).Companies).Name);

            // A folder that does not exist makes the apply step choose the local folder, even
            // though LanShareEnabled is true.
            await service.SaveProgramSettingsAsync(new ProgramSettings { LanShareEnabled = true, LanSharedFolderPath = Path.Combine(shared, "missing") });
            await lanService.ApplyStartupSettingsAsync();
            await service.AddCompanyAsync("Desert Supplies");

            // Back on the local folder, which had no data file, only the company added after the
            // switch is found.
            Assert.Equal("Desert Supplies", Assert.Single((await new SettingsService(local).LoadAsync(force: true)).Companies).Name);
            Assert.True(File.Exists(Path.Combine(local, "data.json")));
        }
        finally
        {
            // Resetting and applying again sets SharedDataFolder back to null, so later tests use
            // their own folders.
            await service.ResetApplicationSettingsOnlyAsync();
            await lanService.ApplyStartupSettingsAsync();
        }
    }

    [Fact]
    public void Catalog_GivesABanksNameInEachLanguage()
    {
        var catalog = new BankCatalogService();

        Assert.Equal("بنك أبوظبي التجاري", catalog.GetLocalizedName("ADCB", AppLanguage.Ar));
        // A lower-case code still matches its catalogue row.
        Assert.Equal("Banque commerciale d’Abou Dhabi", catalog.GetLocalizedName("adcb", AppLanguage.Fr));
        Assert.Equal("Abu Dhabi Commercial Bank", catalog.GetBanks(AppLanguage.En).Single(x => x.Code == "ADCB").DisplayName);
    }

    /// <summary>
    /// Adds a company and an ADCB account as the Cheques page does, with the bank's English name.
    /// </summary>
    private static async Task<string> AddCompanyWithAccountAsync(SettingsService service)
    {
        await service.AddCompanyAsync("Gulf Trading");
        // The folder starts empty, so Companies[0] is the company just added, read from the cache
        // the save filled.
        var companyId = (await service.LoadAsync()).Companies[0].Id;
        // The English catalogue name is what ends up in both the account's and the checkbook's
        // BankName.
        var bankName = new BankCatalogService().GetLocalizedName("ADCB", AppLanguage.En);
        await service.AddAccountAsync(companyId, "ADCB", bankName, "Main account", "012-345678-001");
        return companyId;
    }
}
