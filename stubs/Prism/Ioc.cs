// Stand-in for Prism's container abstraction (Prism is not served here). The work is handed on to
// Autofac: like Prism's own containers it builds concrete classes that nobody registered and
// supplies Func<T> and Func<TArg, T> factories.
using Autofac;
using Autofac.Features.ResolveAnything;

namespace Prism.Ioc;

public interface IContainerRegistry
{
    void Register<TFrom, TTo>() where TTo : TFrom where TFrom : notnull;

    void Register<T>(Func<T> factory) where T : notnull;

    void RegisterSingleton<TFrom, TTo>() where TTo : TFrom where TFrom : notnull;

    void Register(Type from, Type to, string name);
}

public interface IContainerProvider
{
    T Resolve<T>() where T : notnull;

    object Resolve(Type type, string name);
}

public static class ContainerLocator
{
    public static IContainerProvider Container { get; set; } = null!;
}

/// <summary>
/// Registrations are collected until the first Resolve builds the Autofac container.
/// </summary>
public class AutofacContainerExtension : IContainerRegistry, IContainerProvider
{
    private readonly ContainerBuilder builder = new();
    private IContainer? container;

    public AutofacContainerExtension()
    {
        builder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource());
    }

    public void Register<TFrom, TTo>() where TTo : TFrom where TFrom : notnull =>
        Builder.RegisterType<TTo>().As<TFrom>();

    public void Register<T>(Func<T> factory) where T : notnull => Builder.Register(_ => factory()).As<T>();

    public void RegisterSingleton<TFrom, TTo>() where TTo : TFrom where TFrom : notnull =>
        Builder.RegisterType<TTo>().As<TFrom>().SingleInstance();

    public void Register(Type from, Type to, string name) => Builder.RegisterType(to).Named(name, from);

    public T Resolve<T>() where T : notnull => Container.Resolve<T>();

    public object Resolve(Type type, string name) => Container.ResolveNamed(name, type);

    private ContainerBuilder Builder =>
        container == null ? builder : throw new InvalidOperationException("The container is already built.");

    private IContainer Container => container ??= builder.Build();
}

public static class ContainerRegistryExtensions
{
    /// <summary>
    /// Registers a view under the name that region navigation asks for.
    /// </summary>
    public static void RegisterForNavigation<TView>(this IContainerRegistry containerRegistry, string name) =>
        containerRegistry.Register(typeof(object), typeof(TView), name);
}
