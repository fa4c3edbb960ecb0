using System;
using Avalonia.Markup.Xaml;

namespace ValtaTro.Mobile.Views;

/// <summary>
/// The views' {local:T …}: their local: prefix names this namespace, so the
/// translation of <see cref="ValtaTro.Mobile.TExtension"/> is reached from here too.
/// </summary>
public sealed class TExtension : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    public TExtension() { }

    public TExtension(string key) => Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider)
        => new ValtaTro.Mobile.TExtension(Key).ProvideValue(serviceProvider);
}
