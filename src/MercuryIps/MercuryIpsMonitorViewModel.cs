/*
 * Drives the field monitor pane from the driver. Each 500 ms tick of the pane's timer reads the
 * driver's active field, current, setpoint and control-state channels and publishes formatted
 * strings to the pane and to bindable properties. Connection completion enables the pane if the
 * user preference allows it, while a disconnect or turning the preference off blanks the values to
 * the placeholder. The setpoint command opens a dialog and, when confirmed, starts the field
 * change on a background task, logging failures and raising a pane fault. Closing the pane unhooks
 * the timer and connection handlers.
 */
using System.ComponentModel;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;

namespace PrisaDex.MercuryIps;

public class MercuryIpsMonitorViewModel : BindableBase
{
    #region Constants

    /// <summary>
    /// Placeholder shown in the pane value and in the three status properties while disconnected or
    /// disabled.
    /// </summary>
    private const string NotAvailableValue = "--";
    private const int MonitorRefreshIntervalInMs = 500;

    #endregion Constants

    #region Fields

    private readonly MercuryIpsDriver model;
    private readonly IMonitorPaneTemplate monitorPaneTemplate;
    private readonly IUserPreferences userPreferences;
    private readonly IDispatcherService dispatcher;
    private readonly ILoggerFacade logger;
    private readonly DelegateCommand changeSetpointCommand;

    /// <summary>
    /// Re-entrancy guard, set for the length of one refresh so that a tick arriving while a refresh
    /// is running returns at once.
    /// </summary>
    private bool inRefreshTick;

    #endregion Fields

    #region Construct and Destruct

    public MercuryIpsMonitorViewModel(MercuryIpsDriver driver, IMonitorPaneTemplate monitorPaneTemplate,
        IUserPreferences userPreferences, IDispatcherService dispatcher, ILoggerFacade logger)
    {
        model = driver;
        model.ConnectionComplete += Model_ConnectionComplete;
        model.RegisterDisconnectCallback(DisconnectCallback, 750);

        this.monitorPaneTemplate = monitorPaneTemplate;
        this.monitorPaneTemplate.TemplateClosing += MonitorPaneTemplate_OnTemplateClosing;
        this.monitorPaneTemplate.RefreshTimer.Tick += RefreshTimer_Tick;
        // The pane's timer calls RefreshTimer_Tick every 500 ms; this class sets its interval but
        // never starts or stops it.
        this.monitorPaneTemplate.RefreshTimer.Interval = TimeSpan.FromMilliseconds(MonitorRefreshIntervalInMs);

        this.userPreferences = userPreferences;
        this.userPreferences.AddWeakPropertyChangedHandler(UserPreferences_PropertyChanged);

        this.dispatcher = dispatcher;

        this.logger = logger;

        // CanExecute reads MonitorPaneEnabled, so every change to that flag must be followed by
        // RaiseCanExecuteChanged before bound buttons update.
        changeSetpointCommand = new DelegateCommand(DoChangeSetpoint, () => MonitorPaneEnabled);
    }
    #endregion Construct and Destruct

    #region Properties

    /// <summary>
    /// These properties have private setters with no notification of their own; the UI learns of
    /// changes only through the explicit RaisePropertyChanged calls below.
    /// </summary>
    public bool MonitorPaneEnabled { get; private set; }

    public string? CurrentInAmps { get; private set; }

    public string? IpsSetpoint { get; private set; }

    public ICommand ChangeSetpoint => changeSetpointCommand;

    public string? PersistentSwitchStatus { get; private set; }

    public string? PersistentSwitchRemainingTime { get; private set; }

    #endregion Properties

    #region Methods

    private void Model_ConnectionComplete(object? sender, EventArgs e)
    {
        // Marshals onto the dispatcher so the flag and the command state change on its thread; the
        // pane is enabled only if the user preference allows it.
        dispatcher.Invoke(() =>
        {
            MonitorPaneEnabled = userPreferences.MonitorPaneEnabled;
            changeSetpointCommand.RaiseCanExecuteChanged();
        });
    }

    /// <summary>
    /// Blanks the pane when the driver reports a disconnect; unlike Model_ConnectionComplete, it
    /// does not go through the dispatcher.
    /// </summary>
    private void DisconnectCallback()
    {
        MonitorPaneEnabled = false;
        SetDisabledValues();

        monitorPaneTemplate.Status = "Not connected";
        monitorPaneTemplate.ClearFault();
        // An empty property name tells WPF bindings that every property changed, which covers
        // MonitorPaneEnabled, since it has no notification of its own.
        RaisePropertyChanged(string.Empty);
    }

    private void SetDisabledValues()
    {
        monitorPaneTemplate.Value = NotAvailableValue;
        CurrentInAmps = NotAvailableValue;
        IpsSetpoint = NotAvailableValue;
        PersistentSwitchStatus = NotAvailableValue;
        // The remaining time goes blank rather than to the placeholder.
        PersistentSwitchRemainingTime = string.Empty;
        // Null refreshes all bindings at once; RaiseCanExecuteChanged then disables the command
        // whenever MonitorPaneEnabled is false.
        RaisePropertyChanged(null);
        changeSetpointCommand.RaiseCanExecuteChanged();
    }

    private void DoChangeSetpoint()
    {
        try
        {
            // Seeds the dialog from the driver: the maximum allowed setpoint, the present field
            // reading as the starting setpoint, and the current ramp rate wrapped as a tesla
            // value.
            var dialogVm = new MercuryIpsSetpointDialogViewModel(model.MaximumFieldSetpoint)
            {
                Setpoint = (Field)model.FieldDataChannel.Value,
                RampRate = Field.Tesla(model.CurrentRampRate)
            };

            var dlg = new MercuryIpsSetpointDialog(dialogVm) { Owner = monitorPaneTemplate.Owner };
            var result = dlg.ShowDialog();

            // A cancelled or closed dialog leaves the driver untouched.
            if (result is null || result.Value is false)
            {
                return;
            }

            // Converts the ramp rate to the setpoint's units so that both arguments reach
            // StartGoToField in one unit.
            var rampRateInSetpointUnits = dialogVm.RampRate.ConvertTo(dialogVm.Setpoint.Units);

            // Runs on a thread-pool task so the UI thread is not blocked. The continuation reacts
            // only to faults: it logs the first inner exception and flags the pane, and it ignores
            // an OperationCanceledException.
            Task.Run(() =>
                    model.StartGoToField(dialogVm.Setpoint, rampRateInSetpointUnits.Value!.Value))
                .ContinueWith(t =>
                {
                    if (t is { IsFaulted: true, Exception: not null } &&
                        t.Exception.InnerException is not OperationCanceledException)
                    {
                        logger.Log(
                            $"Mercury IPS Monitor reports StartGotoField failed with exception {t.Exception.InnerExceptions.First()}");
                        monitorPaneTemplate.SetFault("Error setting field, see system log file for details.");
                    }
                });
        }
        catch (Exception ex)
        {
            // Catches only what fails before the task starts, such as building or showing the
            // dialog; faults inside the task are handled by the continuation.
            logger.Log($"DoChangeSetpoint exception:  {ex}", Category.Exception);
        }
    }

    /// <summary>
    /// Removes the tick, connection and closing subscriptions so that the closed pane stops
    /// refreshing; the disconnect callback and the preference handler stay registered.
    /// </summary>
    private void MonitorPaneTemplate_OnTemplateClosing(object? sender, EventArgs e)
    {
        monitorPaneTemplate.TemplateClosing -= MonitorPaneTemplate_OnTemplateClosing;
        model.ConnectionComplete -= Model_ConnectionComplete;
        monitorPaneTemplate.RefreshTimer.Tick -= RefreshTimer_Tick;
    }

    private void UserPreferences_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case "MonitorPaneEnabled":
                // The pane is enabled only when the preference is on and the driver is connected.
                MonitorPaneEnabled = userPreferences.MonitorPaneEnabled && model.Connected;
                // Branches on the preference alone. Turning it off sets the "Disabled" status and
                // blanks the values even while connected; turning it on only refreshes the command
                // and leaves the values to the next tick.
                if (!userPreferences.MonitorPaneEnabled)
                {
                    monitorPaneTemplate.Status = "Disabled";
                    SetDisabledValues();
                }
                else
                {
                    changeSetpointCommand.RaiseCanExecuteChanged();
                }

                break;
        }
    }

    private void RefreshTimer_Tick(object? sender, EventArgs e)
    {
        // Skips the tick if a refresh is already running, the driver is disconnected or the pane
        // is disabled.
        if (inRefreshTick || !model.Connected || !MonitorPaneEnabled)
        {
            return;
        }

        try
        {
            inRefreshTick = true;
            RefreshStatus();
        }
        finally
        {
            inRefreshTick = false;
        }
        return;

        void RefreshStatus()
        {
            // Each channel is read only when it is active; an inactive channel leaves its last
            // displayed value in place.
            if (model.FieldDataChannel.IsActive)
            {
                var field = (Field)model.FieldDataChannel.Value;
                monitorPaneTemplate.Value = field.ConvertTo(userPreferences.PreferredFieldUnits).ToString();
            }

            if (model.CurrentDataChannel.IsActive)
            {
                // Formats the current in engineering notation with the preferred digit count and
                // short unit prefixes, then adds the suffix "A".
                CurrentInAmps = ((double)model.CurrentDataChannel.Value!).ToEngineeringNotationWithUnitPrefix(
                    userPreferences.PreferredCurrentDigits, options: EngineeringNotationWithUnitPrefix.OptionFlags.UseShortUnitPrefixes).ToString();
                CurrentInAmps += "A";
                RaisePropertyChanged(nameof(CurrentInAmps));
            }

            if (model.FieldSetpointDataChannel.IsActive)
            {
                var setpoint = (Field)model.FieldSetpointDataChannel.Value;
                IpsSetpoint = setpoint.ConvertTo(userPreferences.PreferredFieldUnits).ToString();
                RaisePropertyChanged(nameof(IpsSetpoint));
            }

            if (model.FieldControlStateDataChannel.IsActive)
            {
                SetSwitchWaitTime();
                SetStatusValue();
            }
        }

        void SetSwitchWaitTime()
        {
            if (!model.WaitingForPersistentSwitch)
            {
                PersistentSwitchRemainingTime = string.Empty;
            }
            else
            {
                var waitTime = model.RemainingPersistentSwitchWaitTime;
                // The custom format m\:ss prints minutes and two-digit seconds, so 125 s gives
                // "2:05"; the hours component is not printed.
                PersistentSwitchRemainingTime = waitTime.ToString("m\\:ss");
            }

            RaisePropertyChanged(nameof(PersistentSwitchRemainingTime));
        }

        void SetStatusValue()
        {
            // Casts the control-state channel value to the state enum; its description becomes the
            // pane status.
            var status = (MercuryFieldControlState)model.FieldControlStateDataChannel.Value!;
            monitorPaneTemplate.Status = status.GetDescription();

            SetPersistentSwitchStatus();

            return;

            void SetPersistentSwitchStatus()
            {
                // Transitional states set fixed text. Otherwise the last heater reading decides:
                // heater on gives "Open" and heater off gives "Closed", or the text is "Unused"
                // when the settings turn the persistent switch off.
                switch (status)
                {
                    case MercuryFieldControlState.PersistentSwitchOpening:
                        PersistentSwitchStatus = "Warming";
                        break;
                    case MercuryFieldControlState.PersistentSwitchClosing:
                        PersistentSwitchStatus = "Cooling";
                        break;
                    case MercuryFieldControlState.MatchingCurrent:
                    case MercuryFieldControlState.CurrentToZero:
                        PersistentSwitchStatus = "Closed";
                        break;
                    default:
                    {
                        var persistentSwitchValue = model.LastPersistentSwitchHeaterOn;
                        PersistentSwitchStatus =
                            model.MercuryIpsSettings.UsePersistentSwitch
                                ? persistentSwitchValue ? "Open" : "Closed"
                                : "Unused";
                        break;
                    }
                }

                RaisePropertyChanged(nameof(PersistentSwitchStatus));
            }
        }
    }

    #endregion Methods
}
