/*
 * Builds the cheque page: a template list with one entry per catalog bank, a linked-account list
 * filtered by that template's bank, a day, month and year expiry picker, and a dialog that adds a
 * linked account. Settings are read when the page loads and again after each added account. Every
 * refill of the account list goes through RefreshAccountsByBank, which reads the shared _settings
 * field and the current template. The expiry picker is built in code from three combo boxes. Month
 * and year changes rebuild the day list so the selected day stays valid for that month.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ChequePlusUAE.Next.Models;
using ChequePlusUAE.Next.Services;

namespace ChequePlusUAE.Next.Views;

public sealed partial class ChequePage : Page
{
    private readonly SettingsService _settingsService = new();
    private readonly BankCatalogService _bankCatalogService = new();
    /// <summary>
    /// Read once when the page is built, so headers, dialogs and layout direction keep this
    /// language for the life of the page.
    /// </summary>
    private readonly AppLanguage _currentLanguage = AppLanguageService.Current;
    /// <summary>
    /// Starts as an empty AppData and is replaced in the Loaded handler and after each added
    /// account. Both the account list and the add dialog read from it.
    /// </summary>
    private AppData _settings = new();
    /// <summary>
    /// Id of the active company from the last load. The add dialog uses it to preselect a company,
    /// comparing it case-insensitively.
    /// </summary>
    private string _activeCompanyId = string.Empty;

    public ChequePage()
    {
        InitializeComponent();
        // Arabic mirrors the whole page, and the expiry picker is given the same direction below.
        FlowDirection = _currentLanguage == AppLanguage.Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        BankTemplateCombo.Header = T("قالب الشيك", "Modèle de chèque", "Cheque template");
        AccountCombo.Header = T("الحساب المرتبط", "Compte lié", "Linked account");
        AddLinkedAccountBtn.Content = T("إضافة حساب مرتبط", "Ajouter un compte lié", "Add linked account");

        // The picker selects nothing itself, so today's date is selected here.
        var today = DateTimeOffset.Now;
        // The month combo is 100 wide here, the same width as the day and year combos.
        var expiry = CreateExpiryDatePickerControl(FlowDirection, 100, today);
        // Year and month are set before the day because each of their changes rebuilds the day
        // list. Setting the day last keeps it on the final list.
        SelectComboValue(expiry.Year, today.Year);
        SelectComboValue(expiry.Month, today.Month);
        SelectComboValue(expiry.Day, today.Day);
        ExpiryDateHost.Children.Add(new TextBlock { Text = T("تاريخ الانتهاء", "Date d’expiration", "Expiry date") });
        ExpiryDateHost.Children.Add(expiry.Panel);

        // One cheque template per bank of the catalog.
        BankTemplateCombo.ItemsSource = _bankCatalogService.GetBanks(_currentLanguage)
            .Select(x => new ChequeTemplateChoice { BankCode = x.Code, DisplayName = x.DisplayName })
            .ToList();
        // Starts on the first catalog bank, so the account list has a bank to filter by.
        BankTemplateCombo.SelectedIndex = 0;

        // Settings are requested with force: true on each Loaded event, and the account list is
        // refilled only once they arrive. Before that, _settings is the empty default.
        Loaded += async (_, _) =>
        {
            _settings = await _settingsService.LoadAsync(force: true);
            _activeCompanyId = _settings.ActiveCompanyId;
            RefreshAccountsByBank();
        };
    }

    /// <summary>
    /// Item for the dialog's company combo. Name is shown and Id is the selected value.
    /// </summary>
    private sealed class CompanyChoice
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// One entry of BankTemplateCombo. BankCode drives both the account filter and the bank
    /// preselected in the add dialog.
    /// </summary>
    private sealed class ChequeTemplateChoice
    {
        public string BankCode { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Item for AccountCombo, built by RefreshAccountsByBank from a stored account.
    /// </summary>
    private sealed class AccountChoice
    {
        public string Id { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string AccountLabel { get; set; } = string.Empty;
        public string AccountNumber { get; set; } = string.Empty;
        public string BankName { get; set; } = string.Empty;
    }

    /// <summary>
    /// One day, month or year entry. Value is what the code reads back and Label is the zero-padded
    /// text. ToString returns Label so the item still shows correctly where DisplayMemberPath is
    /// not applied.
    /// </summary>
    private sealed class DatePartChoice
    {
        public int Value { get; set; }
        public string Label { get; set; } = string.Empty;

        public override string ToString() => Label;
    }

    /// <summary>
    /// Collects a company, bank, label and optional number in a dialog, saves them as a linked
    /// account, reloads settings and then tries to select the new account in AccountCombo.
    /// </summary>
    private async void AddLinkedAccountBtn_Click(object sender, RoutedEventArgs e)
    {
        // Archived companies are left out, and the rest are sorted by name.
        var companies = _settings.Companies
            .Where(x => !x.Archived)
            .Select(x => new CompanyChoice { Id = x.Id, Name = x.Name })
            .OrderBy(x => x.Name)
            .ToList();

        // With no company to pick, an information dialog is shown instead and nothing is saved.
        if (companies.Count == 0)
        {
            await ShowPrintDialogAsync(
                T("لا توجد شركة متاحة", "Aucune société disponible", "No company available"),
                T("أضف شركة أولًا من الإعدادات أو اجعل شركة نشطة قبل إضافة حساب مرتبط.", "Ajoutez d’abord une société depuis les paramètres ou définissez une société active avant d’ajouter un compte lié.", "Add a company first from settings or set an active company before adding a linked account."));
            return;
        }

        var banks = _bankCatalogService.GetBanks(_currentLanguage);
        var selectedTemplateBankCode = (BankTemplateCombo.SelectedItem as ChequeTemplateChoice)?.BankCode ?? string.Empty;

        var companyCombo = new ComboBox
        {
            Header = T("الشركة", "Société", "Company"),
            DisplayMemberPath = nameof(CompanyChoice.Name),
            SelectedValuePath = nameof(CompanyChoice.Id),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = companies,
            MinWidth = 320
        };
        // Preselects the active company when it is among the non-archived ones, otherwise the
        // first company by name.
        var selectedCompany = companies.FirstOrDefault(x => string.Equals(x.Id, _activeCompanyId, StringComparison.OrdinalIgnoreCase));
        if (selectedCompany is not null)
            companyCombo.SelectedValue = selectedCompany.Id;
        else
            companyCombo.SelectedIndex = 0;

        var bankCombo = new ComboBox
        {
            Header = T("البنك", "Banque", "Bank"),
            DisplayMemberPath = nameof(BankCatalogItem.DisplayName),
            SelectedValuePath = nameof(BankCatalogItem.Code),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = banks,
            MinWidth = 320
        };
        // The dialog opens on the template's bank when the catalog has it, otherwise on the first
        // bank, or on none if the catalog is empty.
        if (!string.IsNullOrWhiteSpace(selectedTemplateBankCode) && banks.Any(x => string.Equals(x.Code, selectedTemplateBankCode, StringComparison.OrdinalIgnoreCase)))
            bankCombo.SelectedValue = selectedTemplateBankCode;
        else if (banks.Count > 0)
            bankCombo.SelectedIndex = 0;

        var labelInput = new TextBox
        {
            Header = T("تسمية الحساب", "Libellé du compte", "Account label"),
            PlaceholderText = T("الحساب الرئيسي", "Compte principal", "Main account")
        };

        var accountNumberInput = new TextBox
        {
            Header = T("رقم الحساب", "Numéro de compte", "Account number"),
            PlaceholderText = T("اختياري", "Optionnel", "Optional")
        };

        var validationText = new TextBlock
        {
            Visibility = Visibility.Collapsed,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.IndianRed),
            TextWrapping = TextWrapping.Wrap
        };

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(companyCombo);
        panel.Children.Add(bankCombo);
        panel.Children.Add(labelInput);
        panel.Children.Add(accountNumberInput);
        panel.Children.Add(validationText);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = T("إضافة حساب مرتبط", "Ajouter un compte lié", "Add linked account"),
            PrimaryButtonText = T("حفظ", "Enregistrer", "Save"),
            CloseButtonText = T("إلغاء", "Annuler", "Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            Content = panel
        };

        // Setting Cancel keeps the dialog open with the message shown. The account number is not
        // checked, so it may stay empty.
        dialog.PrimaryButtonClick += (s, args) =>
        {
            var chosenCompanyId = companyCombo.SelectedValue?.ToString() ?? string.Empty;
            var chosenBankCode = bankCombo.SelectedValue?.ToString() ?? string.Empty;
            var label = labelInput.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(chosenCompanyId) || string.IsNullOrWhiteSpace(chosenBankCode) || string.IsNullOrWhiteSpace(label))
            {
                args.Cancel = true;
                validationText.Text = T("يرجى اختيار الشركة والبنك وكتابة تسمية الحساب.", "Veuillez choisir la société, la banque et saisir le libellé du compte.", "Please choose the company and bank and enter the account label.");
                validationText.Visibility = Visibility.Visible;
            }
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
            return;

        // Values are read again after the dialog closes. Primary comes back only when the check
        // above passed, so company, bank and label are non-empty here.
        var selectedCompanyId = companyCombo.SelectedValue?.ToString() ?? string.Empty;
        var selectedBankCode = bankCombo.SelectedValue?.ToString() ?? string.Empty;
        var bankName = _bankCatalogService.GetLocalizedName(selectedBankCode, _currentLanguage);
        var accountLabel = labelInput.Text?.Trim() ?? string.Empty;
        var accountNumber = accountNumberInput.Text?.Trim() ?? string.Empty;

        await _settingsService.AddAccountAsync(selectedCompanyId, selectedBankCode, bankName, accountLabel, accountNumber);
        _settings = await _settingsService.LoadAsync(force: true);
        RefreshAccountsByBank();

        // The new account is found by matching company, bank, label and number case-insensitively,
        // taking the last match when duplicates exist.
        var addedAccount = _settings.Accounts.LastOrDefault(x =>
            string.Equals(x.CompanyId, selectedCompanyId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.BankCode, selectedBankCode, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.AccountLabel, accountLabel, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.AccountNumber ?? string.Empty, accountNumber ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        // The new account appears in AccountCombo only if its bank equals the template's bank,
        // because RefreshAccountsByBank filters by that bank.
        if (addedAccount is not null)
            AccountCombo.SelectedValue = addedAccount.Id;

        FormStatusText.Text = T("تمت إضافة الحساب المرتبط.", "Le compte lié a été ajouté.", "The linked account was added.");
    }

    /// <summary>
    /// Puts the day, month and year combos in a bordered horizontal panel and returns them with the
    /// panel, so the caller can set a date and host the panel. monthWidth sets only the month
    /// combo's width.
    /// </summary>
    private static (ComboBox Day, ComboBox Month, ComboBox Year, StackPanel Panel) CreateExpiryDatePickerControl(
        Microsoft.UI.Xaml.FlowDirection direction,
        double monthWidth,
        DateTimeOffset currentDate)
    {
        // Day entries start from the length of currentDate's month.
        var dayCombo = new ComboBox
        {
            Header = null,
            Width = 100,
            FlowDirection = direction,
            ItemsSource = BuildDayChoices(currentDate.Year, currentDate.Month),
            DisplayMemberPath = nameof(DatePartChoice.Label),
            SelectedValuePath = nameof(DatePartChoice.Value)
        };

        var monthCombo = new ComboBox
        {
            Header = null,
            Width = monthWidth,
            FlowDirection = direction,
            ItemsSource = Enumerable.Range(1, 12).Select(value => new DatePartChoice { Value = value, Label = value.ToString("00") }).ToList(),
            DisplayMemberPath = nameof(DatePartChoice.Label),
            SelectedValuePath = nameof(DatePartChoice.Value)
        };

        // Gives twelve years counted from the clock's current year rather than from currentDate.
        // If the current year is Y, the list runs from Y-1 to Y+10.
        var yearCombo = new ComboBox
        {
            Header = null,
            Width = 100,
            FlowDirection = direction,
            ItemsSource = Enumerable.Range(DateTime.Now.Year - 1, 12).Select(value => new DatePartChoice { Value = value, Label = value.ToString("0000") }).ToList(),
            DisplayMemberPath = nameof(DatePartChoice.Label),
            SelectedValuePath = nameof(DatePartChoice.Value)
        };

        // The previous day is read before ItemsSource is replaced, since the new list holds new
        // items and the old selection is lost. For example, with day 31 in March, changing to
        // month 2 of a leap year makes the list 1 to 29 and clamps the day to 29.
        void RefreshDayChoices()
        {
            var previousDay = GetComboValue(dayCombo, currentDate.Day);
            var normalizedYear = NormalizeDateYear(GetComboValue(yearCombo, currentDate.Year));
            var normalizedMonth = NormalizeDateMonth(GetComboValue(monthCombo, currentDate.Month));
            dayCombo.ItemsSource = BuildDayChoices(normalizedYear, normalizedMonth);
            SelectComboValue(dayCombo, NormalizeDateDay(normalizedYear, normalizedMonth, previousDay));
        }

        // Only month and year are watched, so changing the day never rebuilds anything.
        monthCombo.SelectionChanged += (_, _) => RefreshDayChoices();
        yearCombo.SelectionChanged += (_, _) => RefreshDayChoices();

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 7, 10, 7),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0x66, 0x35, 0x57, 0xA8)),
            BorderThickness = new Thickness(1),
            FlowDirection = direction
        };

        // Day, month and year go in that order with bold dash separators between them, and the
        // panel's FlowDirection reverses the order for right-to-left.
        panel.Children.Add(dayCombo);

        panel.Children.Add(new TextBlock
        {
            Text = "—",
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold
        });

        panel.Children.Add(monthCombo);

        panel.Children.Add(new TextBlock
        {
            Text = "—",
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold
        });

        panel.Children.Add(yearCombo);

        return (dayCombo, monthCombo, yearCombo, panel);
    }

    /// <summary>
    /// Each template change refills the account list for the newly chosen bank.
    /// </summary>
    private void OnBankTemplateChanged(object sender, SelectionChangedEventArgs e) => RefreshAccountsByBank();

    /// <summary>
    /// Refills AccountCombo with the linked accounts of the chosen template's bank.
    /// </summary>
    private void RefreshAccountsByBank()
    {
        // With no template selected the code is empty, which matches only accounts whose BankCode
        // is also an empty string.
        var bankCode = (BankTemplateCombo.SelectedItem as ChequeTemplateChoice)?.BankCode ?? string.Empty;
        // The label is shown alone when the number is blank, otherwise the label, a dash and the
        // number, e.g. Main account — 1234.
        AccountCombo.ItemsSource = _settings.Accounts
            .Where(x => string.Equals(x.BankCode, bankCode, StringComparison.OrdinalIgnoreCase))
            .Select(x => new AccountChoice
            {
                Id = x.Id,
                DisplayName = string.IsNullOrWhiteSpace(x.AccountNumber) ? x.AccountLabel : $"{x.AccountLabel} — {x.AccountNumber}",
                AccountLabel = x.AccountLabel,
                AccountNumber = x.AccountNumber,
                BankName = x.BankName
            })
            .ToList();
    }

    /// <summary>
    /// Shows a message box with one close button. The XamlRoot ties the dialog to this page's
    /// window, which WinUI needs in order to show it.
    /// </summary>
    private async Task ShowPrintDialogAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = message,
            CloseButtonText = T("حسنًا", "OK", "OK")
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Passes all three translations, together with the page's language, to AppLanguageService to
    /// choose from.
    /// </summary>
    private string T(string arabic, string french, string english) => AppLanguageService.Text(_currentLanguage, arabic, french, english);

    /// <summary>
    /// Year and month are clamped first so DateTime.DaysInMonth does not throw. Labels have two
    /// digits, so 7 becomes 07.
    /// </summary>
    private static List<DatePartChoice> BuildDayChoices(int year, int month) => Enumerable
        .Range(1, DateTime.DaysInMonth(NormalizeDateYear(year), NormalizeDateMonth(month)))
        .Select(value => new DatePartChoice { Value = value, Label = value.ToString("00") })
        .ToList();

    // Items are matched by Value rather than through SelectedValue, which compares boxed numbers.
    private static int GetComboValue(ComboBox combo, int fallback) => (combo.SelectedItem as DatePartChoice)?.Value ?? fallback;

    /// <summary>
    /// Assigns null when no item has that value or the items are not DatePartChoice entries, which
    /// clears the selection.
    /// </summary>
    private static void SelectComboValue(ComboBox combo, int value) =>
        combo.SelectedItem = (combo.ItemsSource as IEnumerable<DatePartChoice>)?.FirstOrDefault(x => x.Value == value);

    /// <summary>
    /// Clamps to the years DateTime accepts, 1 to 9999.
    /// </summary>
    private static int NormalizeDateYear(int year) => Math.Clamp(year, DateTime.MinValue.Year, DateTime.MaxValue.Year);

    /// <summary>
    /// Keeps the month in 1 to 12 so DaysInMonth accepts it.
    /// </summary>
    private static int NormalizeDateMonth(int month) => Math.Clamp(month, 1, 12);

    // 31 becomes 30 in April, and 29 February stays only in a leap year.
    private static int NormalizeDateDay(int year, int month, int day) => Math.Clamp(day, 1, DateTime.DaysInMonth(year, month));
}
