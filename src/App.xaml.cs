/*
 * Starts the app by opening the main window as a loading screen, applying the saved language and
 * checking activation. If the check passes, the main window swaps in its shell. If it fails, the
 * app opens an activation window and closes the loading window; a later successful activation
 * reopens a main window with the shell. `_mainWindow` and `_activationWindow` track the open
 * windows, and `_mainOpened` decides whether closing the activation window ends the app.
 */
using ChequePlusUAE.Next.Models;
using ChequePlusUAE.Next.Services;
using ChequePlusUAE.Next.Views;
using Microsoft.UI.Xaml;
using System;
using System.Threading.Tasks;

namespace ChequePlusUAE.Next;

public partial class App : Application
{
    /// <summary>
    /// Reused by `OpenMainWindow`. It is set to null when the loading window is closed on the
    /// activation path, so the next call builds a new window rather than reactivating a closed one.
    /// </summary>
    private MainWindow? _mainWindow;
    private StartupActivationWindow? _activationWindow;
    /// <summary>
    /// When false, closing the activation window exits the application.
    /// </summary>
    private bool _mainOpened;

    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Any exception thrown inside `LaunchAsync` is not caught here.
    /// </summary>
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        await LaunchAsync();
    }

    private async Task LaunchAsync()
    {
        var mainWindow = OpenMainWindow();

        var languageService = new AppLanguageService();
        mainWindow.SetStartupLoadingStatus("تحميل الإعدادات...", "Chargement des paramètres...", "Loading settings...");
        // The language is loaded and applied before the activation check, so every later status
        // text uses the chosen language.
        AppLanguage language = await languageService.LoadAsync();
        AppLanguageService.ApplyRuntimeLanguage(language);
        mainWindow.ApplyStartupLoadingLanguage(language);

        mainWindow.SetStartupLoadingStatus("فحص حالة التفعيل...", "Vérification de l’activation...", "Checking activation...");
        var activationService = new ActivationStateService();
        var activation = await activationService.IsActivatedAsync();

        if (activation.Activated)
        {
            _mainOpened = true;
            mainWindow.SetStartupLoadingStatus("تحضير مساحة العمل...", "Préparation de l’espace de travail...", "Preparing workspace...");
            // The pause awaits before the shell replaces the loading screen.
            await Task.Delay(180);
            mainWindow.LoadMainShellAndStartGuard();
            return;
        }

        mainWindow.SetStartupLoadingStatus("فتح نافذة التفعيل...", "Ouverture de la fenêtre d’activation...", "Opening activation window...");
        await Task.Delay(120);
        // The activation window is opened and activated before the loading window is closed.
        OpenActivationWindowOnly();
        await Task.Delay(80);

        try
        {
            // The field is cleared only if it still points to this window.
            if (ReferenceEquals(_mainWindow, mainWindow))
            {
                _mainWindow = null;
            }

            // Any failure while closing is ignored.
            mainWindow.Close();
        }
        catch
        {
        }
    }

    private MainWindow OpenMainWindow()
    {
        if (_mainWindow != null)
        {
            _mainWindow.Activate();
            return _mainWindow;
        }

        var window = new MainWindow();
        _mainWindow = window;
        window.Activate();
        return window;
    }

    private void OpenActivationWindowOnly()
    {
        // Reset so that closing this window without a successful activation exits the app.
        _mainOpened = false;

        var activationWindow = new StartupActivationWindow();
        _activationWindow = activationWindow;
        activationWindow.ActivatedSuccessfully += OnActivatedSuccessfully;
        activationWindow.Closed += (_, _) =>
        {
            if (!_mainOpened)
            {
                Exit();
            }
        };
        activationWindow.Activate();
    }

    private void OnActivatedSuccessfully(object? sender, EventArgs e)
    {
        var activationWindow = _activationWindow;
        // Set before the activation window is closed below, so its `Closed` handler sees true and
        // does not call `Exit`.
        _mainOpened = true;

        var mainWindow = OpenMainWindow();
        mainWindow.SetStartupLoadingStatus("تحضير مساحة العمل...", "Préparation de l’espace de travail...", "Preparing workspace...");
        mainWindow.LoadMainShellAndStartGuard();

        // The field is cleared before `Close` is called.
        _activationWindow = null;
        activationWindow?.Close();
    }
}
