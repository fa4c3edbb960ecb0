/*
 * Fills a list of users from the terminal database and builds the login screen's subtitle and hint
 * from that list and the saved station settings. The sign-in command takes the touched user,
 * checks the typed password, and calls signIn only when the check passes. Error and Password are
 * the only values here that raise change notifications.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ValtaTro.Sync;
using Warehouse.Business.Entities;

namespace ValtaTro.Mobile.ViewModels
{
    /// <summary>
    /// The cashier login screen: the users to pick from.
    /// </summary>
    public class LoginViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The users of the terminal's database; touching one signs it in, with
        /// its password when it has one. Back leaves kiosk mode; Central opens
        /// the central screen.
        /// </summary>
        public LoginViewModel(Action<User> signIn, Action central, Action leave, bool withoutCentral)
        {
            BackCommand = new Command(leave);
            CentralCommand = new Command(central);
            SignInCommand = new ParamCommand(p =>
            {
                // A parameter that is not a User is ignored and sets no error.
                if (p is not User user) return;
                // A null password is checked as empty; on failure the typed password is kept so it
                // can be corrected.
                if (!user.CheckPassword(Password ?? string.Empty))
                {
                    Error = Tr.T("Wrong password for {0}.", user.Name);
                    return;
                }
                // Error and Password are cleared before signIn runs, so neither is left filled in
                // afterwards.
                Error = string.Empty;
                Password = string.Empty;
                signIn(user);
            });
            try
            {
                // The user with Id 1 is never listed.
                foreach (var user in User.GetAll().Where(u => u.Id != 1)) Users.Add(user);
                var saved = StationSettings.Load().UrlCloud ?? string.Empty;
                // The central URL is shown only when withoutCentral is false and a URL is saved.
                Subtitle = withoutCentral || saved.Length == 0
                    ? Tr.T("Terminal without a central")
                    : Tr.T("Central: {0}", saved);
            }
            catch (Exception ex)
            {
                // Subtitle stays unset after a failure, and any users added before the exception
                // stay in the list.
                Error = Tr.T("The users could not be read: ") + ex.GetBaseException().Message;
            }
            // Runs after the try block, so a failed read with no users still shows the setup hint.
            UsersNote = Users.Count == 0
                ? Tr.T("There are no users yet: sync with a central or set the terminal up.")
                : Tr.T("Who sells? Touch your name.");
            // True when any listed user has a stored encrypted password.
            Guarding = Users.Any(u => !string.IsNullOrEmpty(u.PasswordEncrypted));
        }

        public Command CentralCommand { get; }
        public ParamCommand SignInCommand { get; }

        string password = string.Empty;
        public string Password { get => password; set => SetField(ref password, value); }

        string error = string.Empty;
        /// <summary>
        /// HasError depends on Error, so its change is raised after each set.
        /// </summary>
        public string Error { get => error; set { SetField(ref error, value); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasError))); } }
        public bool HasError => Error.Length > 0;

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
