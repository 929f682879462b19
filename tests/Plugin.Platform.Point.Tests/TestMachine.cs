/*
 * Builds a small machine configuration for point-service tests, writes it as JSON into a temp
 * folder unique to each instance, and runs it in a host that can be stopped and restarted over the
 * same data folder. The constructor assembles the point definitions and the machine file. It lets
 * a caller alter both before the points are stored as a section and the file is written.
 * StartAsync must run before Points, Setups or Get, since those resolve services from Host.
 * DisposeAsync stops the host and deletes the whole folder.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Point.Models;
using Plugin.Platform.Point.Services;
using SDM.Core.Abstractions;
using SDM.Core.Models;
using SDM.Equipment.Cfg;
using SDM.Host;
using SDM.Motion.Models;

namespace Plugin.Platform.Point.Tests;

/// <summary>
/// A machine file that the test writes (equipment EQ-T: module Loader with axes X1, Y1 and points
/// Pick (Work) and Safe (Common); module Press with axis Z1 and point Down (Work)), started in the
/// stand-in host on its own data folder.
/// </summary>
internal sealed class TestMachine : IAsyncDisposable
{
    /// <summary>
    /// Fixed ids let tests name modules and points directly; AddPoint also uses the module id as
    /// the bucket key and the coordinate system id.
    /// </summary>
    public static readonly Guid Loader = Guid.Parse("11111111-0000-0000-0000-000000000001");
    public static readonly Guid Press = Guid.Parse("11111111-0000-0000-0000-000000000002");
    public static readonly Guid Pick = Guid.Parse("22222222-0000-0000-0000-000000000001");
    public static readonly Guid Safe = Guid.Parse("22222222-0000-0000-0000-000000000002");
    public static readonly Guid Down = Guid.Parse("22222222-0000-0000-0000-000000000003");

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so every instance writes to its own
    /// folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "point-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string _machineFile;

    public TestMachine(Action<MachineFile, PointDefsFileDocument>? change = null)
    {
        var points = new PointDefsFileDocument();
        AddPoint(points, Loader, "Loader", Pick, "Pick", PointCategory.Work, "X1", "Y1");
        // Safe has only X1, so it takes one coordinate where Pick takes two; SeedValuesAsync
        // supplies matching counts.
        AddPoint(points, Loader, "Loader", Safe, "Safe", PointCategory.Common, "X1");
        AddPoint(points, Press, "Press", Down, "Down", PointCategory.Work, "Z1");
        var machine = new MachineFile
        {
            Document = new()
            {
                Equipment = new EquipmentDefinition
                {
                    Id = "EQ-T",
                    Stations =
                    [
                        new StationDefinition { Key = "S1", Name = "Station 1", Modules = [Module(Loader, "Loader", "MotionAxis:X1", "MotionAxis:Y1", "DigitalInput:DI0", "DigitalOutput:DO0")] },
                        new StationDefinition { Key = "S2", Name = "Station 2", Modules = [Module(Press, "Press", "MotionAxis:Z1")] }
                    ]
                }
            },
            Hardware = new HardwareFile
            {
                Axes = [Axis("X1"), Axis("Y1"), Axis("Z1")],
                DigitalInputs = [new IoFile { Key = "DI0", Name = "In 0" }],
                DigitalOutputs = [new IoFile { Key = "DO0", Name = "Out 0" }]
            },
            User = new UserFile { Username = "engineer", Permissions = ["Motion.View", "Motion.Config"] }
        };
        // The callback runs before the points document is stored as a section, so its edits to the
        // points still reach the written file.
        change?.Invoke(machine, points);
        machine.Document.SetSection("PointDefinitions", points);
        Directory.CreateDirectory(_folder);
        _machineFile = Path.Combine(_folder, "machine.json");
        File.WriteAllText(_machineFile, JsonSerializer.Serialize(machine, SdmJson.Options));
    }

    /// <summary>
    /// The data folder sits inside the temp folder, so the recursive delete in DisposeAsync removes
    /// it as well.
    /// </summary>
    public string DataFolder => Path.Combine(_folder, "data");

    /// <summary>
    /// Null until StartAsync, so Points, Setups and Get fail if used before the host is started.
    /// </summary>
    public StandInHost Host { get; private set; } = null!;

    public DefaultPointService Points => Get<DefaultPointService>();

    public DefaultSetupService Setups => Get<DefaultSetupService>();

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    /// <summary>Starts the host, or restarts it on the same data folder.</summary>
    public async Task<TestMachine> StartAsync()
    {
        // On a restart the earlier host is stopped first, and the new one loads the same machine
        // file and data folder.
        if (Host is not null) await Host.StopAsync();
        Host = await StandInHost.StartAsync(_machineFile, DataFolder, new PointModule());
        return this;
    }

    /// <summary>Commits values for every point (Pick 10/20, Safe 5, Down 30) and restarts so they are active.</summary>
    public async Task<TestMachine> SeedValuesAsync()
    {
        var values = new Dictionary<Guid, double[]> { [Pick] = [10, 20], [Safe] = [5], [Down] = [30] };
        // Each point pairs its definition's axis paths with its seed values by position; a point
        // whose id has no seed entry makes the dictionary lookup throw.
        foreach (var module in Points.Modules.Values)
        {
            foreach (var point in module.PointList.Values)
                point.AxisExecutions = Executions(Points.GetDef(point.Id)!.AxisPaths, values[point.Id]);
        }
        // A failed commit fails the test here, before any restart.
        Assert.True(Points.CommitConfiguration(new CommitPointConfigurationCommand(Points.Modules, "test", "seed")).IsSuccess);
        return await StartAsync();
    }

    /// <summary>
    /// For axes [X1, Y1] and values [10, 20] this yields X1 at index 0 with target 10 and Y1 at
    /// index 1 with target 20; fewer values than axes makes the indexer throw.
    /// </summary>
    public static List<PointAxisExecutionItem> Executions(IReadOnlyList<string> axes, IReadOnlyList<double> values) =>
        axes.Select((axis, index) => new PointAxisExecutionItem { AxisKey = axis, CoordinateIndex = index, Target = values[index] }).ToList();

    public static void AddPoint(PointDefsFileDocument document, Guid module, string path, Guid id, string name, PointCategory category, params string[] axes)
    {
        // The first point of a module creates its bucket and later points reuse it; a repeated
        // point id replaces the earlier definition.
        var key = module.ToString("D");
        if (!document.Modules.TryGetValue(key, out var bucket)) document.Modules[key] = bucket = new PointDefsModuleBucket();
        // Work points get the SafePath purpose and all other categories get General.
        bucket.Points[id.ToString("D")] = new StoredPointDef
        {
            PointId = id, DisplayName = name, Key = name, ModulePath = path, AxisPaths = [.. axes], Category = category,
            Purpose = category == PointCategory.Work ? PointPurpose.SafePath : PointPurpose.General,
            Status = PointDefStatus.Published, EquipmentScope = key, CoordinateSystemId = module
        };
    }

    public async ValueTask DisposeAsync()
    {
        if (Host is not null) await Host.StopAsync();
        // Deleting recursively removes machine.json and the data folder together.
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Each resource is written as "Kind:Key", so "MotionAxis:X1" gives kind MotionAxis and key X1;
    /// an unknown kind makes Enum.Parse throw.
    /// </summary>
    private static ModuleDefinition Module(Guid id, string path, params string[] resources) => new()
    {
        Id = id, Path = path, Name = path + " module",
        HardwareResources = resources.Select(item => new HardwareResourceRef
        {
            Kind = Enum.Parse<HardwareResourceKeyKind>(item.Split(':')[0]), Key = item.Split(':')[1]
        }).ToList()
    };

    /// <summary>
    /// Every axis gets the same travel range of -100 to 100 and the same velocity limit.
    /// </summary>
    private static AxisFile Axis(string key) => new() { Key = key, Name = "Axis " + key, MinMm = -100, MaxMm = 100, MaxVelocityMmPerSec = 1000 };
}
