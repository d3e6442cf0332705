// Stand-in for Prism's region navigation (Prism is not served here): navigation builds the view
// registered under the requested name and hands the parameters to its view model; the shell that
// would show the view in its region is the platform's and is not rebuilt.
using System.Windows;
using Prism.Common;
using Prism.Ioc;

namespace Prism.Regions;

public class NavigationParameters : ParametersBase
{
}

public class NavigationContext
{
    public NavigationContext(NavigationParameters parameters) => Parameters = parameters;

    public NavigationParameters Parameters { get; }
}

public class NavigationResult
{
    public NavigationResult(bool result, Exception? error = null)
    {
        Result = result;
        Error = error;
    }

    public bool Result { get; }

    public Exception? Error { get; }
}

public interface INavigationAware
{
    void OnNavigatedTo(NavigationContext navigationContext);
}

public interface IRegionManager
{
    void RequestNavigate(string regionName, string target, Action<NavigationResult> navigationCallback,
        NavigationParameters navigationParameters);
}

public class RegionManager : IRegionManager
{
    public void RequestNavigate(string regionName, string target, Action<NavigationResult> navigationCallback,
        NavigationParameters navigationParameters)
    {
        try
        {
            object view = ContainerLocator.Container.Resolve(typeof(object), target);
            if (view is FrameworkElement { DataContext: INavigationAware viewModel })
            {
                viewModel.OnNavigatedTo(new NavigationContext(navigationParameters));
            }

            navigationCallback(new NavigationResult(true));
        }
        catch (Exception exception)
        {
            navigationCallback(new NavigationResult(false, exception));
        }
    }
}
