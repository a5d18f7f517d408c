/*
 * The three interface languages; code elsewhere falls back to Ar.
 */
namespace ChequePlusUAE.Next.Models;

public enum AppLanguage
{
    Ar,
    Fr,
    En
}
