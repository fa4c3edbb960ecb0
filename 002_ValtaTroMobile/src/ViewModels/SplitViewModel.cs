/*
 * Lets the user move part of a bill's sent items to another order by choosing, line by line, how
 * much of each quantity to take. Each row clamps its amount between zero and its line's quantity
 * and fires Changed whenever the amount really changes. The parent view model listens to that
 * event to refresh its count, its total and whether the table choice is enabled. Choosing a table
 * passes one (detail id, amount) pair for each row taking more than zero to the callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ValtaTro.Kiosk;
using static ValtaTro.Kiosk.DiningRoom;

namespace ValtaTro.Mobile.ViewModels
{
    // Elige qué platos de la cuenta van a un pedido aparte: cada línea lleva
    // su cantidad y va repartiendo a medida que le das a más o a menos.
    public sealed class SplitViewModel : ViewModelBase
    {
        private readonly Action<IReadOnlyList<SplitPart>> chooseTable;

        public SplitViewModel(ICart cart, Action<IReadOnlyList<SplitPart>> chooseTable, Action cancel)
        {
            this.chooseTable = chooseTable;
            Title = cart.Title;

            // Only lines already sent with a positive quantity can be split; any others get no
            // row.
            foreach (var line in cart.Lines.Where(l => l.Sent && l.Quantity > 0))
            {
                var row = new SplitLineViewModel(line);
                row.Changed += Recalc;
                Lines.Add(row);
            }

            AllCommand = new Command(() =>
            {
                foreach (var line in Lines) line.Taking = line.Max;
            });
            NoneCommand = new Command(() =>
            {
                foreach (var line in Lines) line.Taking = 0;
            });
            // Enabled only while some row takes something; Recalc refreshes this after every row
            // change.
            ChooseTableCommand = new Command(() => chooseTable(Parts()), () => Count > 0);
            CancelCommand = new Command(cancel);
        }

        public string Title { get; }

        public ObservableCollection<SplitLineViewModel> Lines { get; } = new();

        public bool HasLines => Lines.Count > 0;

        /// <summary>
        /// Amounts under 1e-7 count as zero, so leftover floating error doesn't count as a line;
        /// Parts uses the same threshold, so Count always matches the list handed over.
        /// </summary>
        public int Count => Lines.Count(l => l.Taking > 1e-7);

        public string CountText => Tr.T(Count == 1 ? "{0} line" : "{0} lines", Count);

        public string PartTotal => Lines.Sum(l => l.PartTotal).ToString("N2");

        public Command AllCommand { get; }
        public Command NoneCommand { get; }
        public Command ChooseTableCommand { get; }
        public Command CancelCommand { get; }

        private IReadOnlyList<SplitPart> Parts() =>
            Lines.Where(l => l.Taking > 1e-7).Select(l => new SplitPart(l.DetailId, l.Taking)).ToList();

        private void Recalc()
        {
            Raise(nameof(Count));
            Raise(nameof(CountText));
            Raise(nameof(PartTotal));
            ChooseTableCommand.RaiseCanExecuteChanged();
        }
    }

    public sealed class SplitLineViewModel : ViewModelBase
    {
        private readonly CartLine line;
        private double taking;

        public SplitLineViewModel(CartLine line)
        {
            this.line = line;

            IncCommand = new Command(() => Taking = Math.Min(Max, Taking + Step));
            DecCommand = new Command(() => Taking = Math.Max(0, Taking - Step));
            // Toggles: a row already at (about) its maximum goes back to 0, any other amount jumps
            // to the maximum.
            AllCommand = new Command(() => Taking = Taking >= Max - 1e-7 ? 0 : Max);
        }

        public event Action? Changed;

        public long DetailId => line.Detail.DetailId;

        public string Name => line.Name;

        /// <summary>Lo que hay en cuenta: no se puede mover más de esto.</summary>
        public double Max => line.Quantity;

        /// <summary>
        /// Whole quantities step by 1 (Max 3 gives 0, 1, 2, 3); a fractional one steps by all of it
        /// (Max 2.5 gives only 0 or 2.5).
        /// </summary>
        private double Step => Math.Abs(Max - Math.Round(Max)) < 1e-7 ? 1 : Max;

        public string Detail => Tr.T("{0} × {1}", Max.ToString("0.###"), line.PriceOut.ToString("N2"));

        public double Taking
        {
            get => taking;
            set
            {
                var safe = Math.Max(0, Math.Min(Max, value));
                // Set returns false when the clamped value is unchanged, so no notifications or
                // Changed are raised then.
                if (!Set(ref taking, safe)) return;
                Raise(nameof(TakingText));
                Raise(nameof(IsTaking));
                Raise(nameof(IsAll));
                Raise(nameof(PartTotal));
                Changed?.Invoke();
            }
        }

        public string TakingText => Taking.ToString("0.###");

        public bool IsTaking => Taking > 1e-7;

        public bool IsAll => Taking >= Max - 1e-7;

        /// <summary>
        /// Proportional share of the line total: Total 12, Max 3, Taking 2 gives 8; the Max check
        /// avoids dividing by zero.
        /// </summary>
        public double PartTotal => Max > 0 ? line.Total * Taking / Max : 0;

        public Command IncCommand { get; }
        public Command DecCommand { get; }
        public Command AllCommand { get; }
    }
}
