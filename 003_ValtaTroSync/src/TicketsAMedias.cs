using System.Collections.Generic;
using System.Linq;

namespace ValtaTro.Sync;

/// <summary>
/// Regla de los tickets que llegan a medias: lo cobrado supera lo que suman
/// sus líneas.
/// </summary>
public static class TicketsAMedias
{
    /// <summary>
    /// Diferencia entre lo cobrado y lo de las líneas que todavía se deja
    /// pasar.
    /// </summary>
    public const double Tolerancia = 1.0;

    public static bool LlegaAMedias(IEnumerable<ItemDetailSync>? items, IEnumerable<PaymentSync>? cobros, out double diferencia)
        => LlegaAMedias(items, cobros, true, out diferencia);

    /// <summary>
    /// <paramref name="vatIncluded"/> dice si los importes de la línea ya
    /// traen el impuesto; si no, se suma <em>VatOut</em> por la cantidad.
    /// </summary>
    public static bool LlegaAMedias(IEnumerable<ItemDetailSync>? items, IEnumerable<PaymentSync>? cobros, bool vatIncluded, out double diferencia)
    {
        double aCobrar = AmountWithVat(items, vatIncluded);
        double cobrado = cobros == null ? 0 : cobros.Sum(p => p.AmountTotal);
        diferencia = cobrado - aCobrar;
        return diferencia > Tolerancia;
    }

    public static double AmountWithVat(IEnumerable<ItemDetailSync>? items, bool vatIncluded)
        => items == null ? 0
            : items.Sum(i => i.AmountTotal + (vatIncluded ? 0 : (i.VatOut ?? 0) * i.Qtty));
}
