using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Warehouse.Business.Labels;

namespace ValtaTro.Mobile.ViewModels
{
    /// <summary>
    /// The label templates, made on the tablet.
    /// </summary>
    public class LabelTemplateViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        void Set<T>(ref T f, T v, [CallerMemberName] string n = null!) { f = v; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n)); }

        public ObservableCollection<LabelTemplate> Templates { get; } = new();
        LabelTemplate? selected;
        string current = "", status = "";
        bool busy;

        /// <summary>The template being edited.</summary>
        public LabelTemplate? Selected { get => selected; set => Set(ref selected, value); }

        public string Current { get => current; set => Set(ref current, value); }

        public string Status { get => status; set => Set(ref status, value); }

        /// <summary>True while a save or a layout load is in flight.</summary>
        public bool Busy { get => busy; set => Set(ref busy, value); }

        public Command SaveCommand { get; init; } = null!;
        public Command ClearCommand { get; init; } = null!;
    }
}
