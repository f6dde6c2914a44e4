using System;
using DataDownloader.Models;
using DataDownloader.Services;

namespace DataDownloader.ViewModels.Instruments;

/// <summary>
/// What the app shows for an instrument whose driver is not built yet.
///
/// A supported instrument has to be explained rather than absent. This says what it is, without offering
/// a download that cannot happen.
/// </summary>
public sealed class NotImplementedPageViewModel : InstrumentPageViewModel
{
    /// <summary>
    /// Takes no driver or connection services, since this page never talks to the instrument.
    /// </summary>
    public NotImplementedPageViewModel(Device device, IDialogService dialogService, Action<string> reportStatus)
        : base(device, dialogService, reportStatus)
    {
    }

    public string Headline => "Not yet implemented";

    /// <summary>
    /// Built from the device name each time it is read rather than fixed at construction.
    /// </summary>
    public string Explanation =>
        Device.Name + " is a supported instrument, but its download has not been built into this app yet. "
        + "It is listed here so you can see it is on the way. Nothing on this page connects to the instrument.";
}
