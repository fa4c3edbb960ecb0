/*
 * Turns one licence status and a device fingerprint into display text that is fixed once the
 * constructor returns, plus three editable values (Key, Busy, Message) that raise change
 * notifications through SetField. Activate saves the typed key on a worker thread, setting Busy
 * for the duration, and then shows the result in Message. Back and Logout wait for the refreshed
 * callback to finish before they navigate.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ValtaTro.Kiosk;

namespace ValtaTro.Mobile.ViewModels
{
    // The licence holder's screen — the plan, the code, sending it over, buying, logging out.
    public class LicenseViewModel : INotifyPropertyChanged
    {
        public LicenseViewModel(string fingerprint, bool withCentral, KioskLicense.Status status,
                                Action back, Action logout, Func<Task> refreshed)
        {
            // Status kinds other than Licensed and Granted get free-version text, worded by
            // withCentral: any other kind with withCentral true reads "Free version (the central
            // grants no licence)".
            KindText = status.Kind switch
            {
                KioskLicense.Kind.Licensed => Tr.T("Licensed on this device"),
                KioskLicense.Kind.Granted => Tr.T("Licensed through the central"),
                _ => withCentral ? Tr.T("Free version (the central grants no licence)") : Tr.T("Free version")
            };
            IsPaid = !status.IsFree;
            IsFree = status.IsFree;
            StatusText = status.Reason;
            Code = KioskLicense.Code(fingerprint);
            HasCode = Code.Length > 0;
            // With no current platform host, the app version becomes an empty string.
            VersionText = Tr.T("ValtaTro {0} · licence {1}", PlatformHost.Current?.AppVersion.Version ?? "", KioskLicense.Version);
            ActivateCommand = new Command(async () =>
            {
                Busy = true;
                // The key is copied before the worker starts, so the save uses the text entered
                // when the command ran, even if Key changes meanwhile.
                var key = Key;
                // TrySave runs off the UI thread, and its out reason is returned inside the tuple
                // because the lambda can return only one value.
                var (saved, refused) = await Task.Run(() =>
                    (KioskLicense.TrySave(fingerprint, key, DateTime.Now, out var why), why));
                Busy = false;
                // On success a fixed confirmation is shown; on failure, the reason TrySave gave.
                Message = saved ? Tr.T("The key is saved: this device is licensed.") : refused;
            });
            BuyCommand = new Command(() => PlatformHost.Current?.OpenLink(KioskLicense.BuyUrl));
            // Al salir, el estado pudo cambiar: los vínculos de las tarjetas se releen.
            BackCommand = new Command(async () => { await refreshed(); back(); });
            // Logout also awaits the refresh before the logout action runs.
            LogoutCommand = new Command(async () => { await refreshed(); logout(); });
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every assignment raises PropertyChanged, even when the value is unchanged; the property
        /// name is filled in by CallerMemberName.
        /// </summary>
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
        /// <summary>
        /// HasMessage is computed from Message, so its change is raised by hand after each set.
        /// </summary>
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
