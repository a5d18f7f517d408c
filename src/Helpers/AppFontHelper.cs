using ChequePlusUAE.Next.Models;
using Microsoft.UI.Xaml.Media;

namespace ChequePlusUAE.Next.Helpers;

public static class AppFontHelper
{
    // Tahoma ships with every Windows and draws Arabic clearly at small sizes.
    private static readonly FontFamily ArabicFont = new("Tahoma");
    private static readonly FontFamily LatinFont = new("Segoe UI");

    public static FontFamily GetUiFont(AppLanguage language) => language == AppLanguage.Ar ? ArabicFont : LatinFont;
}
