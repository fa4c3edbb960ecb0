using Warehouse.Business.Entities;

namespace ValtaTro.Sync;

/// <summary>
/// Qué se copia en el escritorio cuando llega un artículo ya conocido: todo
/// salvo el nombre.
/// </summary>
/// <remarks>
/// El nombre largo de la mercancía no es un dato sucio que haya que corregir. Es
/// una decisión, y en este negocio es práctica común y legítima: la mercancía se
/// nombra a mano, con la talla y el color, mucho después de darse de alta. Pisarle
/// el nombre con el que llega borraría justo lo que la tienda había escrito a mano.
/// Por eso este traspaso no toca el nombre.
/// </remarks>
public static class NombreDeMercancia
{
    /// <summary>
    /// Todo lo que el escritorio se queda del artículo que llega, salvo el nombre.
    /// </summary>
    public static void CopiarLoQueNoEsNombre(Item existente, ImportExportItemSync recibido)
    {
        if (existente == null)
        {
            throw new ArgumentNullException(nameof(existente));
        }
        if (recibido == null)
        {
            throw new ArgumentNullException(nameof(recibido));
        }

        existente.Description = recibido.Description;
        existente.MUnit = recibido.Unit;
        existente.BarCode = recibido.Barcode;
        existente.BarCode2 = recibido.Barcode2;
        existente.BarCode3 = recibido.Barcode3;
        existente.Catalog = recibido.Catalog1;
        existente.Catalog2 = recibido.Catalog2;
        existente.Catalog3 = recibido.Catalog3;
    }

    /// <summary>
    /// ¿Trae el artículo que llega un nombre distinto del que el escritorio ya tiene?
    /// </summary>
    /// <remarks>
    /// Se comparan el nombre y el segundo nombre, de forma exacta; un nombre vacío
    /// y uno ausente cuentan como iguales. Si no llega artículo, no hay diferencia.
    /// </remarks>
    public static bool ElEscritorioLoTieneDistinto(Item enLaWeb, ImportExportItemSync recibido)
    {
        if (enLaWeb == null)
        {
            throw new ArgumentNullException(nameof(enLaWeb));
        }
        if (recibido == null)
        {
            return false;
        }

        return !Iguales(enLaWeb.Name, recibido.Name) || !Iguales(enLaWeb.Name2, recibido.Name2);
    }

    private static bool Iguales(string? a, string? b) => string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.Ordinal);
}
