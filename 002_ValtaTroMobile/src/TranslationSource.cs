using System;
using System.ComponentModel;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Warehouse.Business;

namespace ValtaTro.Mobile;

/// <summary>
/// The shared translation engine's seam for the mobile client (see
/// <see cref="Warehouse.Business.Translator"/>).
/// </summary>
public static class Tr
{
    /// <summary>The translation in the selected language.</summary>
    public static string T(string message) => Translator.GetString(message);

    /// <summary>String.Format over the translation, for messages with arguments.</summary>
    public static string T(string message, params object[] args) =>
        string.Format(Translator.GetString(message), args);

    public static event EventHandler LanguageChanged;

    /// <summary>Asks every bound translation to re-evaluate — call after changing
    /// <see cref="Warehouse.Business.Translator.Language"/>.</summary>
    public static void Refresh() => LanguageChanged?.Invoke(null, EventArgs.Empty);
}

/// <summary>
/// One message as a live value, observable so a language change repaints the
/// bindings that asked for it.
/// </summary>
public sealed class TranslationSource : INotifyPropertyChanged
{
    private readonly string message;

    public TranslationSource(string message)
    {
        this.message = message;
        Tr.LanguageChanged += (_, _) => PropertyChanged?.Invoke(this, new(nameof(Value)));
    }

    public string Value => Tr.T(message);
    public event PropertyChangedEventHandler PropertyChanged;
}

/// <summary>
/// XAML's way to translate what the screen shows: Text="{local:T New Sale}",
/// Header="{local:T Exit}". The argument is the text as it is written in C#.
/// </summary>
/// <remarks>
/// A one-way binding to a <see cref="TranslationSource"/>, so it follows
/// language changes.
/// </remarks>
public sealed class TExtension : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    public TExtension() { }

    public TExtension(string key) => Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return new Binding(nameof(TranslationSource.Value))
        {
            Source = new TranslationSource(Key),
            Mode = BindingMode.OneWay
        };
    }
}
