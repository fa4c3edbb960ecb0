using System;
using System.Collections.Generic;

namespace ValtaTro.Sync;

/// <summary>
/// Reglas del anti-duplicado de tickets: cuándo un dato sirve para distinguir
/// dos tickets y si un ticket que llega es el mismo que ya está guardado.
/// Son funciones puras, sin base ni red, así que toda la lógica queda
/// comprobable sin montar una caja.
/// </summary>
public static class TicketRepetido
{
    /// <summary>
    /// El día de un documento desde el que se compara. Con
    /// <paramref name="aHoraLocal"/> se pasa primero a hora local.
    /// </summary>
    public static DateTime FechaParaComparar(DateTime fechaDelDocumento, bool aHoraLocal)
        => aHoraLocal ? fechaDelDocumento.ToLocalTime().Date : fechaDelDocumento.Date;

    /// <summary>
    /// La fecha de un documento sirve para distinguir un ticket de otro solo
    /// cuando hay una de verdad. Una fecha por defecto
    /// (<c>DateTime.MinValue</c>) queda en el año 1, y nada real se le parece.
    /// </summary>
    public static bool SirveParaDistinguir(DateTime fecha) => fecha.Year > 1;

    /// <summary>
    /// La caja sirve para distinguir un ticket solo si hay una (id positivo)
    /// y el ticket trae líneas. Sin detalles no queda nada por comparar.
    /// </summary>
    public static bool CashierCanDistinguish(long? cashierId, int lineCount)
        => cashierId.HasValue && cashierId.Value > 0L && lineCount > 0;

    public static DateTime IssueTimeForComparison(DateTime issued, bool toLocalTime)
        => toLocalTime ? issued.ToLocalTime() : issued;

    public static bool MomentCanDistinguish(DateTime issued, int lineCount)
        => SirveParaDistinguir(issued) && lineCount > 0;

    /// <summary>
    /// Dos instantes que distan a lo sumo esto se consideran el mismo.
    /// </summary>
    public static readonly TimeSpan MomentTolerance = TimeSpan.FromMinutes(2);

    public static bool IssuedAtTheSameMoment(IEnumerable<DateTime> storedIssueTimes, DateTime issued)
    {
        foreach (var stored in storedIssueTimes)
        {
            if ((stored - issued).Duration() <= MomentTolerance)
                return true;
        }

        return false;
    }
}
