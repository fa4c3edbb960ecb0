/*
 * Lists the label templates kept on this device and lets one be picked, its definition edited as
 * text, and saved back. The constructor starts Load, which fetches the templates on a worker
 * thread and fills the observable collection. Choose copies the picked template's definition into
 * Current, and Save writes Current back onto the selected template and commits it. Busy is set
 * during each load and save, and errors land in Status.
 */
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
        /// <summary>Reads the templates this device keeps (they come with the central's catalogue).</summary>
        public LabelTemplateViewModel(Action back)
        {
            BackCommand = new Command(back);
            ChooseCommand = new ParamCommand(p => Choose(p as LabelTemplate));
            SaveCommand = new Command(Save);
            // Clear empties only the edited text; the template keeps its stored definition until
            // Save.
            ClearCommand = new Command(() => Current = "");
            // Not awaited: the constructor returns while the templates are still loading.
            Load();
        }

        public Command BackCommand { get; }
        public ParamCommand ChooseCommand { get; }
        public bool HasSelected => Selected is not null;

        async void Load()
        {
            Busy = true;
            try
            {
                // The query and the list copy run off the calling thread. The collection is
                // cleared and refilled after the await, so a reload replaces the list and does not
                // append to it.
                var all = await Task.Run(() => LabelTemplate.GetAll(true).ToList());
                Templates.Clear();
                foreach (var template in all) Templates.Add(template);
                Status = Templates.Count == 0
                    ? Tr.T("This device has no label templates: they come with the central's catalogue.")
                    : "";
            }
            catch (Exception ex)
            {
                Status = ex.GetBaseException().Message;
            }
            finally { Busy = false; }
        }

        void Choose(LabelTemplate? template)
        {
            Selected = template;
            Current = template?.Definition ?? "";
            // HasSelected is computed from Selected, so its change is raised by hand.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasSelected)));
        }

        /// <summary>Keeps the edited definition in the chosen template.</summary>
        async void Save()
        {
            var template = Selected;
            // Without a selection nothing is written; only the message is shown.
            if (template is null) { Status = Tr.T("Choose a template first."); return; }
            Busy = true;
            try
            {
                // A null Current is stored as empty text.
                template.Definition = Current ?? "";
                await Task.Run(template.CommitChanges);
                Status = Tr.T("Template {0} saved.", template.Name);
            }
            catch (Exception ex)
            {
                Status = ex.GetBaseException().Message;
            }
            finally { Busy = false; }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        void Set<T>(ref T field, T value, [CallerMemberName] string name = null!) { field = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }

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
