/*
 * Builds and drives the settings page: localized labels, the company list, a checkbook list with
 * per-row edit dialogs, LAN sharing options, the UI language and a settings-only reset. Every
 * label goes through T, which picks the Arabic, French or English text for the language active at
 * start, and the page flows right to left for Arabic. LoadAllAsync re-reads data from
 * SettingsService when the page loads and after each change, rebuilding the lists and resetting
 * the LAN controls from saved program settings. After LAN settings are saved or reset,
 * LanShareService re-applies them and the shell's data-source indicator is refreshed.
 */
using System;
using System.Linq;
using ChequePlusUAE.Next.Models;
using ChequePlusUAE.Next.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace ChequePlusUAE.Next.Views;

public sealed partial class SettingsPage : Page
{
    private readonly SettingsService _service = new();
    private readonly LanShareService _lanService = new();
    private readonly AppLanguageService _languageService = new();
    /// <summary>
    /// Replaced on every LoadAllAsync; OnEditCheckbook finds the clicked checkbook in this snapshot
    /// rather than asking the service.
    /// </summary>
    private AppData _data = new();
    /// <summary>
    /// Set while the edit dialog is open so a second click cannot open another ContentDialog on
    /// top; the finally block clears it whether the dialog is saved or cancelled.
    /// </summary>
    private bool _isShowingCheckbookDialog;
    /// <summary>
    /// Same guard for the reset confirmation dialog.
    /// </summary>
    private bool _isShowingResetSettingsDialog;

    public SettingsPage()
    {
        InitializeComponent();
        // Direction is fixed at construction from the language in effect now; a language picked in
        // the combo only applies after a restart, as OnLanguageChanged reports.
        FlowDirection = AppLanguageService.Current == AppLanguage.Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        LanguageCombo.Header = T("اللغة", "Langue", "Language");
        // The items follow the order of AppLanguage, so an index is a language.
        LanguageCombo.ItemsSource = new[] { "العربية", "Français", "English" };
        LanguageCombo.SelectedIndex = (int)AppLanguageService.Current;
        // Hooked after the first selection, so only the user's choice is saved.
        LanguageCombo.SelectionChanged += OnLanguageChanged;
        CompanyNameBox.Header = T("اسم الشركة", "Nom de la société", "Company name");
        AddCompanyButton.Content = T("إضافة شركة", "Ajouter une société", "Add company");
        LanShareToggle.Header = T("مشاركة البيانات عبر الشبكة", "Partage des données sur le réseau", "Share data over the LAN");
        LanFolderBox.Header = T("المجلد المشترك", "Dossier partagé", "Shared folder");
        LanBrowseButton.Content = T("استعراض...", "Parcourir...", "Browse...");
        SaveLanButton.Content = T("حفظ إعدادات المشاركة", "Enregistrer le partage", "Save sharing settings");
        ResetSettingsButton.Content = T("إعادة ضبط إعدادات البرنامج", "Réinitialiser les paramètres du programme", "Reset program settings");
        // Loaded can fire each time the page enters the tree, and each time the data and settings
        // are re-read.
        Loaded += async (_, _) => await LoadAllAsync();
    }

    private async void OnEditCheckbook(object sender, RoutedEventArgs e)
    {
        // The Tag must be the checkbook Id set in LoadAllAsync; clicks from anything else are
        // ignored.
        if (sender is not Button button || button.Tag is not string itemId)
        {
            return;
        }

        // Ids are matched ignoring case; if the checkbook is not in the snapshot, or an edit
        // dialog is already open, nothing happens.
        var item = _data.Checkbooks.FirstOrDefault(x =>
            string.Equals(x.Id, itemId, StringComparison.OrdinalIgnoreCase));
        if (item is null || _isShowingCheckbookDialog)
        {
            return;
        }

        // Both boxes start from the stored values with Minimum 0, but a cleared box still reports
        // NaN, which is handled when saving.
        var remaining = new NumberBox
        {
            Header = T("المتبقي", "Restant", "Remaining"),
            Minimum = 0,
            Value = item.RemainingLeaves,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
        };
        var alert = new NumberBox
        {
            Header = T("التنبيه", "Alerte", "Alert"),
            Minimum = 0,
            Value = item.AlertThreshold,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
        };
        var layout = new StackPanel { Spacing = 12 };
        layout.Children.Add(new TextBlock
        {
            Text = $"{item.BankName} — {item.CompanyName}",
            TextWrapping = TextWrapping.Wrap
        });
        layout.Children.Add(remaining);
        layout.Children.Add(alert);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = T("تعديل دفتر الشيكات", "Modifier le chéquier", "Edit checkbook"),
            Content = layout,
            PrimaryButtonText = T("حفظ", "Enregistrer", "Save"),
            CloseButtonText = T("إلغاء", "Annuler", "Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };

        _isShowingCheckbookDialog = true;
        try
        {
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }
        }
        finally
        {
            _isShowingCheckbookDialog = false;
        }

        // Worked example: a cleared box reads NaN and falls back to 0; 12.7 passes Math.Max and is
        // truncated to 12; -3 is clamped to 0.
        await _service.UpdateCheckbookAsync(
            itemId,
            (int)Math.Max(0, ReadFiniteNumberBoxValue(remaining, 0)),
            (int)Math.Max(0, ReadFiniteNumberBoxValue(alert, 0)));
        // Reload so the list shows the new values, then ask the shell to refresh its notifications
        // with force false.
        await LoadAllAsync();
        await RefreshShellNotificationsAsync(false);
    }
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types")]
    private async void OnResetSettingsClicked(object sender, RoutedEventArgs e)
    {
        // ContentDialog needs a XamlRoot; before the page is in the visual tree it is null and the
        // click is ignored.
        if (_isShowingResetSettingsDialog || XamlRoot is null)
        {
            return;
        }

        // DefaultButton is Close, so pressing Enter cancels rather than resets.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = T(
                "إعادة ضبط إعدادات البرنامج",
                "Réinitialiser les paramètres du programme",
                "Reset program settings"),
            Content = T(
                "سيتم إرجاع إعدادات النسخ الاحتياطي، التذكيرات، مشاركة الشبكة، تعويض الطابعة، وخيارات تصدير التاريخ إلى القيم الافتراضية. لن يتم حذف الشركات، الحسابات، دفاتر الشيكات، أو سجل الشيكات. هل تريد المتابعة؟",
                "Les paramètres de sauvegarde, rappels, partage LAN, compensation d’imprimante et export d’historique seront remis aux valeurs par défaut. Les sociétés, comptes, chéquiers et l’historique des chèques ne seront pas supprimés. Voulez-vous continuer ?",
                "Backup, reminders, LAN sharing, printer compensation, and history export settings will be restored to defaults. Companies, accounts, checkbooks, and cheque history will not be deleted. Do you want to continue?"),
            PrimaryButtonText = T("إعادة الضبط", "Réinitialiser", "Reset"),
            CloseButtonText = T("إلغاء", "Annuler", "Cancel"),
            DefaultButton = ContentDialogButton.Close
        };

        _isShowingResetSettingsDialog = true;
        try
        {
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }
        }
        finally
        {
            _isShowingResetSettingsDialog = false;
        }

        try
        {
            // On success the button stays disabled; only the catch path re-enables it.
            ResetSettingsButton.IsEnabled = false;
            ResetSettingsStatusText.Text = T(
                "جاري إعادة ضبط الإعدادات...",
                "Réinitialisation des paramètres...",
                "Resetting settings...");

            // Order matters: settings are reset first, then LanShareService re-applies them so the
            // data location follows the defaults, then the indicator and the page are refreshed
            // from the new state.
            await _service.ResetApplicationSettingsOnlyAsync();
            await _lanService.ApplyStartupSettingsAsync();
            ShellPage.Current?.RefreshDataSourceIndicator();
            await LoadAllAsync();

            ResetSettingsStatusText.Text = T(
                "تمت إعادة ضبط الإعدادات فقط. لم يتم حذف أي بيانات محفوظة.",
                "Seuls les paramètres ont été réinitialisés. Aucune donnée enregistrée n’a été supprimée.",
                "Settings were reset only. No saved data was deleted.");
        }
        catch
        {
            // Any exception from the reset, the re-apply or the reload lands here, and the button
            // is re-enabled so the user can retry.
            ResetSettingsButton.IsEnabled = true;
            ResetSettingsStatusText.Text = T(
                "تعذر إعادة ضبط الإعدادات الآن.",
                "Impossible de réinitialiser les paramètres pour le moment.",
                "Could not reset settings right now.");
        }
    }

    private void OnLanShareSettingsChanged(object sender, RoutedEventArgs e)
    {
        try
        {
            // The update runs later on the page's dispatcher queue rather than inside the event; a
            // false result from TryEnqueue or an exception is ignored.
            DispatcherQueue.TryEnqueue(() => UpdateLanUiState());
        }
        catch
        {
        }
    }

    private async Task LoadAllAsync()
    {
        _data = await _service.LoadAsync(force: true);
        // Example: companies A and B with B active show "Companies: A · B ✓"; with no companies, a
        // dash.
        CompaniesText.Text = T("الشركات: ", "Sociétés : ", "Companies: ") + (_data.Companies.Count == 0
            ? "—"
            : string.Join(" · ", _data.Companies.Select(x => x.Id == _data.ActiveCompanyId ? $"{x.Name} ✓" : x.Name)));

        // Each row's Edit button carries its checkbook's Id for OnEditCheckbook.
        CheckbooksPanel.Children.Clear();
        // The panel is cleared and rebuilt on each load, so the heading is re-added first and old
        // rows with their Click handlers are dropped.
        CheckbooksPanel.Children.Add(new TextBlock { Text = T("دفاتر الشيكات", "Chéquiers", "Checkbooks"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        foreach (var item in _data.Checkbooks)
        {
            var editButton = new Button { Content = T("تعديل", "Modifier", "Edit"), Tag = item.Id };
            editButton.Click += OnEditCheckbook;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            row.Children.Add(new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Text = $"{item.BankName} — {item.CompanyName} · {T("المتبقي", "Restant", "Remaining")}: {item.RemainingLeaves} · {T("التنبيه", "Alerte", "Alert")}: {item.AlertThreshold}"
            });
            row.Children.Add(editButton);
            CheckbooksPanel.Children.Add(row);
        }

        // LAN controls are reset to the saved program settings, discarding unsaved edits in the
        // toggle or folder box; UpdateLanUiState then matches the enabled state to the toggle.
        var programSettings = await _service.LoadProgramSettingsAsync();
        LanShareToggle.IsOn = programSettings.LanShareEnabled;
        LanFolderBox.Text = programSettings.LanSharedFolderPath;
        UpdateLanUiState();
    }

    /// <summary>
    /// With no current shell page, returns a completed task so callers can await it
    /// unconditionally.
    /// </summary>
    private Task RefreshShellNotificationsAsync(bool force) => ShellPage.Current?.RefreshNotificationsAsync(force) ?? Task.CompletedTask;

    /// <summary>
    /// Returns the fallback for NaN or infinity, so an empty box yields the caller's default, 0 at
    /// both call sites.
    /// </summary>
    private static double ReadFiniteNumberBoxValue(NumberBox box, double fallback) => double.IsFinite(box.Value) ? box.Value : fallback;

    private void UpdateLanUiState()
    {
        // The shared folder can be chosen only while sharing is on.
        LanFolderBox.IsEnabled = LanShareToggle.IsOn;
        LanBrowseButton.IsEnabled = LanShareToggle.IsOn;
    }

    private async void OnAddCompanyClicked(object sender, RoutedEventArgs e)
    {
        // A false result is reported as a missing name, and the typed text is kept in the box.
        if (!await _service.AddCompanyAsync(CompanyNameBox.Text))
        {
            StatusText.Text = T("اكتب اسم الشركة.", "Saisissez le nom de la société.", "Enter the company name.");
            return;
        }

        CompanyNameBox.Text = string.Empty;
        StatusText.Text = T("تمت إضافة الشركة.", "La société a été ajoutée.", "The company was added.");
        await LoadAllAsync();
    }

    private async void OnBrowseLanFolderClicked(object sender, RoutedEventArgs e)
    {
        var picker = new FolderPicker();
        // '*' fills the file type filter the picker expects, without limiting which folders can be
        // chosen.
        picker.FileTypeFilter.Add("*");
        // An unpackaged app has to hand the picker its window.
        InitializeWithWindow.Initialize(picker, Microsoft.UI.Win32Interop.GetWindowFromWindowId(XamlRoot.ContentIslandEnvironment.AppWindowId));
        StorageFolder? folder = await picker.PickSingleFolderAsync();
        // Cancelling returns null and leaves the current path untouched; the chosen path is not
        // saved until Save is clicked.
        if (folder is not null)
        {
            LanFolderBox.Text = folder.Path;
        }
    }

    private async void OnSaveLanClicked(object sender, RoutedEventArgs e)
    {
        // Only the two LAN fields are set on a fresh ProgramSettings, with the folder path
        // trimmed.
        await _service.SaveProgramSettingsAsync(new ProgramSettings
        {
            LanShareEnabled = LanShareToggle.IsOn,
            LanSharedFolderPath = LanFolderBox.Text.Trim()
        });
        // Applied at once, so the data file follows the new settings without a restart.
        await _lanService.ApplyStartupSettingsAsync();
        // Notifications are refreshed with force true here, unlike after a checkbook edit.
        ShellPage.Current?.RefreshDataSourceIndicator();
        await LoadAllAsync();
        await RefreshShellNotificationsAsync(true);
        // SharedDataFolder still being null after the re-apply with sharing on means the folder
        // was not found, so the message says data stays on this computer.
        StatusText.Text = LanShareToggle.IsOn && LanShareService.SharedDataFolder is null
            ? T("تم الحفظ، لكن المجلد غير موجود: البيانات تبقى على هذا الكمبيوتر.", "Enregistré, mais le dossier est introuvable : les données restent sur cet ordinateur.", "Saved, but the folder does not exist: data stays on this computer.")
            : T("تم حفظ إعدادات المشاركة.", "Les paramètres de partage sont enregistrés.", "Sharing settings saved.");
    }

    private async void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        // The index maps back to AppLanguage through the item order set in the constructor; the
        // status text below still comes from T in the language active at start.
        await _languageService.SaveAsync((AppLanguage)LanguageCombo.SelectedIndex);
        StatusText.Text = T("تم حفظ اللغة، وستُطبق عند التشغيل القادم.", "La langue est enregistrée et s’appliquera au prochain démarrage.", "The language was saved and applies at the next start.");
    }

    /// <summary>
    /// AppLanguageService.Text picks one of the three strings for the current language; callers
    /// always pass them in Arabic, French, English order.
    /// </summary>
    private string T(string arabic, string french, string english) => AppLanguageService.Text(AppLanguageService.Current, arabic, french, english);
}
