using System.ComponentModel;
using System.Runtime.CompilerServices;
using Warehouse.Business.Labels;

namespace ValtaTro.Mobile.ViewModels
{
    /// <summary>
    /// The label printer set up on this device, with Test, Save and Forget.
    /// </summary>
    public class LabelPrinterViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        void Set<T>(ref T fld, T v, [CallerMemberName] string? n = null) { fld = v; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n)); }

        long appVersion;
        /// <summary>The app's version number.</summary>
        public long AppVersion { get => appVersion; set => Set(ref appVersion, value); }

        double width, height, paperGap, backfeed = 3, speed, density;
        string version = "L", status = "", validity = "";

        /// <summary>Millimetres across the strip.</summary>
        public double Width { get => width; set => Set(ref width, value); }

        /// <summary>Millimetres long the strip is.</summary>
        public double Height { get => height; set => Set(ref height, value); }

        public string Validity { get => validity; set => Set(ref validity, value); }

        public bool RegistrationMode { get; set => Set(ref field, value); }

        public double BackfeedMm { get => backfeed; set => Set(ref backfeed, value); }

        /// <summary>Millimetres between labels.</summary>
        public double PaperGap { get => paperGap; set => Set(ref paperGap, value); }

        /// <summary>Millimetres per second.</summary>
        public double Speed { get => speed; set => Set(ref speed, value); }

        /// <summary>Print density.</summary>
        public double Density { get => density; set => Set(ref density, value); }

        public string Version { get => version; set => Set(ref version, value); }

        public bool HasValidity { get => field; set => Set(ref field, value); }

        public string Status { get => status; set => Set(ref status, value); }

        public Command TestCommand { get; init; } = null!;
        public Command SaveCommand { get; init; } = null!;
        public Command ForgetCommand { get; init; } = null!;
    }
}
