using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ValtaTro.Mobile.ViewModels
{
    // The licence holder's screen — the plan, the code, sending it over, buying, logging out.
    public class LicenseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        // The licence code's field.
        string _key = "";
        public string Key { get => _key; set => SetField(ref _key, value); }

        bool _busy;
        public bool Busy { get => _busy; set => SetField(ref _busy, value); }

        string _message = "";
        public string Message { get => _message; set { SetField(ref _message, value); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasMessage))); } }
        public bool HasMessage => Message.Length > 0;

        public string KindText { get; init; }
        public bool IsPaid { get; init; }
        public bool IsFree { get; init; }
        public string StatusText { get; init; }
        public string Code { get; init; }
        public bool HasCode { get; init; }
        public string VersionText { get; init; }

        public Command ActivateCommand { get; init; }
        public Command BuyCommand { get; init; }
        public Command BackCommand { get; init; }
        public Command LogoutCommand { get; init; }
    }
}
