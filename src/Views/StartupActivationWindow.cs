/*
 * Builds a window in code that takes an activation key, sends it through
 * ActivationStateService.ActivateAsync and reports the outcome. The constructor lays out a title,
 * the key box, the button and a status line in one centred stack. It reads the language once from
 * AppLanguageService.Current, so the texts, the font and the flow direction all agree. A click
 * disables the button during the request. It then either raises ActivatedSuccessfully for the
 * owner to act on, or writes a message chosen from the returned status.
 */
using ChequePlusUAE.Next.Helpers;
using ChequePlusUAE.Next.Models;
using ChequePlusUAE.Next.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace ChequePlusUAE.Next.Views;

/// <summary>
/// Shown at start-up when the program is not activated. It is built in code, as MainWindow builds its
/// loading screen, in the language applied at start-up.
/// </summary>
public sealed class StartupActivationWindow : Window
{
    /// <summary>
    /// No folder is passed, so an accepted key is saved in the default local settings folder.
    /// </summary>
    private readonly ActivationStateService _activationService = new();
    /// <summary>
    /// This is captured when the window is made, so a later language change does not relabel the
    /// window.
    /// </summary>
    private readonly AppLanguage _language = AppLanguageService.Current;
    private readonly TextBox _keyBox;
    private readonly Button _activateButton;
    private readonly TextBlock _statusText;

    /// <summary>
    /// Raised only after the server accepts the key and ActivateAsync has stored it. The window
    /// does not close itself here.
    /// </summary>
    public event EventHandler? ActivatedSuccessfully;

    public StartupActivationWindow()
    {
        Title = "Cheque Plus UAE";
        var font = AppFontHelper.GetUiFont(_language);

        var titleText = new TextBlock
        {
            Text = T("تفعيل البرنامج", "Activation du programme", "Activate the program"),
            FontSize = 20,
            FontFamily = font
        };

        // The key itself is Latin text, so the box stays left to right in Arabic too.
        _keyBox = new TextBox
        {
            Header = T("مفتاح التفعيل", "Clé d’activation", "Activation key"),
            FontFamily = font,
            FlowDirection = FlowDirection.LeftToRight
        };

        _activateButton = new Button
        {
            Content = T("تفعيل", "Activer", "Activate"),
            FontFamily = font
        };
        _activateButton.Click += OnActivateClicked;

        _statusText = new TextBlock { FontFamily = font, TextWrapping = TextWrapping.WrapWholeWords };

        var stack = new StackPanel
        {
            Spacing = 14,
            Width = 380,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        stack.Children.Add(titleText);
        stack.Children.Add(_keyBox);
        stack.Children.Add(_activateButton);
        stack.Children.Add(_statusText);

        // Setting the direction on the root lets every child inherit it, except the key box, which
        // sets its own.
        var root = new Grid
        {
            Background = new SolidColorBrush(Colors.White),
            FlowDirection = _language == AppLanguage.Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
        };
        root.Children.Add(stack);
        Content = root;
    }

    private async void OnActivateClicked(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the server is asked, so one click makes one request.
        _activateButton.IsEnabled = false;
        _statusText.Text = T("جاري التحقق من المفتاح...", "Vérification de la clé...", "Checking the key...");

        // ActivateAsync trims the text and answers a blank key with EmptyKey without making any
        // network call.
        var result = await _activationService.ActivateAsync(_keyBox.Text);
        // The button is re-enabled before the result is checked, so a failed attempt can be
        // retried.
        _activateButton.IsEnabled = true;
        if (result.Activated)
        {
            ActivatedSuccessfully?.Invoke(this, EventArgs.Empty);
            return;
        }

        // On any failure the window stays open and says why.
        _statusText.Text = result.Status switch
        {
            ActivationStatus.EmptyKey => T("أدخل مفتاح التفعيل.", "Saisissez la clé d’activation.", "Enter the activation key."),
            ActivationStatus.NoServer => T("لم يتم ضبط عنوان خادم الترخيص.", "L’adresse du serveur de licences n’est pas définie.", "The licence server address is not set."),
            ActivationStatus.Unreachable => T("تعذر الاتصال بخادم الترخيص.", "Impossible de joindre le serveur de licences.", "The licence server could not be reached."),
            _ => T("رفض خادم الترخيص هذا المفتاح.", "Le serveur de licences a refusé cette clé.", "The licence server refused this key.")
        };
    }

    /// <summary>
    /// This uses the same rule as AppLanguageService.Text: any language except Fr or En shows the
    /// Arabic text.
    /// </summary>
    private string T(string arabic, string french, string english) => AppLanguageService.Text(_language, arabic, french, english);
}
