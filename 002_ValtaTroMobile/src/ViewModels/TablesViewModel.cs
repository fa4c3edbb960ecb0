/*
 * Runs the table-picking screen. It loads the dining rooms, restores the saved choice, and fills
 * Tables with one tile per table of the chosen room; open tables show their line count and total.
 * Touching a tile opens that table. If a source table was given, the touch instead moves that
 * table's account, or only the given parts, to the touched table through DiningRoom.Split. Room
 * and status queries run inside Task.Run, and the collections are filled after the await. The
 * constructor subscribes to BackgroundSync, and Dispose removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ValtaTro.Kiosk;
using static ValtaTro.Kiosk.DiningRoom;
using Warehouse.Business.Entities;

namespace ValtaTro.Mobile.ViewModels
{
    public sealed class TablesViewModel : ViewModelBase, IDisposable
    {
        private readonly KioskContext context;
        private readonly Action<Location> openTable;
        /// <summary>
        /// When non-null the screen is in move mode, and Touch moves lines instead of opening the
        /// table.
        /// </summary>
        private readonly Location? moveFrom;
        /// <summary>
        /// Null means the whole account moves and merge permission is checked. Non-null means only
        /// these parts move, split permission is checked, and MoveTitle shows their count.
        /// </summary>
        private readonly IReadOnlyList<SplitPart>? parts;
        /// <summary>
        /// Zero or less means no dining room is chosen. NeedsSalon, HasSalon and RefreshAsync all
        /// branch on this.
        /// </summary>
        private long salonId;
        private string salonName = "";
        private string notice = "";

        public TablesViewModel(KioskContext context,
                               Action<Location> openTable,
                               Action openStore,
                               Action logout,
                               Action openCentral,
                               Location? moveFrom = null,
                               IReadOnlyList<SplitPart>? parts = null)
        {
            this.context = context;
            this.openTable = openTable;
            this.moveFrom = moveFrom;
            this.parts = parts;
            Salones = new ObservableCollection<Salon>();

            BackgroundSync.Instance.Changed += OnSyncChanged;

            OpenTableCommand = new ParamCommand(p => { if (p is TableTile t) Touch(t.Table); });
            PickSalonCommand = new ParamCommand(p =>
            {
                if (p is Salon s)
                {
                    // Hands the choice to DiningRoom as well as keeping it locally in salonId.
                    DiningRoom.SelectSalon(s.Group.Id);
                    salonId = s.Group.Id;
                    Refresh();
                }
            });
            // A zero id makes RefreshAsync clear the tiles and show the room picker title.
            ChangeSalonCommand = new Command(() => { salonId = 0; Refresh(); });
            RefreshCommand = new Command(Refresh);
            StoreCommand = new Command(openStore);
            LogoutCommand = new Command(logout);
            CentralCommand = new Command(openCentral);

            WatchTheme();
            // Not awaited; LoadAsync catches its own exceptions into Notice.
            _ = LoadAsync();
        }

        public ObservableCollection<TableTile> Tables { get; } = new();

        private async Task LoadAsync()
        {
            try
            {
                // Both reads run in one worker call, which returns the room list and the saved
                // room id together.
                var (all, saved) = await Task.Run(() => (DiningRoom.Salones(context.Location), DiningRoom.SelectedSalon()));
                Salones.Clear();
                foreach (var s in all) Salones.Add(s);
                salonId = saved;

                // Un solo comedor no merece una pantalla aparte.
                if (salonId <= 0 && Salones.Count == 1) salonId = Salones[0].Group.Id;

                await RefreshAsync();
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps to the innermost exception, so the notice shows the
                // root message.
                Notice = ex.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Removes the handler added in the constructor, so the singleton stops raising sync
        /// changes on this instance.
        /// </summary>
        public void Dispose() => BackgroundSync.Instance.Changed -= OnSyncChanged;

        private void OnSyncChanged()
        {
            Raise(nameof(SyncStatus));
            Raise(nameof(HasSyncStatus));
        }

        public string SyncStatus => BackgroundSync.Instance.Status;

        public bool HasSyncStatus => SyncStatus.Length > 0;

        // ---------------------------------------------------------------- mover

        public bool IsMoving => moveFrom != null;

        /// <summary>
        /// For example, three parts from table "5" give "Choose where the 3 lines of 5 go".
        /// </summary>
        public string MoveTitle => moveFrom is null ? ""
            : parts is null ? Tr.T("Choose where the account of {0} goes", moveFrom.Name)
                            : Tr.T("Choose where the {0} lines of {1} go", parts.Count, moveFrom.Name);

        public string Notice
        {
            get => notice;
            private set
            {
                if (Set(ref notice, value)) Raise(nameof(HasNotice));
            }
        }

        public bool HasNotice => Notice.Length > 0;

        private void Touch(Location table)
        {
            if (moveFrom is null) { openTable(table); return; }
            _ = MoveAsync(table);
        }

        private async Task MoveAsync(Location target)
        {
            // If the permission is denied, only the notice is set and Split is never called.
            if (KioskPermissions.Cannot(parts is null ? "resSTMergeOperation" : "resSTSplitOperation"))
            {
                Notice = Tr.T("Your user cannot do that.");
                return;
            }

            try
            {
                var source = moveFrom!;
                var chosen = parts;
                var moved = await Task.Run(() => DiningRoom.Split(context, source, target, chosen));
                // Split returns the number of lines moved: 1 gives "1 line to X" and 4 gives "4
                // lines to X". The target table then opens.
                Notice = Tr.T(moved == 1 ? "{0} line to {1}." : "{0} lines to {1}.", moved, target.Name);
                openTable(target);
            }
            catch (Exception ex)
            {
                Notice = ex.GetBaseException().Message;
                // After a failure the tiles are reloaded so they show the current state.
                await RefreshAsync();
            }
        }

        public string UserName => context.User.Name;

        public ObservableCollection<Salon> Salones { get; }

        public bool NeedsSalon => salonId <= 0;

        public bool HasSalon => salonId > 0;

        public string SalonName
        {
            get => salonName;
            private set => Set(ref salonName, value);
        }

        public ParamCommand OpenTableCommand { get; }
        public ParamCommand PickSalonCommand { get; }
        public Command ChangeSalonCommand { get; }
        public Command RefreshCommand { get; }
        public Command StoreCommand { get; }
        public Command LogoutCommand { get; }
        public Command CentralCommand { get; }

        private void Refresh() => _ = RefreshAsync();

        private async Task RefreshAsync()
        {
            // Clears first so the old room's tiles vanish while the new status loads.
            Tables.Clear();
            Raise(nameof(NeedsSalon));
            Raise(nameof(HasSalon));

            if (salonId <= 0)
            {
                SalonName = Tr.T("Choose the dining room");
                return;
            }

            // Falls back to a generic name when the id is not in Salones, such as a saved id for
            // an unlisted room.
            SalonName = Salones.FirstOrDefault(s => s.Group.Id == salonId)?.Group.Name
                        ?? Tr.T("Dining room");

            // Keeps the id from before the await so the check below can spot a room change made
            // meanwhile.
            var salon = salonId;
            var list = await Task.Run(() => DiningRoom.Status(salon, context.Location));

            // ¿Se ha cambiado de salón mientras se miraban las mesas?
            if (salon != salonId) return;

            // Cleared again because an overlapping refresh of the same room may have filled Tables
            // during the await. Without this, tiles would be duplicated.
            Tables.Clear();
            foreach (var table in list)
            {
                // Free tables show "Free" and an empty total. Open ones show the line count and
                // the total formatted with "N2", which gives two decimals with group separators.
                Tables.Add(new TableTile(
                    table.Table,
                    table.Table.Name,
                    table.IsOpen,
                    table.IsOpen ? Tr.T(table.Lines == 1 ? "{0} line" : "{0} lines", table.Lines) : Tr.T("Free"),
                    table.IsOpen ? table.Total.ToString("N2") : ""));
            }
        }
    }

    /// <summary>
    /// One table as shown on screen. Table is the location that OpenTableCommand passes to Touch.
    /// </summary>
    public sealed record TableTile(
        Warehouse.Business.Entities.Location Table,
        string Name,
        bool IsOpen,
        string State,
        string Total);
}
