// Stand-in for the host SDK's plug-in contracts (SDM.Plugin.SDK.*) and variables (SDM.Variable.*):
// runtime participants, config steps, settings pages, workspace tasks, registration helpers and the
// variable editor, as Plugin.Platform.Point calls them.
using Microsoft.Extensions.DependencyInjection;
using SDM.Equipment.Operation;

namespace SDM.Plugin.SDK
{
    public enum RuntimeCriticality
    {
        Required,
        Optional
    }

    public sealed record RuntimeParticipantDescriptor(
        string Id,
        string DisplayName,
        RuntimeCriticality Criticality,
        IReadOnlyList<string> DependsOn);

    /// <summary>A service that the host initializes, starts, readies and stops with the application.</summary>
    public interface ISdmRuntimeParticipant
    {
        RuntimeParticipantDescriptor Descriptor { get; }
        Task InitializeAsync(CancellationToken ct);
        Task StartAsync(CancellationToken ct);
        Task OnApplicationReadyAsync(CancellationToken ct);
        Task StopAsync(CancellationToken ct);
    }
}

namespace SDM.Plugin.SDK.CfgCenter
{
    public sealed record CfgStepStatusResult(string StepId, bool IsConfigured, int Count)
    {
        public static CfgStepStatusResult Configured(string stepId, int count) => new(stepId, true, count);

        public static CfgStepStatusResult NotConfigured(string stepId) => new(stepId, false, 0);
    }

    /// <summary>Reports whether the configuration steps it owns are done.</summary>
    public interface ICfgStepStatusProvider
    {
        IReadOnlyCollection<string> StepIds { get; }
        CfgStepStatusResult GetStatus(string stepId);
    }
}

namespace SDM.Plugin.SDK.Navigation
{
    public sealed class SettingViewDef
    {
        public string SettingId { get; init; } = string.Empty;
        public string SettingName { get; init; } = string.Empty;
        public string Icon { get; init; } = string.Empty;
        public int Order { get; init; }
        public string SectionId { get; init; } = string.Empty;
        public OperationMode MinOperationMode { get; init; }
    }

    /// <summary>A settings page with the factories of its view and, when given, its view model.</summary>
    public sealed record SettingViewRegistration(
        SettingViewDef Definition,
        Func<IServiceProvider, object> ViewFactory,
        Func<IServiceProvider, object>? ViewModelFactory);

    public static class SettingViewRegistrationExtensions
    {
        public static IServiceCollection RegisterSettingView(
            this IServiceCollection services,
            SettingViewDef definition,
            Func<IServiceProvider, object> viewFactory,
            Func<IServiceProvider, object>? viewModelFactory) =>
            services.AddSingleton(new SettingViewRegistration(definition, viewFactory, viewModelFactory));
    }

    public sealed class WorkspaceTaskDefinition
    {
        public string TaskId { get; init; } = string.Empty;
        public string WorkspaceId { get; init; } = string.Empty;
        public string ViewId { get; init; } = string.Empty;
        public string DefaultIntent { get; init; } = string.Empty;
        public string TextKey { get; init; } = string.Empty;
        public string Icon { get; init; } = string.Empty;
        public int Order { get; init; }
        public bool ShowInWorkspaceTaskBar { get; init; }
    }
}

namespace SDM.Plugin.SDK.Registration
{
    /// <summary>Marks a module that the host registers on its own.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AutoRegisterAttribute : Attribute
    {
    }

    /// <summary>Marks a class registered as a singleton of itself.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute : Attribute
    {
    }

    /// <summary>Marks a class registered as the singleton of TService.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class SingletonAttribute<TService> : Attribute
    {
    }

    public static class ServiceAliasExtensions
    {
        /// <summary>Registers TService as the same singleton instance as TImplementation.</summary>
        public static IServiceCollection AddSingletonAlias<TService, TImplementation>(this IServiceCollection services)
            where TService : class
            where TImplementation : class, TService =>
            services.AddSingleton<TService>(provider => provider.GetRequiredService<TImplementation>());
    }
}

namespace SDM.Variable.Models
{
    public enum VarType
    {
        Bool,
        Int,
        Long,
        Double,
        String
    }

    public enum VarSource
    {
        Internal,
        External
    }

    public enum VarAccess
    {
        ReadOnly,
        ReadWrite
    }

    public enum VariableKind
    {
        System,
        User
    }

    public sealed class VariableDef
    {
        public Guid Id { get; init; }
        public string Path { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public VarType Type { get; init; }
        public object? DefaultValue { get; init; }
        public VarSource Source { get; init; }
        public VarAccess Access { get; init; }
        public VariableKind Kind { get; init; }
        public string Owner { get; init; } = string.Empty;
    }

    public sealed record WriteOrigin(string Source);

    public enum WriteVerdict
    {
        Ok,
        NoOpSame,
        NotFound,
        TypeMismatch
    }

    public sealed record WriteResult(WriteVerdict Verdict);
}

namespace SDM.Variable.Abstractions
{
    using SDM.Variable.Models;

    public interface IVariableEditor
    {
        /// <summary>Reserves a path prefix for an owner.</summary>
        void RegisterPrefix(string prefix, string owner);
        VariableDef? GetDef(string path);
        void Register(VariableDef definition);
        WriteResult Set(string path, object value, WriteOrigin origin);
    }
}
