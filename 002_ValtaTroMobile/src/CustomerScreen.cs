using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace ValtaTro.Mobile;

public sealed record CustomerScreen(string Id, string Name, int Width, int Height)
{
    public override string ToString()
        => Width > 0 && Height > 0 ? $"{Name} · {Width}×{Height}" : Name;
}

public sealed record CustomerFrameLine(string Name, string Quantity, string Price, string Total);
