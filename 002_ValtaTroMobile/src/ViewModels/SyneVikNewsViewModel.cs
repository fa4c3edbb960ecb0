using Avalonia.Media;
using ValtaTro.Kiosk;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// El tablero de la pantalla del central: la tarjeta de SyneVik que toca en ese
/// lugar (Promotions.Central), según la licencia y el ritmo de las tarjetas.
/// </summary>
public sealed class SyneVikNewsViewModel : ViewModelBase
{
    private Promotions.Pick pick;

    /// <summary>
    /// The load is started and not awaited, so the board starts hidden with empty texts. The
    /// properties are raised once the load ends.
    /// </summary>
    public SyneVikNewsViewModel() => _ = LoadAsync();

    public bool IsBoardMode => pick is not null;
    public string BoardTitle => pick?.Title ?? string.Empty;
    public string BoardDesc => pick?.Line ?? string.Empty;

    /// <summary>La imagen de la tarjeta: las tarjetas del catálogo no traen ninguna.</summary>
    public IImage? BoardImage { get; private set; }

    private async Task LoadAsync()
    {
        try
        {
            var fingerprint = PlatformHost.Current?.DeviceFingerprint ?? string.Empty;
            // The database open and the pick run off the UI thread.
            pick = await Task.Run(() =>
            {
                TerminalDatabase.EnsureOpen();
                return Promotions.Show(Promotions.Central, fingerprint, DateTime.Now);
            });
        }
        catch (Exception ex)
        {
            // A failure leaves pick null, so the board stays hidden. The properties below are
            // still raised.
            DeviceLog.Write("promos", "central board: " + ex.GetBaseException().Message);
        }
        Raise(nameof(IsBoardMode));
        Raise(nameof(BoardTitle));
        Raise(nameof(BoardDesc));
    }
}
