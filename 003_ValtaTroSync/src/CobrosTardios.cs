using System;
using System.Collections.Generic;
using System.Linq;

namespace ValtaTro.Sync;

/// <summary>
/// One amount collected for a given payment type.
/// </summary>
public readonly record struct CobroPorTipo(long TipoId, double Importe);

/// <summary>
/// Collections that reached us too late.
/// </summary>
public static class CobrosTardios
{
	/// <summary>
	/// What each payment type received beyond what is already posted for it.
	///
	/// Both sides are summed per type before they are compared. Only a type whose
	/// shortfall exceeds the tolerance lands in the result, as one line rounded to
	/// two decimals, and never as a negative one.
	/// </summary>
	public static List<CobroPorTipo> Faltantes(
		IEnumerable<CobroPorTipo> guardados,
		IEnumerable<CobroPorTipo> recibidos,
		double tolerancia)
	{
		var posted = SumarPorTipo(guardados);
		var received = SumarPorTipo(recibidos);

		var owed = new List<CobroPorTipo>();
		foreach (var haber in received.OrderBy((KeyValuePair<long, double> p) => p.Key))
		{
			var falta = haber.Value - posted.GetValueOrDefault(haber.Key);
			if (falta > tolerancia)
			{
				owed.Add(new CobroPorTipo(haber.Key, Math.Round(falta, 2)));
			}
		}
		return owed;
	}

	/// <summary>
	/// The currency each payment type came in under, with the types that came in
	/// under two currencies dropped rather than guessed at.
	/// </summary>
	public static Dictionary<long, long> SingleCurrencyPerType(IEnumerable<(long TipoId, long CurrencyId)> received)
	{
		var detected = new Dictionary<long, long>();
		var ambiguous = new HashSet<long>();
		foreach (var (tipoId, currencyId) in received ?? Enumerable.Empty<(long, long)>())
		{
			if (detected.TryGetValue(tipoId, out var earlier))
			{
				if (earlier != currencyId)
				{
					ambiguous.Add(tipoId);
				}
				continue;
			}
			detected[tipoId] = currencyId;
		}

		foreach (var tipoId in ambiguous)
		{
			detected.Remove(tipoId);
		}
		return detected;
	}

	private static Dictionary<long, double> SumarPorTipo(IEnumerable<CobroPorTipo> cobros)
	{
		var totales = new Dictionary<long, double>();
		foreach (var cobro in cobros ?? Enumerable.Empty<CobroPorTipo>())
		{
			totales[cobro.TipoId] = totales.GetValueOrDefault(cobro.TipoId) + cobro.Importe;
		}
		return totales;
	}
}
