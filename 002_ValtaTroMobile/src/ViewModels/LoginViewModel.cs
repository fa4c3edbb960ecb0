using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ValtaTro.Mobile.ViewModels
{
    /// <summary>
    /// The cashier login screen: the users to pick from.
    /// </summary>
    public class LoginViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public Command BackCommand { get; init; }

        public string Subtitle { get; init; }

        public string UsersNote { get; init; }
        public bool Guarding { get; init; }

        // Visible users.
        public ObservableCollection<Warehouse.Business.Entities.User> Users { get; } = new();
    }
}
