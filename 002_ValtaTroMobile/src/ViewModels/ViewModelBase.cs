using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia.Threading;

namespace ValtaTro.Mobile.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        protected ViewModelBase()
        {
            ThemeCommand = new Command(Theme.Toggle);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Pulsador oscuro/claro. Lo llevan todas las vistas, no solo el menú:
        /// si no, el local decide una vez y se queda con ello.
        /// </summary>
        public Command ThemeCommand { get; }

        /// <summary>
        /// El texto del botón y su icono: con tema claro se muestra la luna,
        /// que es a lo que se cambia pulsando.
        /// </summary>
        public bool IsLightTheme => Theme.IsLight;

        // El mismo pulsador con los nombres que usan las vistas.
        public Command ToggleThemeCommand => ThemeCommand;
        public Command AlternarOscuro => ThemeCommand;
        public bool IsDark => !IsLightTheme;
        public bool IsDarkTheme => IsDark;
        public bool Oscuro => IsDark;

        protected void WatchTheme() => Theme.Changed += OnThemeChanged;

        private void OnThemeChanged()
        {
            foreach (var name in new[] { nameof(IsLightTheme), nameof(IsDark), nameof(IsDarkTheme), nameof(Oscuro) })
                Raise(name);
        }

        // El toque es el caso normal: casi todo lo que se bindea a entero o
        // cadena —cantidades, totales, el estado de carga— no cambia entre una
        // muestra y la siguiente, y cada aviso hace recalcular cabecera, cola,
        // mesas y botones enteros.
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }

        protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public sealed class Command : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool>? canExecute;

        public Command(Action execute, Func<bool>? canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

        public void Execute(object? parameter) => execute();

        public void RaiseCanExecuteChanged()
        {
            if (Dispatcher.UIThread.CheckAccess()) CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            else Dispatcher.UIThread.Post(() => CanExecuteChanged?.Invoke(this, EventArgs.Empty));
        }
    }

    public sealed class ParamCommand : ICommand
    {
        private readonly Action<object?> execute;

        public ParamCommand(Action<object?> execute) => this.execute = execute;

        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => execute(parameter);
    }
}
