/*
 * Immutable record pairing a language's code with its name; equality compares both values.
 */
namespace ValtaTro.Kiosk;

public sealed record KioskLanguage(string Code, string Name);
