// Stand-in for Prism's container, module, dialog and region contracts: the members that
// Plugin.Platform.Point calls. The host stand-in (stubs/SDM.Host) implements the container.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        void RegisterForNavigation<TView, TViewModel>(string name);
    }

    public interface IContainerProvider
    {
    }

    public interface IContainerExtension : IContainerRegistry, IContainerProvider
    {
        /// <summary>Adds every registration of the collection to the container.</summary>
        void Populate(IServiceCollection services);
    }
}

namespace Prism.Modularity
{
    using Prism.Ioc;

    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }
}

namespace Prism.Dialogs
{
    public enum ButtonResult
    {
        None,
        OK,
        Cancel
    }

    public interface IDialogResult
    {
        ButtonResult Result { get; }
    }

    public interface IDialogService
    {
        /// <summary>Shows the named dialog with its parameters and reports the result to the callback.</summary>
        void ShowDialog(string name, IReadOnlyDictionary<string, object> parameters, Action<IDialogResult> callback);
    }
}

namespace Prism.Navigation.Regions
{
    public interface IRegionMemberLifetime
    {
        bool KeepAlive { get; }
    }
}
