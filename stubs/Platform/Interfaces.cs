// Stand-in for the platform's MCSPlatformCommon.Interfaces and MCSPlatformCommon.Models: user
// preferences, the UI dispatcher, the global execution service, and finish operations.
using PrisaDex.MLInfrastructure.Enums;
using Prism.Mvvm;

namespace MCSPlatformCommon.Interfaces
{
    public interface IUserPreferences : System.ComponentModel.INotifyPropertyChanged
    {
        FieldUnits PreferredFieldUnits { get; }

        int PreferredFieldDigits { get; }

        int PreferredTemperatureDigits { get; }

        int PreferredCurrentDigits { get; }

        bool MonitorPaneEnabled { get; }
    }

    public class UserPreferences : BindableBase, IUserPreferences
    {
        private FieldUnits preferredFieldUnits = FieldUnits.Tesla;
        private int preferredFieldDigits = 4;
        private int preferredTemperatureDigits = 4;
        private int preferredCurrentDigits = 4;
        private bool monitorPaneEnabled = true;

        public FieldUnits PreferredFieldUnits
        {
            get => preferredFieldUnits;
            set => SetProperty(ref preferredFieldUnits, value);
        }

        public int PreferredFieldDigits
        {
            get => preferredFieldDigits;
            set => SetProperty(ref preferredFieldDigits, value);
        }

        public int PreferredTemperatureDigits
        {
            get => preferredTemperatureDigits;
            set => SetProperty(ref preferredTemperatureDigits, value);
        }

        public int PreferredCurrentDigits
        {
            get => preferredCurrentDigits;
            set => SetProperty(ref preferredCurrentDigits, value);
        }

        public bool MonitorPaneEnabled
        {
            get => monitorPaneEnabled;
            set => SetProperty(ref monitorPaneEnabled, value);
        }
    }

    public interface IDispatcherService
    {
        void Invoke(Action action);
    }

    /// <summary>
    /// Runs work on the thread that created it (the UI thread), or at once where that thread has
    /// no synchronisation context.
    /// </summary>
    public class DispatcherService : IDispatcherService
    {
        private readonly SynchronizationContext? context = SynchronizationContext.Current;

        public void Invoke(Action action)
        {
            if (context == null || context == SynchronizationContext.Current)
            {
                action();
                return;
            }

            context.Send(_ => action(), null);
        }
    }

    /// <summary>
    /// The platform's execution of measurements; handed on to settings tabs.
    /// </summary>
    public interface IGlobalExecutionService
    {
    }

    public class GlobalExecutionService : IGlobalExecutionService
    {
    }
}

namespace MCSPlatformCommon.Models
{
    /// <summary>
    /// Work that an instrument does when a measurement finishes, with the text shown to the user.
    /// </summary>
    public class InstrumentFinishOperation
    {
        private readonly Action<CancellationToken> operation;

        public InstrumentFinishOperation(string description, Action<CancellationToken> operation)
        {
            Description = description;
            this.operation = operation;
        }

        public string Description { get; }

        public string InstrumentName { get; set; } = string.Empty;

        public bool IsEnabled { get; set; }

        public void Execute(CancellationToken cancellationToken)
        {
            if (IsEnabled)
            {
                operation(cancellationToken);
            }
        }
    }
}
