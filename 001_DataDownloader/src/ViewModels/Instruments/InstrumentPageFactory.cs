using DataDownloader.Models;
using DataDownloader.Services;
using System;
using System.Collections.Generic;

namespace DataDownloader.ViewModels.Instruments
{
    /// <summary>Chooses which page to show for a device entry with measurement support.</summary>
    public static class InstrumentPageFactory
    {
        /// <summary>The names Device.Page may carry. Anything else falls back to the standard page, so the names are
        /// named once, here, because a typo in a string literal would silently route a driver back to the standard page.</summary>
        public const string FileImportPageKey = "FileImport";
        public const string SerialDumpPageKey = "SerialDump";
        public const string Irr2PageKey = "Irr2";
        public const string F709PageKey = "F709";
        public const string F125BPageKey = "F125B";

        /// <summary>The instrument pages that talk to a driver, i.e. the ones whose settings decide how it talks.</summary>
        public static IReadOnlyList<string> DriverPageKeys { get; } = new[]
        {
            SerialDumpPageKey,
            Irr2PageKey,
            F709PageKey,
            F125BPageKey,
        };

        /// <summary>
        /// Builds the view model for the page named in device.Page. Names are compared ignoring
        /// case, and a blank name means the standard page.
        /// </summary>
        public static InstrumentPageViewModel Create(
            Device device,
            IDialogService dialogService,
            Action<string> reportStatus,
            IReadOnlyList<Device>? catalog = null)
        {
            // Only the device is checked for null. The other arguments are passed through to the
            // page as they are.
            ArgumentNullException.ThrowIfNull(device);

            string page = string.IsNullOrWhiteSpace(device.Page) ? Device.StandardPageKey : device.Page;

            if (string.Equals(page, FileImportPageKey, StringComparison.OrdinalIgnoreCase))
            {
                return new FileImportPageViewModel(device, dialogService, reportStatus);
            }

            if (string.Equals(page, Irr2PageKey, StringComparison.OrdinalIgnoreCase))
            {
                return new Irr2PageViewModel(device, dialogService, reportStatus, catalog);
            }

            if (string.Equals(page, F709PageKey, StringComparison.OrdinalIgnoreCase))
            {
                return new F709PageViewModel(device, dialogService, reportStatus, catalog);
            }

            if (string.Equals(page, F125BPageKey, StringComparison.OrdinalIgnoreCase))
            {
                return new F125BPageViewModel(device, dialogService, reportStatus, catalog);
            }

            if (string.Equals(page, SerialDumpPageKey, StringComparison.OrdinalIgnoreCase))
            {
                return new SerialDumpPageViewModel(device, dialogService, reportStatus, catalog);
            }

            // This name, like the standard page's, is not listed in DriverPageKeys.
            if (string.Equals(page, Device.NotImplementedPageKey, StringComparison.OrdinalIgnoreCase))
            {
                return new NotImplementedPageViewModel(device, dialogService, reportStatus);
            }

            // An unknown name is reported and then shown as the standard page rather than failing.
            // A blank Page falls back silently.
            if (!string.Equals(page, Device.StandardPageKey, StringComparison.OrdinalIgnoreCase))
            {
                reportStatus($"'{device.Name}' asks for an unknown page '{device.Page}'; showing the standard page.");
            }

            return new StandardInstrumentPageViewModel(device, dialogService, reportStatus, catalog);
        }
    }
}
