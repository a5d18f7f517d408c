/*
 * Maps a fixed table of bank codes to display names in three languages. GetBanks turns the whole
 * table, in table order, into catalog items named in one language. GetLocalizedName looks up a
 * single code, ignoring case, and returns its name. Both choose the name through
 * AppLanguageService.Text, so any language other than Fr or En gets the Arabic column.
 */
using ChequePlusUAE.Next.Models;

namespace ChequePlusUAE.Next.Services;

/// <summary>
/// The banks of the UAE, each with a code and its name in Arabic, French and English.
/// </summary>
public sealed class BankCatalogService
{
    /// <summary>
    /// Column order matters: both methods pass the three names to Text in exactly this order,
    /// Arabic, French, English.
    /// </summary>
    private static readonly (string Code, string Arabic, string French, string English)[] Banks =
    {
        ("ENBD", "بنك الإمارات دبي الوطني", "Emirates NBD", "Emirates NBD"),
        ("FAB", "بنك أبوظبي الأول", "First Abu Dhabi Bank", "First Abu Dhabi Bank"),
        ("ADCB", "بنك أبوظبي التجاري", "Banque commerciale d’Abou Dhabi", "Abu Dhabi Commercial Bank"),
        ("DIB", "بنك دبي الإسلامي", "Banque islamique de Dubaï", "Dubai Islamic Bank"),
        ("ADIB", "مصرف أبوظبي الإسلامي", "Banque islamique d’Abou Dhabi", "Abu Dhabi Islamic Bank"),
        ("MASHREQ", "بنك المشرق", "Mashreq", "Mashreq"),
        ("CBD", "بنك دبي التجاري", "Banque commerciale de Dubaï", "Commercial Bank of Dubai"),
        ("RAKBANK", "بنك رأس الخيمة الوطني", "Banque nationale de Ras el Khaïmah", "National Bank of Ras Al Khaimah"),
        ("EI", "بنك الإمارات الإسلامي", "Emirates Islamic", "Emirates Islamic"),
        ("NBF", "بنك الفجيرة الوطني", "Banque nationale de Fujaïrah", "National Bank of Fujairah"),
        ("SIB", "مصرف الشارقة الإسلامي", "Banque islamique de Charjah", "Sharjah Islamic Bank"),
        ("AJMAN", "مصرف عجمان", "Ajman Bank", "Ajman Bank")
    };

    /// <summary>
    /// ToList builds a new list on each call, so callers can change it without touching the table.
    /// </summary>
    public List<BankCatalogItem> GetBanks(AppLanguage language) => Banks
        .Select(x => new BankCatalogItem { Code = x.Code, DisplayName = AppLanguageService.Text(language, x.Arabic, x.French, x.English) })
        .ToList();

    /// <summary>
    /// An unknown code is returned as it is.
    /// </summary>
    public string GetLocalizedName(string code, AppLanguage language)
    {
        // With no match, FirstOrDefault returns the default tuple, whose four strings are all
        // null.
        var bank = Banks.FirstOrDefault(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));
        // A null Code marks that no-match case. For example, "adcb" matches the row whose Code is
        // "ADCB" and returns its name, while an unlisted code comes back unchanged.
        return bank.Code is null ? code : AppLanguageService.Text(language, bank.Arabic, bank.French, bank.English);
    }
}
