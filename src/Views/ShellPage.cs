using ChequePlusUAE.Next.Helpers;
using ChequePlusUAE.Next.Models;
using ChequePlusUAE.Next.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace ChequePlusUAE.Next.Views;

/// <summary>
/// The main shell that MainWindow shows once the program is activated: navigation between the Cheques
/// and Settings pages, where the data lives, and the checkbooks that are running low.
/// </summary>
public sealed class ShellPage : Page
{
    private readonly SettingsService _service = new();
    private readonly LanShareService _lanService = new();
    private readonly AppLanguage _language = AppLanguageService.Current;
    private readonly NavigationView _navigation;
    private readonly TextBlock _dataSourceText = new() { Margin = new Thickness(16, 8, 16, 0) };
    private readonly TextBlock _alertText = new()
    {
        Margin = new Thickness(16, 4, 16, 4),
        Foreground = new SolidColorBrush(Colors.IndianRed),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// The live shell, which the Settings page asks to refresh its indicator and alert line.
    /// </summary>
    public static ShellPage? Current { get; private set; }

    public ShellPage()
    {
        Current = this;
        FlowDirection = _language == AppLanguage.Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        FontFamily = AppFontHelper.GetUiFont(_language);

        _navigation = new NavigationView
        {
            PaneDisplayMode = NavigationViewPaneDisplayMode.Top,
            IsSettingsVisible = false,
            IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed
        };
        _navigation.MenuItems.Add(new NavigationViewItem { Content = T("الشيكات", "Chèques", "Cheques"), Tag = nameof(ChequePage) });
        _navigation.MenuItems.Add(new NavigationViewItem { Content = T("الإعدادات", "Paramètres", "Settings"), Tag = nameof(SettingsPage) });
        // Each visit builds the page anew, so it shows the data as it is now.
        _navigation.SelectionChanged += (_, args) =>
            _navigation.Content = (args.SelectedItem as NavigationViewItem)?.Tag as string == nameof(SettingsPage) ? new SettingsPage() : new ChequePage();

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_alertText, 1);
        Grid.SetRow(_navigation, 2);
        root.Children.Add(_dataSourceText);
        root.Children.Add(_alertText);
        root.Children.Add(_navigation);
        Content = root;

        Loaded += async (_, _) =>
        {
            // The LAN settings decide where the data file lives, so they apply before any page loads.
            await _lanService.ApplyStartupSettingsAsync();
            RefreshDataSourceIndicator();
            await RefreshNotificationsAsync(false);
            _navigation.SelectedItem = _navigation.MenuItems[0];
        };
    }

    public void RefreshDataSourceIndicator()
    {
        var folder = LanShareService.SharedDataFolder;
        _dataSourceText.Text = folder is null
            ? T("البيانات محفوظة على هذا الكمبيوتر.", "Les données sont sur cet ordinateur.", "Data is stored on this computer.")
            : T("البيانات في المجلد المشترك: ", "Données dans le dossier partagé : ", "Data is in the shared folder: ") + folder;
    }

    /// <summary>
    /// Lists the checkbooks whose remaining leaves have reached their alert threshold. force is handed
    /// on to LoadAsync.
    /// </summary>
    public async Task RefreshNotificationsAsync(bool force)
    {
        var data = await _service.LoadAsync(force);
        var low = data.Checkbooks
            .Where(x => x.RemainingLeaves <= x.AlertThreshold)
            .Select(x => $"{x.BankName} — {x.CompanyName} ({x.RemainingLeaves})")
            .ToList();
        _alertText.Text = low.Count == 0
            ? string.Empty
            : T("دفاتر شيكات على وشك النفاد: ", "Chéquiers presque épuisés : ", "Checkbooks running low: ") + string.Join(" · ", low);
        _alertText.Visibility = low.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private string T(string arabic, string french, string english) => AppLanguageService.Text(_language, arabic, french, english);
}
