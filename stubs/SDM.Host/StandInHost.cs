// Stand-in for the WPF host program that loads Plugin.Platform.Point: it builds the host's services
// from one machine file, creates the container over Microsoft.Extensions.DependencyInjection, calls
// the module's RegisterTypes and OnInitialized, and runs every runtime participant.
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Equipment.Operation;
using SDM.Equipment.Parts;
using SDM.Machine.Configuration;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK;
using SDM.Variable.Abstractions;

namespace SDM.Host;

/// <summary>The container the module fills; navigation names map to their view and view model.</summary>
public sealed class ServiceCollectionContainer : IContainerExtension
{
    public IServiceCollection Services { get; } = new ServiceCollection();

    public Dictionary<string, (Type View, Type ViewModel)> Navigation { get; } = new(StringComparer.Ordinal);

    public void Populate(IServiceCollection services)
    {
        foreach (var descriptor in services) Services.Add(descriptor);
    }

    public void RegisterForNavigation<TView, TViewModel>(string name)
    {
        Services.AddTransient(typeof(TView));
        Navigation[name] = (typeof(TView), typeof(TViewModel));
    }
}

public sealed class StandInHost
{
    private readonly ServiceProvider _provider;
    private readonly IReadOnlyList<ISdmRuntimeParticipant> _participants;

    private StandInHost(ServiceProvider provider, HostLog log, ServiceCollectionContainer container)
    {
        _provider = provider;
        Log = log;
        Navigation = container.Navigation;
        _participants = provider.GetServices<ISdmRuntimeParticipant>().ToArray();
    }

    public IServiceProvider Services => _provider;

    public HostLog Log { get; }

    public IReadOnlyDictionary<string, (Type View, Type ViewModel)> Navigation { get; }

    /// <summary>
    /// Starts the module on the machine file. The machine document and every data file live under
    /// dataFolder; the document is copied there from the machine file on the first start.
    /// </summary>
    public static async Task<StandInHost> StartAsync(string machineFilePath, string dataFolder, IModule module,
        TextWriter? output = null, CancellationToken ct = default)
    {
        var machine = JsonSerializer.Deserialize<MachineFile>(File.ReadAllText(machineFilePath), SdmJson.Options)
                      ?? throw new InvalidDataException("机器文件为空: " + machineFilePath);
        var documentPath = Path.Combine(dataFolder, "Machine", "machine.json");
        if (!File.Exists(documentPath))
            JsonFileStore.WriteAllTextAtomic(documentPath, JsonSerializer.Serialize(machine.Document, SdmJson.Options));

        var log = new HostLog(output);
        var document = new MachineDocument(documentPath);
        var hardware = new HardwareTable(machine.Hardware);
        var container = new ServiceCollectionContainer();
        var services = container.Services;
        services.AddSingleton<ILogService>(log);
        services.AddSingleton<IJsonStore, JsonFileStore>();
        services.AddSingleton<IStoragePathService>(new StoragePathService(dataFolder));
        services.AddSingleton<IMachineDocument>(document);
        services.AddSingleton<IActiveMachineDefinition>(document);
        services.AddSingleton<IDevicePartTree>(new DevicePartTree(document.Capture().Equipment));
        services.AddSingleton<IHardwareHandleTable>(hardware);
        services.AddSingleton<IMotionAxisCoordinator, AxisCoordinator>();
        services.AddSingleton<IOperationGate>(new OperationGate(hardware));
        services.AddSingleton<ISecurityService>(new SecurityService(machine.User));
        services.AddSingleton<ISecurityAuditService>(provider => new AuditLog(provider.GetRequiredService<ILogService>()));
        services.AddSingleton<IVariableEditor, VariableTable>();
        services.AddSingleton<IEventAggregator, EventAggregator>();

        try
        {
            module.RegisterTypes(container);
        }
        catch (FileNotFoundException ex) when (!OperatingSystem.IsWindows())
        {
            // Off Windows the WPF assemblies are missing, so registering a WPF view fails to load them.
            log.Warn($"{module.GetType().Name}: WPF 视图的导航注册在此系统上无法加载 ({ex.FileName})，其余注册照常。");
        }

        var provider = services.BuildServiceProvider();
        module.OnInitialized(container);
        var host = new StandInHost(provider, log, container);
        foreach (var participant in host._participants) await participant.InitializeAsync(ct);
        foreach (var participant in host._participants) await participant.StartAsync(ct);
        foreach (var participant in host._participants) await participant.OnApplicationReadyAsync(ct);
        return host;
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        foreach (var participant in _participants.Reverse()) await participant.StopAsync(ct);
        await _provider.DisposeAsync();
    }
}
