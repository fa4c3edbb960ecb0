using Avalonia.Controls;

namespace ValtaTro.Mobile;

/// <summary>
/// Clases de breakpoint que el tema usa para 2 layouts. Un
/// Control clasificado aparte y pasado como Classes de MainView no es visible via
/// StyleQuery (corre sobre el arbol de MainView), asi que el tema no podria ramificar
/// sobre esas clases: por eso se suscriben.
/// </summary>
public static class Adaptive
{
    /// <summary>A partir de este ancho es desktop: paneles compactos y layouts de escritorio.</summary>
    public const double WideFrom = 720;
    /// <summary>Bajo 340 px: lo esencial visible, el resto en ⋯.</summary>
    public const double CompactUnder = 340;
    /// <summary>Alto bajo el cual el alto no da para las filas desde-det de la ventana: entra el layout compacto.</summary>
    public const double ShortUnder = 600;

    /// <summary>Suscribe el control: clases <c>compact</c> (ancho bajo <see cref="CompactUnder"/>),
    /// <c>wide</c> (desde <see cref="WideFrom"/>) y <c>short</c> (alto bajo <see cref="ShortUnder"/>)
    /// segun su tamaño actual.</summary>
    public static void Watch(Control root)
    {
        root.SizeChanged += (_, e) => Apply(root, e.NewSize.Width, e.NewSize.Height);
    }

    /// <summary>Suscribe la ventana que contiene a <paramref name="view"/> (el TopLevel via
    /// <see cref="TopLevel.GetTopLevel"/>); al engancharse se lee <see cref="TopLevel.ClientSize"/>
    /// y luego cada cambio de tamaño de la ventana.</summary>
    public static void WatchTopLevel(Control view)
    {
        TopLevel? top = null;
        void OnTopSizeChanged(object? sender, SizeChangedEventArgs e) => Apply(view, e.NewSize.Width, e.NewSize.Height);
        view.AttachedToVisualTree += (_, _) =>
        {
            top = TopLevel.GetTopLevel(view);
            if (top is null) return;
            // SizeChanged reports only later changes, so the current client size is applied on
            // attach; otherwise the classes stay unset until the first resize.
            Apply(view, top.ClientSize.Width, top.ClientSize.Height);
            top.SizeChanged += OnTopSizeChanged;
        };
        view.DetachedFromVisualTree += (_, _) =>
        {
            // Unsubscribing on detach keeps a reattach from adding a second handler and stops the
            // window from calling Apply on a detached view.
            if (top is not null) top.SizeChanged -= OnTopSizeChanged;
            top = null;
        };
    }

    public static void Apply(Control control, double width, double height)
    {
        control.Classes.Set("adaptive", true); // los estilos globales de ancho dependen de esta clase
        // Width 720 is wide, 339 is compact and 500 is neither; both cannot hold at once because
        // CompactUnder is below WideFrom.
        control.Classes.Set("wide", width >= WideFrom);
        control.Classes.Set("compact", width < CompactUnder);
        control.Classes.Set("short", height < ShortUnder);
    }
}
