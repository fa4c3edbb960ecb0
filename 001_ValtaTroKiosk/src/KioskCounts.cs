namespace ValtaTro.Kiosk;

using Warehouse.Business;

/// <summary>Volume of the local copy of the catalogue — what the label should reassure the operator about.</summary>
public sealed record KioskCounts(int Users, int Locations, int Items, int Partners, int PaymentTypes, int Currencies)
{
    public override string ToString() => string.Format(Translator.GetString("{0} items · {1} partners · {2} users · {3} locations · {4} payment types · {5} currencies"), Items, Partners, Users, Locations, PaymentTypes, Currencies);
}
