/*
 * Backs a waiting screen that shows a message and either a spinner or a way out, through a back
 * command or a labelled action button.
 */
namespace ValtaTro.Mobile.ViewModels;

public sealed class BusyViewModel : ViewModelBase
{
    public BusyViewModel(string message, Action back = null,
                         string actionLabel = null, Action action = null)
    {
        Message = message;
        HasBack = back is not null;
        // The command exists even without a callback and then does nothing, so bindings never see
        // null.
        BackCommand = new Command(() => back?.Invoke());
        ActionLabel = actionLabel ?? string.Empty;
        // An action with a null label gets an empty label and stays hidden, so IsBusy remains
        // true.
        HasAction = action is not null && ActionLabel.Length > 0;
        ActionCommand = new Command(() => action?.Invoke());
    }

    public string Message { get; }
    // El spinner se esconde cuando hay un camino, sea el atrás o un botón.
    public bool HasBack { get; }
    public bool IsBusy => !HasBack && !HasAction;
    public Command BackCommand { get; }
    public string ActionLabel { get; }
    public bool HasAction { get; }
    public Command ActionCommand { get; }
}
