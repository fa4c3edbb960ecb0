using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ValtaTro.Mobile.ViewModels
{
    /// <summary>
    /// Editing one receipt line: the quantity, discount and price go into the numeric panel,
    /// with a plain-text note and a kitchen note beside them.
    /// </summary>
    public class LineEditorViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        void Set<T>(ref T field, T value, [CallerMemberName] string? name = null) { field = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }

        public string Title { get; init; } = "";
        public Command CancelCommand { get; init; } = null!;
        /// <summary>
        /// A null error becomes "". HasError is announced with every change because it is derived
        /// from Error.
        /// </summary>
        public string Error { get => error; set { Set(ref error, value ?? ""); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasError))); } }
        string error = "";
        public bool HasError => Error.Length > 0;

        public Command RemoveCommand { get; init; } = null!;
        public bool CanRemove { get; init; }

        public Command ApplyCommand { get; init; } = null!;

        // --- quantity ---------------------------------------------------
        /// <summary>True while the quantity field is the numeric one receiving keypad digits.</summary>
        public bool QuantityActive { get; init; }
        public Command SelectQuantityCommand { get; init; } = null!;

        public bool AllowQuantity { get; init; }
        public string QuantityLabel { get; init; } = "";
        public string Quantity { get => qty; set => Set(ref qty, value); }
        string qty = "";

        // --- discount ---------------------------------------------------
        /// <summary>True while the discount is the numeric panel's subject.</summary>
        public bool DiscountActive { get; init; }
        public Command SelectDiscountCommand { get; init; } = null!;

        public bool AllowDiscount { get; init; }
        public string DiscountText { get; init; } = "";

        // --- altered price ----------------------------------------------
        public bool PriceActive { get; init; }
        public Command SelectPriceCommand { get; init; } = null!;

        public bool AllowPrice { get; init; }
        public string PriceLabel { get; init; } = "";
        public string PriceText { get; init; } = "";

        // --- notes: plain text and kitchen copy -------------------------
        public bool PlainNote { get; init; }
        public string Note { get => note; set => Set(ref note, value); }
        string note = "";

        /// <summary>Whether the line carries a kitchen-only note (for the note button's lit state).</summary>
        public bool HasKitchenNote { get; init; }
        public Command KitchenNoteCommand { get; init; } = null!;
        public string KitchenSummaryText { get; init; } = "";

        public ParamCommand KeyCommand { get; init; } = null!;
    }
}
