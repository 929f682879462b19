// Stand-in for the host SDK's equipment contracts (SDM.Equipment.*) and machine document
// (SDM.Machine.Configuration), as Plugin.Platform.Point calls them.
using System.Text.Json;
using System.Text.Json.Nodes;
using SDM.Core.Abstractions;

namespace SDM.Equipment.Abstractions
{
    /// <summary>The host's endpoint directory; the plug-in only accepts it.</summary>
    public interface IEndpointDirectory
    {
    }
}

namespace SDM.Equipment.Cfg
{
    public enum HardwareResourceKeyKind
    {
        MotionAxis,
        DigitalInput,
        DigitalOutput
    }

    public sealed class HardwareResourceRef
    {
        public HardwareResourceKeyKind Kind { get; set; }
        public string? Key { get; set; }
    }

    public sealed class ModuleDefinition
    {
        public Guid Id { get; set; }
        public string Path { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public List<HardwareResourceRef> HardwareResources { get; set; } = new();
    }

    public sealed class StationDefinition
    {
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public List<ModuleDefinition> Modules { get; set; } = new();
    }

    public sealed class EquipmentDefinition
    {
        public string Id { get; set; } = string.Empty;
        public List<StationDefinition> Stations { get; set; } = new();
    }
}

namespace SDM.Equipment.Parts
{
    public interface IModulePart
    {
        string Id { get; }
        string Path { get; }
        string Name { get; }
    }

    public interface IStation
    {
        string Key { get; }
        string Name { get; }
        IReadOnlyList<IModulePart> Modules { get; }
    }

    public interface IEquipmentPart
    {
        string Id { get; }
        IReadOnlyList<IStation> Stations { get; }
    }

    /// <summary>The running equipment's part tree.</summary>
    public interface IDevicePartTree
    {
        IEquipmentPart Current { get; }
    }
}

namespace SDM.Equipment.Operation
{
    public enum OperationMode
    {
        Operator,
        Engineer,
        Vendor
    }

    public enum OperationCommand
    {
        Home,
        Move
    }

    public sealed record OperationDecision(bool Allowed, string Message)
    {
        public static OperationDecision Allow { get; } = new(true, string.Empty);
    }

    /// <summary>Decides whether a machine command may run now.</summary>
    public interface IOperationGate
    {
        OperationDecision CanExecute(OperationCommand command);
    }
}

namespace SDM.Machine.Configuration
{
    using SDM.Equipment.Cfg;

    /// <summary>A machine definition: its equipment and named JSON sections.</summary>
    public sealed class MachineDefinition
    {
        public EquipmentDefinition? Equipment { get; set; }
        public Dictionary<string, JsonNode?> Sections { get; set; } = new(StringComparer.Ordinal);

        /// <summary>The named section, or a new T when the definition has none.</summary>
        public T GetSection<T>(string name) where T : new() =>
            Sections.TryGetValue(name, out var node) && node is not null
                ? node.Deserialize<T>(SdmJson.Options) ?? new T()
                : new T();

        public void SetSection<T>(string name, T value) =>
            Sections[name] = JsonSerializer.SerializeToNode(value, SdmJson.Options);
    }

    /// <summary>An edit of the machine document begun at the document's Baseline revision.</summary>
    public sealed record MachineDefinitionEdit(MachineDefinition Definition, long Baseline);

    public interface IMachineDocument
    {
        string Path { get; }

        MachineDefinitionEdit BeginEdit();

        /// <summary>Writes the edit when the document is still at its baseline; returns the new baseline.</summary>
        long Save(MachineDefinitionEdit edit);
    }

    /// <summary>The definition the machine runs with.</summary>
    public interface IActiveMachineDefinition
    {
        MachineDefinition Capture();
    }
}
