// Stand-in host: the host program's services that Plugin.Platform.Point uses (log, JSON files, data
// paths, machine document, device tree, security, audit, variables, operation gate).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SDM.Core.Abstractions;
using SDM.Equipment.Cfg;
using SDM.Equipment.Operation;
using SDM.Equipment.Parts;
using SDM.Machine.Configuration;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;

namespace SDM.Host;

public sealed class HostLog : ILogService
{
    private readonly List<string> _lines = new();
    private readonly TextWriter? _output;

    public HostLog(TextWriter? output) => _output = output;

    public IReadOnlyList<string> Lines
    {
        get { lock (_lines) return _lines.ToArray(); }
    }

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message, Exception? exception) =>
        Write("ERROR", exception is null ? message : $"{message} [{exception.GetType().Name}]");

    private void Write(string level, string message)
    {
        var line = $"{level} {message}";
        lock (_lines)
        {
            _lines.Add(line);
            _output?.WriteLine(line);
        }
    }
}

public sealed class JsonFileStore : IJsonStore
{
    public T? ReadOrDefault<T>(string path)
    {
        if (!File.Exists(path)) return default;
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), SdmJson.Options);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    public void WriteAtomic<T>(string path, T value) =>
        WriteAllTextAtomic(path, JsonSerializer.Serialize(value, SdmJson.Options));

    internal static void WriteAllTextAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, text);
        File.Move(temporary, path, overwrite: true);
    }
}

/// <summary>Data files live under the data folder that the host's setting chooses.</summary>
public sealed class StoragePathService(string dataFolder) : IStoragePathService
{
    public string GetDataPath(params string[] parts) => Path.Combine([dataFolder, .. parts]);
}

/// <summary>
/// The machine document file. Capture gives the definition the machine started with; edits are
/// saved to the file and become active at the next start. A baseline is the hash of the file an
/// edit began from.
/// </summary>
public sealed class MachineDocument : IMachineDocument, IActiveMachineDefinition
{
    private readonly object _gate = new();
    private readonly string _activeText;

    public MachineDocument(string path)
    {
        Path = path;
        _activeText = File.ReadAllText(path);
    }

    public string Path { get; }

    public MachineDefinition Capture() => Parse(_activeText);

    public MachineDefinitionEdit BeginEdit()
    {
        lock (_gate)
        {
            var text = File.ReadAllText(Path);
            return new MachineDefinitionEdit(Parse(text), Hash(text));
        }
    }

    public long Save(MachineDefinitionEdit edit)
    {
        lock (_gate)
        {
            if (Hash(File.ReadAllText(Path)) != edit.Baseline)
                throw new InvalidOperationException("机器文档已被其他编辑修改，请重新加载。");
            var text = JsonSerializer.Serialize(edit.Definition, SdmJson.Options);
            JsonFileStore.WriteAllTextAtomic(Path, text);
            return Hash(text);
        }
    }

    private static MachineDefinition Parse(string text) =>
        JsonSerializer.Deserialize<MachineDefinition>(text, SdmJson.Options) ?? new MachineDefinition();

    private static long Hash(string text) => BitConverter.ToInt64(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}

/// <summary>The part tree of the equipment the machine started with.</summary>
public sealed class DevicePartTree : IDevicePartTree
{
    private readonly IEquipmentPart? _current;

    public DevicePartTree(EquipmentDefinition? equipment)
    {
        _current = equipment is null
            ? null
            : new EquipmentPart(equipment.Id, equipment.Stations
                .Select(station => (IStation)new StationPart(station.Key, station.Name, station.Modules
                    .Select(module => (IModulePart)new ModulePart(module.Id.ToString("D"), module.Path, module.Name))
                    .ToArray()))
                .ToArray());
    }

    public IEquipmentPart Current => _current ?? throw new InvalidOperationException("机器文档没有设备定义。");

    private sealed record EquipmentPart(string Id, IReadOnlyList<IStation> Stations) : IEquipmentPart;

    private sealed record StationPart(string Key, string Name, IReadOnlyList<IModulePart> Modules) : IStation;

    private sealed record ModulePart(string Id, string Path, string Name) : IModulePart;
}

public sealed class SecurityService(UserFile user) : ISecurityService
{
    public UserInfo? CurrentUser { get; } = string.IsNullOrWhiteSpace(user.Username) ? null : new UserInfo { Username = user.Username };

    public bool HasPermission(string permissionCode) => user.Permissions.Contains(permissionCode, StringComparer.OrdinalIgnoreCase);

    public bool HasRole(string role) => user.Roles.Contains(role, StringComparer.OrdinalIgnoreCase);
}

public sealed class AuditLog(ILogService log) : ISecurityAuditService
{
    private readonly List<SecurityAuditEntry> _entries = new();

    public IReadOnlyList<SecurityAuditEntry> Entries
    {
        get { lock (_entries) return _entries.ToArray(); }
    }

    public void Log(SecurityAuditEntry entry)
    {
        lock (_entries) _entries.Add(entry);
        log.Info($"审计 {entry.Action} {entry.Result} {entry.Username} {entry.Target} {entry.Detail}");
    }
}

/// <summary>Variables by path; a prefix belongs to the owner that registered it.</summary>
public sealed class VariableTable : IVariableEditor
{
    private readonly Dictionary<string, string> _prefixOwners = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, VariableDef> _defs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, object?> _values = new(StringComparer.OrdinalIgnoreCase);

    public void RegisterPrefix(string prefix, string owner)
    {
        lock (_defs)
        {
            if (_prefixOwners.TryGetValue(prefix, out var current) && current != owner)
                throw new InvalidOperationException($"变量前缀 {prefix} 已属于 {current}。");
            _prefixOwners[prefix] = owner;
        }
    }

    public VariableDef? GetDef(string path)
    {
        lock (_defs) return _defs.GetValueOrDefault(path);
    }

    public void Register(VariableDef definition)
    {
        lock (_defs)
        {
            var prefix = definition.Path.Split('/')[0];
            if (_prefixOwners.TryGetValue(prefix, out var owner) && owner != definition.Owner)
                throw new InvalidOperationException($"变量 {definition.Path} 的前缀属于 {owner}。");
            _defs[definition.Path] = definition;
            _values[definition.Path] = definition.DefaultValue;
        }
    }

    public WriteResult Set(string path, object value, WriteOrigin origin)
    {
        lock (_defs)
        {
            if (!_defs.TryGetValue(path, out var definition)) return new WriteResult(WriteVerdict.NotFound);
            var fits = definition.Type switch
            {
                VarType.Bool => value is bool,
                VarType.Int => value is int,
                VarType.Long => value is long,
                VarType.Double => value is double,
                _ => value is string
            };
            if (!fits) return new WriteResult(WriteVerdict.TypeMismatch);
            if (Equals(_values[path], value)) return new WriteResult(WriteVerdict.NoOpSame);
            _values[path] = value;
            return new WriteResult(WriteVerdict.Ok);
        }
    }

    public object? GetValue(string path)
    {
        lock (_defs) return _values.GetValueOrDefault(path);
    }
}

/// <summary>Refuses homing and moves while an axis is in alarm.</summary>
public sealed class OperationGate(HardwareTable hardware) : IOperationGate
{
    public OperationDecision CanExecute(OperationCommand command) =>
        hardware.SimulatedAxes.FirstOrDefault(axis => axis.HasAlarm) is { } alarmed
            ? new OperationDecision(false, $"轴 {alarmed.Name} 报警中，不能执行 {command}，请先清除报警。")
            : OperationDecision.Allow;
}
