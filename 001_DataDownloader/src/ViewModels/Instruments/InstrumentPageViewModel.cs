/*
 * Base for instrument pages: holds the device, dialogs and a status callback, numbers the device's
 * instruction steps once, and clears the status whenever the page turns busy.
 */
using System;
using System.Collections.Generic;
using DataDownloader.Models;
using DataDownloader.Services;
using DataDownloader.Utilities;

namespace DataDownloader.ViewModels.Instruments;

public abstract class InstrumentPageViewModel : ObservableObject
{
    private readonly Action<string> _reportStatus;

    protected InstrumentPageViewModel(Device device, IDialogService dialogService, Action<string> reportStatus)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(dialogService);
        ArgumentNullException.ThrowIfNull(reportStatus);

        Device = device;
        DialogService = dialogService;
        _reportStatus = reportStatus;
        InstructionSteps = NumberedInstruction.FromSteps(device.Instructions.Steps);

        PropertyChanged += (_, e) =>
        {
            // A null or empty name signals that all properties changed, so it counts as an IsBusy
            // change too; the status clears only while IsBusy is true.
            if ((e.PropertyName == nameof(IsBusy) || e.PropertyName is null or "") && IsBusy)
            {
                _reportStatus(string.Empty);
            }
        };
    }

    public Device Device { get; }

    /// <summary>
    /// Never busy here, so the status-clearing handler acts only for subclasses that override this.
    /// </summary>
    public virtual bool IsBusy => false;

    protected IDialogService DialogService { get; }

    public InstructionSet Instructions => Device.Instructions;

    public IReadOnlyList<NumberedInstruction> InstructionSteps { get; }

    protected void ReportStatus(string message) => _reportStatus(message);
}
