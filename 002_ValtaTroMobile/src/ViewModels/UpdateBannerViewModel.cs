/*
 * Checks once, at construction, for a newer release. If one is found, it sets the banner text and
 * enables the download command, which opens the release link through the platform host.
 */
using System;
using System.Threading.Tasks;

namespace ValtaTro.Mobile.ViewModels
{
    public sealed class UpdateBannerViewModel : ViewModelBase
    {
        private bool available;
        private string text = "";
        private string url = "";

        public UpdateBannerViewModel()
        {
            // The command is enabled only while available is true. Available's setter raises
            // CanExecuteChanged so the button updates.
            DownloadCommand = new Command(Download, () => available);
            _ = LookAsync();
        }

        public string Installed => PlatformHost.Current?.AppVersion.Version ?? "";

        public bool Available
        {
            get => available;
            private set { if (Set(ref available, value)) DownloadCommand.RaiseCanExecuteChanged(); }
        }

        public string Text
        {
            get => text;
            private set => Set(ref text, value);
        }

        public Command DownloadCommand { get; }

        private async Task LookAsync()
        {
            var release = await UpdateCheck.NewerThanInstalledAsync();
            // Null means no newer release, so Text stays empty and the command stays disabled.
            if (release is null) return;

            // The url is stored before Available flips, so the link is ready once the button
            // enables.
            url = release.Url;
            Text = Tr.T("There is a newer version: {0}", release.VersionName);
            Available = true;
        }

        private void Download()
        {
            // A blank url or a missing host does nothing.
            if (!string.IsNullOrWhiteSpace(url)) PlatformHost.Current?.OpenLink(url);
        }
    }
}
