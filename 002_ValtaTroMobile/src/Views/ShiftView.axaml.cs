namespace ValtaTro.Mobile.Views;

using Avalonia.Controls;
using Avalonia.Input;
using ValtaTro.Mobile.Services;
using ValtaTro.Mobile.ViewModels;

public partial class ShiftView : UserControl
{
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (DataContext is not ShiftViewModel vm) return;

        var dbg = vm.Input.IsOpen
            ? $"type:on key:{e.Key} physical:{e.PhysicalKey} sym:{e.KeySymbol} mod:{e.KeyModifiers}"
            : $"type:off key:{e.Key} mod:{e.KeyModifiers}";
        AppState.LogToFile(dbg);

        if (vm.Input.IsOpen)
        {
            if (vm.Input.ApplyKey(e.Key, e.PhysicalKey, e.KeySymbol, e.KeyModifiers))
            {
                AppState.LogToFile("input-consumed-by-input");
                vm.PressIncCommand.Execute(vm.Input.Target);
                e.Handled = true;
                return;
            }
            else
            {
                var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
                if (focused is TextBox)
                {
                    AppState.LogToFile("input-wait-focused-textbox");
                    return;
                }

                AppState.LogToFile("input-closed-fros");
                vm.Input.IsOpen = false;
                vm.Input.Target = null;
            }
        }

        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            if (vm.Input.ApplyKeyStroke(e.KeySymbol))
            {
                AppState.LogToFile("input-consumed-by-input CTRL");
                vm.PressIncCommand.Execute(vm.Input.Target);
                e.Handled = true;
                return;
            }
            else
            {
                if (e.KeySymbol == "&")
                {
                    AppState.LogToFile("input-caps opener");
                    vm.Input.IsOpen = true;
                    return;
                }

                AppState.LogToFile("input-closed-fallback");
                vm.Input.IsOpen = false;
                vm.Input.Target = null;
            }
        }
    }
}
