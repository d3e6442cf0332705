// Stand-in for the platform's PrisaDex.MLInfrastructure components and base classes: timer,
// stopwatch, logger, the dialog-result behaviour, the validating model base, the navigation
// callback and the settings tab base class.
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using FluentValidation.Results;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;

namespace PrisaDex.MLInfrastructure.Components
{
    /// <summary>
    /// Raises Tick on a thread-pool thread every Interval while enabled.
    /// </summary>
    public class Timer : ITimer
    {
        private readonly System.Threading.Timer timer;
        private TimeSpan interval = TimeSpan.FromSeconds(1);

        public Timer()
        {
            timer = new System.Threading.Timer(_ => Tick?.Invoke(this, EventArgs.Empty));
        }

        public event EventHandler? Tick;

        public TimeSpan Interval
        {
            get => interval;
            set
            {
                interval = value;
                if (IsEnabled)
                {
                    timer.Change(interval, interval);
                }
            }
        }

        public bool IsEnabled { get; private set; }

        public void Start()
        {
            IsEnabled = true;
            timer.Change(interval, interval);
        }

        public void Stop()
        {
            IsEnabled = false;
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    public class Stopwatch : IStopwatch
    {
        private readonly System.Diagnostics.Stopwatch stopwatch = new();

        public long ElapsedMilliseconds => stopwatch.ElapsedMilliseconds;

        public void Reset() => stopwatch.Reset();

        public void Restart() => stopwatch.Restart();
    }

    /// <summary>
    /// Writes each entry to the trace listeners.
    /// </summary>
    public class Logger : ILoggerFacade
    {
        public void Log(string message, Category category = Category.Debug, Priority priority = Priority.None) =>
            Trace.WriteLine($"{DateTime.Now:O} {category} {priority}: {message}");
    }

    /// <summary>
    /// Attached property that closes a dialog window with the bound result once it is set.
    /// </summary>
    public static class DialogCloser
    {
        public static readonly DependencyProperty DialogResultProperty = DependencyProperty.RegisterAttached(
            "DialogResult", typeof(bool?), typeof(DialogCloser), new PropertyMetadata(null, DialogResultChanged));

        public static void SetDialogResult(Window target, bool? value) => target.SetValue(DialogResultProperty, value);

        public static bool? GetDialogResult(Window target) => (bool?)target.GetValue(DialogResultProperty);

        private static void DialogResultChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Window window && e.NewValue is bool result)
            {
                window.DialogResult = result;
            }
        }
    }
}

namespace PrisaDex.MLInfrastructure.Models
{
    /// <summary>
    /// A model that validates itself through Validate() and shows the errors per property.
    /// </summary>
    public abstract class ModelBase : BindableBase, INotifyDataErrorInfo
    {
        private Dictionary<string, List<string>> errors = new();

        public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

        public bool HasErrors => errors.Count > 0;

        public IEnumerable GetErrors(string? propertyName) =>
            errors.GetValueOrDefault(propertyName ?? string.Empty) ?? new List<string>();

        public void ValidateModel()
        {
            IEnumerable<string> changed = errors.Keys;
            errors = (Validate()?.Errors ?? new List<ValidationFailure>())
                .GroupBy(failure => failure.PropertyName)
                .ToDictionary(group => group.Key, group => group.Select(failure => failure.ErrorMessage).ToList());
            foreach (string propertyName in changed.Union(errors.Keys).ToList())
            {
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            }

            RaisePropertyChanged(nameof(HasErrors));
        }

        protected abstract ValidationResult? Validate();
    }
}

namespace PrisaDex.MLInfrastructure.PrismExtensions
{
    public static class NavigationUtility
    {
        /// <summary>
        /// Logs a navigation that failed.
        /// </summary>
        public static void Callback(NavigationResult result)
        {
            if (!result.Result)
            {
                ContainerLocator.Container.Resolve<ILoggerFacade>().Log($"Navigation failed: {result.Error}", Category.Exception);
            }
        }
    }
}

namespace PrisaDex.MCSPlatform.Utilities.ViewModels
{
    /// <summary>
    /// Base of a driver's settings tab: navigation hands it the settings that it edits.
    /// </summary>
    public abstract class DeviceSettingsTabViewModelBase : BindableBase, INavigationAware
    {
        private DeviceSettings model = null!;

        protected DeviceSettingsTabViewModelBase(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService)
        {
        }

        public string Title { get; set; } = string.Empty;

        public DeviceSettings Model
        {
            get => model;
            set => SetProperty(ref model, value);
        }

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (navigationContext.Parameters["DeviceSettings"] is DeviceSettings deviceSettings)
            {
                Model = deviceSettings;
                RaisePropertyChanged(string.Empty);
            }
        }
    }
}
