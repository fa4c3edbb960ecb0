/*
 * Lists the context's partners filtered by the search and hands the one touched to the chosen
 * callback, or opens a form to key in a new partner or change an existing one. Refill filters
 * context.Partners into Partners; Open fills the form fields and sets IsNew, which here means the
 * form is showing, for edits as well. Save checks the EditPartner permission, trims the fields,
 * creates or updates, reloads the context's partners, refills the list and passes the saved
 * partner to chosen. The constructor can open straight on the form when asked and allowed.
 */
using System.Collections.ObjectModel;
using ValtaTro.Kiosk;
using Warehouse.Business.Entities;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// Picks the partner of a ticket out of the kiosk's ones, by name, code, phone
/// or card; or keys in a new one, or changes one of them, which is saved and
/// picked at once.
/// </summary>
public sealed class PartnerPickerViewModel : ViewModelBase
{
    private readonly KioskContext context;
    /// <summary>
    /// Called both when a partner is picked from the list and after a save; the caller decides what
    /// happens to this picker then.
    /// </summary>
    private readonly Action<Partner> chosen;
    /// <summary>
    /// Null while the form holds a new partner; Save then creates instead of updating.
    /// </summary>
    private Partner? editing;
    private string search = string.Empty;
    private bool isNew;
    private string error = string.Empty;
    private string name = string.Empty, phone = string.Empty, email = string.Empty,
                   address = string.Empty, note = string.Empty, card = string.Empty;

    public PartnerPickerViewModel(KioskContext context, Action<Partner> chosen, Action cancel, bool startNew)
    {
        this.context = context;
        this.chosen = chosen;
        CancelCommand = new Command(cancel);
        ChooseCommand = new ParamCommand(p => { if (p is Partner partner) chosen(partner); });
        NewCommand = new Command(() => Open(null));
        // Opening the form for an existing partner isn't checked here; Save refuses it without the
        // EditPartner permission.
        EditCommand = new ParamCommand(p => { if (p is Partner partner) Open(partner); });
        ListCommand = new Command(() => IsNew = false);
        SaveCommand = new Command(Save);
        // startNew only takes effect when the user may create; otherwise the picker opens on the
        // list.
        IsNew = startNew && CanCreate;
        // Partners starts empty, so it is filled here before the first search.
        Refill();
    }

    public Command CancelCommand { get; }
    public ParamCommand ChooseCommand { get; }
    public Command NewCommand { get; }
    public ParamCommand EditCommand { get; }
    public Command ListCommand { get; }
    public Command SaveCommand { get; }

    public ObservableCollection<Partner> Partners { get; } = new();

    public bool CanCreate => KioskPermissions.Can(KioskPermissions.EditPartner);

    public bool IsNew
    {
        get => isNew;
        // Switching between list and form clears any Error left from the other.
        private set { if (Set(ref isNew, value)) { Raise(nameof(IsList)); Error = string.Empty; } }
    }

    public bool IsList => !IsNew;

    public string SearchText
    {
        get => search;
        set { if (Set(ref search, value ?? string.Empty)) Refill(); }
    }

    public string Name { get => name; set => Set(ref name, value ?? string.Empty); }
    public string Phone { get => phone; set => Set(ref phone, value ?? string.Empty); }
    public string Email { get => email; set => Set(ref email, value ?? string.Empty); }
    public string Address { get => address; set => Set(ref address, value ?? string.Empty); }
    public string Note { get => note; set => Set(ref note, value ?? string.Empty); }
    public string Card { get => card; set => Set(ref card, value ?? string.Empty); }

    public string Error
    {
        get => error;
        private set { if (Set(ref error, value)) Raise(nameof(HasError)); }
    }

    public bool HasError => Error.Length > 0;

    private void Refill()
    {
        Partners.Clear();
        var text = search.Trim();
        // Each field matches its own way: the name by a case-insensitive substring, the code only
        // as a whole (ignoring case), the phone by an exact substring with a missing phone read as
        // empty, and the card only by exact equality; so "555" finds phone "555-1234" but card
        // "5550" does not.
        foreach (var partner in context.Partners.Where(p => text.Length == 0
                     || p.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                     || p.Code.Equals(text, StringComparison.OrdinalIgnoreCase)
                     || (p.Telephone ?? string.Empty).Contains(text, StringComparison.Ordinal)
                     || p.CardNumber == text))
            Partners.Add(partner);
    }

    /// <summary>The form with the partner's fields, or empty for a new one.</summary>
    private void Open(Partner? partner)
    {
        editing = partner;
        // Nulls from a new (null) partner become empty strings in the setters.
        Name = partner?.Name;
        Phone = partner?.Telephone;
        Email = partner?.Email;
        Address = partner?.Address;
        Note = partner?.Note;
        Card = partner?.CardNumber;
        // The form is shown for both a new and an existing partner.
        IsNew = true;
    }

    private void Save()
    {
        // The permission is checked here because both the new and the edit path end in Save.
        if (!CanCreate)
        {
            Error = Tr.T("Your user cannot do that.");
            return;
        }
        try
        {
            // Every field is trimmed before it is stored.
            var fields = new KioskPartners.Fields(Name.Trim(), Phone.Trim(), Email.Trim(), Address.Trim(), Note.Trim(), Card.Trim());
            var partner = editing is null ? KioskPartners.Create(fields, 0, context.Location.Code) : KioskPartners.Update(editing, fields);
            // El nuevo (o el cambiado) queda en la lista para los tickets siguientes.
            context.ReloadPartners();
            // The list is refilled after the reload so the saved partner shows if it matches the
            // current search.
            Refill();
            chosen(partner);
        }
        catch (Exception ex)
        {
            // The innermost exception's message is shown and the form keeps its fields.
            Error = ex.GetBaseException().Message;
        }
    }
}
