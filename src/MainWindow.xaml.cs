/*
 * Shows a startup loading card that is built in code, then replaces it with the main shell and
 * keeps rechecking activation. The constructor shows the card in Arabic. `App` then restyles it
 * through `ApplyStartupLoadingLanguage` and updates its status line through
 * `SetStartupLoadingStatus`. `LoadMainShellAndStartGuard` runs once; it swaps in the shell and
 * starts a repeating 60-second timer. That timer closes the window and exits the app as soon as a
 * check reports the app is not activated. `_startupLanguage` picks the strings returned by `T`.
 * The startup text fields become null once the shell is loaded.
 */
using ChequePlusUAE.Next.Helpers;
using ChequePlusUAE.Next.Models;
using ChequePlusUAE.Next.Services;
using ChequePlusUAE.Next.Views;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using WinRT.Interop;

namespace ChequePlusUAE.Next;

public sealed partial class MainWindow : Window
{
    private readonly ActivationStateService _activationService = new();
    /// <summary>
    /// Holds the title, subtitle and status blocks, whose font follows the language.
    /// `ShowStartupLoading` refills it and `LoadMainShell` empties it.
    /// </summary>
    private readonly List<TextBlock> _startupLocalizedTextBlocks = new();

    private DispatcherQueueTimer? _activationGuardTimer;
    /// <summary>
    /// Makes `LoadMainShellAndStartGuard` take effect only once for each window.
    /// </summary>
    private bool _startupInitialized;
    /// <summary>
    /// Stops a timer tick and the first check from running at the same time.
    /// </summary>
    private bool _activationGuardRunning;
    /// <summary>
    /// Read by `T`. Any value other than `Fr` or `En` gives Arabic.
    /// </summary>
    private AppLanguage _startupLanguage;
    private TextBlock? _startupSubtitleText;
    private TextBlock? _startupStatusText;
    private Grid? _startupRoot;

    public MainWindow()
    {
        InitializeComponent();
        SetWindowIcon();
        MaximizeForStartup();
        // Arabic is used because the saved language has not been loaded yet.
        ShowStartupLoading(AppLanguage.Ar);
    }

    /// <summary>
    /// If the icon file is missing or any step throws, the window keeps its default icon.
    /// </summary>
    private void SetWindowIcon()
    {
        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
            if (!File.Exists(iconPath))
            {
                return;
            }

            var hwnd = WindowNative.GetWindowHandle(this);
            AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(hwnd)).SetIcon(iconPath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Does nothing if the window handle is zero or the presenter is not an `OverlappedPresenter`;
    /// any error is swallowed.
    /// </summary>
    public void MaximizeForStartup()
    {
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            var presenter = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(hwnd)).Presenter as OverlappedPresenter;
            presenter?.Maximize();
        }
        catch
        {
        }
    }

    /// <summary>
    /// After the shell has loaded, only `_startupLanguage` changes, because the startup fields are
    /// null and the list is empty.
    /// </summary>
    public void ApplyStartupLoadingLanguage(AppLanguage language)
    {
        _startupLanguage = language;

        if (_startupRoot != null)
        {
            // Arabic lays the card out right to left; the other languages lay it out left to
            // right.
            _startupRoot.FlowDirection = language == AppLanguage.Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        }

        var font = AppFontHelper.GetUiFont(language);
        foreach (var textBlock in _startupLocalizedTextBlocks)
        {
            textBlock.FontFamily = font;
        }

        if (_startupSubtitleText != null)
        {
            // The subtitle starts empty, so this line is what gives it its text.
            _startupSubtitleText.Text = T("تحضير البرنامج ومساحة العمل...", "Préparation du programme et de l’espace de travail...", "Preparing the application and workspace...");
        }
    }

    /// <summary>
    /// If the shell has already replaced the loading screen, `_startupStatusText` is null, so this
    /// call rebuilds the loading screen in place of the shell.
    /// </summary>
    public void SetStartupLoadingStatus(string arabic, string french, string english)
    {
        if (_startupStatusText == null)
        {
            ShowStartupLoading(_startupLanguage);
        }

        if (_startupStatusText != null)
        {
            _startupStatusText.Text = T(arabic, french, english);
        }
    }

    public void LoadMainShellAndStartGuard()
    {
        // Later calls return here, so the shell and the guard start only once.
        if (_startupInitialized)
        {
            return;
        }

        _startupInitialized = true;
        // The shell is loaded before the guard runs its first check.
        LoadMainShell();
        StartActivationGuard();
    }

    private void ShowStartupLoading(AppLanguage language)
    {
        _startupLanguage = language;
        // Cleared so that a rebuild does not keep blocks from an earlier card.
        _startupLocalizedTextBlocks.Clear();

        var root = new Grid
        {
            Background = new SolidColorBrush(Colors.White),
            FlowDirection = language == AppLanguage.Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
        };

        var container = new Grid { Padding = new Thickness(26) };

        var card = new Border
        {
            Width = 430,
            MaxWidth = 430,
            Padding = new Thickness(28),
            CornerRadius = new CornerRadius(0),
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = new SolidColorBrush(CreateColor(255, 226, 232, 240)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var stack = new StackPanel { Spacing = 14 };

        var badge = new Border
        {
            Width = 54,
            Height = 54,
            CornerRadius = new CornerRadius(16),
            Background = new SolidColorBrush(CreateColor(255, 30, 64, 175)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock
            {
                Text = "✓",
                FontSize = 28,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        var titleText = new TextBlock
        {
            Text = "Cheque Plus UAE",
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(CreateColor(255, 15, 23, 42)),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };

        _startupSubtitleText = new TextBlock
        {
            FontSize = 13,
            Foreground = new SolidColorBrush(CreateColor(255, 71, 85, 105)),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.WrapWholeWords
        };

        var progressBar = new ProgressBar
        {
            IsIndeterminate = true,
            Height = 5,
            MinWidth = 270,
            Margin = new Thickness(0, 8, 0, 0)
        };

        _startupStatusText = new TextBlock
        {
            FontSize = 12,
            Foreground = new SolidColorBrush(CreateColor(255, 100, 116, 139)),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.WrapWholeWords
        };

        // The badge glyph is left out, so its font does not follow the language.
        _startupLocalizedTextBlocks.Add(titleText);
        _startupLocalizedTextBlocks.Add(_startupSubtitleText);
        _startupLocalizedTextBlocks.Add(_startupStatusText);

        stack.Children.Add(badge);
        stack.Children.Add(titleText);
        stack.Children.Add(_startupSubtitleText);
        stack.Children.Add(progressBar);
        stack.Children.Add(_startupStatusText);

        card.Child = stack;
        container.Children.Add(card);
        root.Children.Add(container);

        _startupRoot = root;

        // Replaces whatever `RootGrid` held, including a loaded shell.
        RootGrid.Children.Clear();
        RootGrid.Background = new SolidColorBrush(Colors.White);
        RootGrid.Children.Add(root);

        ApplyStartupLoadingLanguage(language);
        // `_startupStatusText` is already assigned at this point, so this call updates the text
        // and does not build the screen again.
        SetStartupLoadingStatus("جاري تشغيل Cheque Plus UAE...", "Démarrage de Cheque Plus UAE...", "Starting Cheque Plus UAE...");
    }

    /// <summary>
    /// Picks one of three strings. For example, `Fr` returns `french`, `En` returns `english`, and
    /// any other value returns `arabic`.
    /// </summary>
    private string T(string arabic, string french, string english)
    {
        switch (_startupLanguage)
        {
            case AppLanguage.Fr:
                return french;
            case AppLanguage.En:
                return english;
            default:
                return arabic;
        }
    }

    private void LoadMainShell()
    {
        // Drops the loading card and sets its fields to null, which turns later language calls
        // into no-ops.
        RootGrid.Children.Clear();
        RootGrid.Background = null;

        _startupRoot = null;
        _startupSubtitleText = null;
        _startupStatusText = null;
        _startupLocalizedTextBlocks.Clear();

        RootGrid.Children.Add(new ShellPage());
    }

    private void StartActivationGuard()
    {
        // Stops any earlier timer before it is replaced, so two timers never tick together.
        _activationGuardTimer?.Stop();

        _activationGuardTimer = DispatcherQueue.CreateTimer();
        _activationGuardTimer.Interval = TimeSpan.FromSeconds(60);
        _activationGuardTimer.IsRepeating = true;
        // Each tick awaits a check; overlapping ticks are dropped by `_activationGuardRunning`.
        _activationGuardTimer.Tick += async (_, _) =>
        {
            await CheckActivationStillValidAsync();
        };
        _activationGuardTimer.Start();

        // Runs one check right away instead of waiting 60 seconds; the returned task is not
        // awaited.
        _ = CheckActivationStillValidAsync();
    }

    private async Task CheckActivationStillValidAsync()
    {
        // Skipped while an earlier check is still waiting for its result.
        if (_activationGuardRunning)
        {
            return;
        }

        _activationGuardRunning = true;

        try
        {
            // If this call throws, the exception leaves the method, and the `finally` block still
            // clears the flag.
            var activation = await _activationService.IsActivatedAsync();
            if (activation.Activated)
            {
                return;
            }

            // The timer is stopped before the window closes and the app exits, so no further ticks
            // run.
            _activationGuardTimer?.Stop();
            Close();
            Application.Current.Exit();
        }
        finally
        {
            _activationGuardRunning = false;
        }
    }

    /// <summary>
    /// Takes the alpha channel first, then red, green and blue.
    /// </summary>
    private static Windows.UI.Color CreateColor(byte a, byte r, byte g, byte b)
    {
        return Windows.UI.Color.FromArgb(a, r, g, b);
    }
}
