namespace ChequePlusUAE.Next.Models;

/// <summary>
/// The data file: companies, their linked accounts and one checkbook record per account. It lives on
/// this computer, or in the LAN shared folder while sharing is on.
/// </summary>
public sealed class AppData
{
    public List<Company> Companies { get; set; } = new();
    public List<LinkedAccount> Accounts { get; set; } = new();
    public List<Checkbook> Checkbooks { get; set; } = new();
    public string ActiveCompanyId { get; set; } = string.Empty;
}

public sealed class Company
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Archived { get; set; }
}

public sealed class LinkedAccount
{
    public string Id { get; set; } = string.Empty;
    public string CompanyId { get; set; } = string.Empty;
    public string BankCode { get; set; } = string.Empty;
    public string BankName { get; set; } = string.Empty;
    public string AccountLabel { get; set; } = string.Empty;
    public string AccountNumber { get; set; } = string.Empty;
}

public sealed class Checkbook
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string BankName { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public int RemainingLeaves { get; set; }
    public int AlertThreshold { get; set; }
}

/// <summary>
/// Program settings stay on this computer, since they say where the data file lives. New values are
/// the defaults that a reset restores.
/// </summary>
public sealed class ProgramSettings
{
    public bool LanShareEnabled { get; set; }
    public string LanSharedFolderPath { get; set; } = string.Empty;
}

public sealed class BankCatalogItem
{
    public string Code { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
