// Stand-in for the host SDK's core contracts (SDM.Core.*): logging, JSON storage, data paths,
// security, audit, dialogs, events and resources, as Plugin.Platform.Point calls them.
using System.Text.Json;
using System.Text.Json.Serialization;
using Prism.Events;

namespace SDM.Core.Abstractions
{
    public interface ILogService
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception? exception);
    }

    public interface IJsonStore
    {
        /// <summary>Reads the file; null when it is missing or cannot be read as T.</summary>
        T? ReadOrDefault<T>(string path);

        /// <summary>Writes through a temporary file that then replaces the target.</summary>
        void WriteAtomic<T>(string path, T value);
    }

    public interface IStoragePathService
    {
        string GetDataPath(params string[] parts);
    }

    /// <summary>JSON settings shared by the SDK's files: indented, enums as names.</summary>
    public static class SdmJson
    {
        public static JsonSerializerOptions Options { get; } = new()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };
    }

    public sealed class UserInfo
    {
        public string Username { get; init; } = string.Empty;
    }

    public interface ISecurityService
    {
        UserInfo? CurrentUser { get; }
        bool HasPermission(string permissionCode);
        bool HasRole(string role);
    }

    public enum AuditResult
    {
        Success,
        Denied
    }

    public sealed class SecurityAuditEntry
    {
        public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
        public string Username { get; init; } = string.Empty;
        public string Action { get; init; } = string.Empty;
        public string Target { get; init; } = string.Empty;
        public AuditResult Result { get; init; }
        public string Detail { get; init; } = string.Empty;
        public IReadOnlyDictionary<string, object>? Context { get; init; }
    }

    public interface ISecurityAuditService
    {
        void Log(SecurityAuditEntry entry);
    }

    public interface IInputDialogService
    {
        /// <summary>Asks the user for a line of text; null when cancelled.</summary>
        string? ShowInput(string prompt, string title, string defaultValue = "");
    }

    public interface IUnsavedChangesTracker
    {
        /// <summary>Registers a scope whose unsaved state the host asks before leaving; dispose to remove.</summary>
        IDisposable Register(Func<bool> isDirty, Func<string> scopeName);
    }
}

namespace SDM.Core.Events
{
    public abstract class SDMEventBase
    {
    }

    public sealed class LoginStateChangedEvent : SDMEventBase
    {
    }

    public enum ToastLevel
    {
        Info,
        Success,
        Warning,
        Error
    }

    public sealed record ToastMessage(string Text, ToastLevel Level, int DurationMs);

    public static class ToastExtensions
    {
        /// <summary>Publishes a toast for the host's notification area.</summary>
        public static void PublishToast(this IEventAggregator events, string text, ToastLevel level, int durationMs) =>
            events.GetEvent<PubSubEvent<ToastMessage>>().Publish(new ToastMessage(text, level, durationMs));
    }
}

namespace SDM.Core.Hardware
{
    public interface IHardwareHandle
    {
        string Key { get; }
        string Name { get; }
        int CardId { get; }
        int LocalIndex { get; }
    }
}

namespace SDM.Core.Resources
{
    public enum ResourceKind
    {
        Axis,
        DigitalInput,
        DigitalOutput,
        Point
    }

    public readonly record struct ResourceRef(ResourceKind Kind, Guid Id)
    {
        public static ResourceRef Point(Guid id) => new(ResourceKind.Point, id);

        public override string ToString() => $"{Kind}:{Id:D}";
    }

    public sealed record ResourceScope(Guid? ModuleId);

    public sealed record ResourceRow(string Key, string Label, string Kind);

    public interface IResourceResolver
    {
        Type ResourceType { get; }
        string ResourceId { get; }
        IEnumerable<ResourceRow> Rows();
        object? TryResolveObject(string path);
    }

    public interface IResourceResolver<T> : IResourceResolver
    {
        bool TryResolve(string path, out T value);
        T Resolve(string path);
    }

    public interface IResourceProvider
    {
        bool Handles(ResourceKind kind);
        IReadOnlyList<ResourceRef> List(ResourceKind kind, ResourceScope? scope);
        string GetDisplayName(in ResourceRef r);
        bool Exists(in ResourceRef r);
    }

    /// <summary>The host's localized resource table; the plug-in only passes it on.</summary>
    public interface IResources
    {
    }
}
