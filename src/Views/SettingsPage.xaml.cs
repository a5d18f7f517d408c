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
    private async void OnEditCheckbook(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string itemId)
        {
            return;
        }

        // Ids are matched case-insensitively, since the button tag may differ in case from the
        // stored id.
        var item = _data.Checkbooks.FirstOrDefault(x =>
            string.Equals(x.Id, itemId, StringComparison.OrdinalIgnoreCase));
        // An unknown id, or an edit dialog already open, ends the handler silently.
        if (item is null || _isShowingCheckbookDialog)
        {
            return;
        }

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
            // The flag is cleared whether the dialog was confirmed, cancelled or threw.
            _isShowingCheckbookDialog = false;
        }

        // The dialog flag is already cleared here, so a second edit can open while this save and
        // reload are still running. Negative values are clamped to zero before the cast to int.
        // The fallback of 0 is used when the box holds no finite number.
        await _service.UpdateCheckbookAsync(
            itemId,
            (int)Math.Max(0, ReadFiniteNumberBoxValue(remaining, 0)),
            (int)Math.Max(0, ReadFiniteNumberBoxValue(alert, 0)));
        await LoadAllAsync();
        // Passing false refreshes the shell alerts for the new leaf counts and thresholds.
        await RefreshShellNotificationsAsync(false);
    }
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types")]
    private async void OnResetSettingsClicked(object sender, RoutedEventArgs e)
    {
        // Without a XamlRoot the dialog cannot be shown. The flag blocks a second dialog while one
        // is already open.
        if (_isShowingResetSettingsDialog || XamlRoot is null)
        {
            return;
        }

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
            ResetSettingsButton.IsEnabled = false;
            ResetSettingsStatusText.Text = T(
                "جاري إعادة ضبط الإعدادات...",
                "Réinitialisation des paramètres...",
                "Resetting settings...");

            // Only program settings are reset. Companies, accounts, checkbooks and cheque history
            // stay as they are, as the confirmation text promises.
            await _service.ResetApplicationSettingsOnlyAsync();
            // The LAN service re-reads the settings that were just reset, so sharing follows the
            // defaults without a restart.
            await _lanService.ApplyStartupSettingsAsync();
            // The shell indicator is refreshed before the reload because the data source may have
            // changed with the LAN settings.
            ShellPage.Current?.RefreshDataSourceIndicator();
            await LoadAllAsync();

            ResetSettingsStatusText.Text = T(
                "تمت إعادة ضبط الإعدادات فقط. لم يتم حذف أي بيانات محفوظة.",
                "Seuls les paramètres ont été réinitialisés. Aucune donnée enregistrée n’a été supprimée.",
                "Settings were reset only. No saved data was deleted.");
        }
        catch
        {
            // The button is re-enabled only on failure, so the user can retry. After a successful
            // reset it stays disabled.
            ResetSettingsButton.IsEnabled = true;
            ResetSettingsStatusText.Text = T(
                "تعذر إعادة ضبط الإعدادات الآن.",
                "Impossible de réinitialiser les paramètres pour le moment.",
                "Could not reset settings right now.");
        }
    }

    private async void OnLanShareSettingsChanged(object sender, RoutedEventArgs e)
    {
        try
        {
            // The LAN UI update is queued on the dispatcher, so it runs after the toggle change
            // has been applied.
            DispatcherQueue.TryEnqueue(() => UpdateLanUiState());
        }
        catch
        {
        }
    }

}
