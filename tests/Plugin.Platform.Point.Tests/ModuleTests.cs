/*
 * Starts a fresh TestMachine in each test and inspects, through the host's service provider and
 * files, what the point module sets up at start. The module must expose one shared object behind
 * the point and setup interfaces, one settings page and one workspace task, the revisions file and
 * a default setup, a config-step count, and a resource resolver and provider over the seeded
 * Loader and Press modules. Each machine is disposed with await using, so no state carries from
 * one test to the next.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Point.CfgCenter;
using Plugin.Platform.Point.Models;
using Plugin.Platform.Point.Services;
using Plugin.Platform.Point.ViewModels;
using SDM.Core.Resources;
using SDM.Equipment.Operation;
using SDM.Motion.Abstractions;
using SDM.Motion.Models;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.CfgCenter;
using SDM.Plugin.SDK.Navigation;

namespace Plugin.Platform.Point.Tests;

public class ModuleTests
{
    [Fact]
    public async Task ModuleStart_RegistersItsServicesPageTaskAndLoadsTheModules()
    {
        await using var machine = await new TestMachine().StartAsync();
        var services = machine.Host.Services;

        // Same, not just equal: both point interfaces and the concrete service must be one object,
        // so a commit through one is seen through the others.
        Assert.Same(machine.Points, services.GetRequiredService<IPointService>());
        Assert.Same(machine.Points, services.GetRequiredService<IPointCatalog>());
        Assert.Same(machine.Setups, services.GetRequiredService<ISetupService>());
        // exactMatch false lets the registered provider be PointCfgStepStatusProvider or a type
        // derived from it.
        Assert.IsType<PointCfgStepStatusProvider>(services.GetRequiredService<ICfgStepStatusProvider>(), exactMatch: false);
        Assert.NotNull(services.GetService<IResourceResolver>());
        Assert.NotNull(services.GetService<IResourceProvider>());
        Assert.NotNull(services.GetService<PointSelectionStore>());
        // IServiceProviderIsService proves the view models are registered without resolving them.
        var isService = services.GetRequiredService<IServiceProviderIsService>();
        Assert.True(isService.IsService(typeof(PointCfgViewModel)));
        Assert.True(isService.IsService(typeof(SetupManagementViewModel)));

        var page = Assert.Single(services.GetServices<SettingViewRegistration>()).Definition;
        // The tuple checks all four page fields in one assertion; Engineer is the lowest operation
        // mode that shows the page.
        Assert.Equal(("Point.Config", "Device", 40, OperationMode.Engineer), (page.SettingId, page.SectionId, page.Order, page.MinOperationMode));
        var task = Assert.Single(services.GetServices<WorkspaceTaskDefinition>());
        Assert.Equal(("Device.Setup", "Point.Setup"), (task.TaskId, task.ViewId));
        // The logged module count and Modules.Count must agree: the seeded Loader and Press.
        Assert.Contains(machine.Host.Log.Lines, line => line.Contains("已加载 2 个模组"));
        Assert.Equal(2, machine.Points.Modules.Count);
    }

    [Fact]
    public async Task Participant_CreatesRevisionsFileAndDefaultSetupFromCurrentWorkValues()
    {
        await using var machine = await new TestMachine().StartAsync();
        Assert.True(File.Exists(Path.Combine(machine.DataFolder, "Points", "PointRevisions.json")));
        // The first start runs with no seeded work values, so the revisions file is written but
        // the default setup is skipped with a warning instead of failing the start.
        Assert.Empty(await machine.Setups.ListSetupsAsync(new SetupQuery("EQ-T", null, null)));
        Assert.Contains(machine.Host.Log.Lines, line => line.StartsWith("WARN 未创建 EQ-T 默认 Setup"));

        // After seeding, a second start finds current values and creates the default setup with
        // version 1.
        await machine.SeedValuesAsync();
        await machine.StartAsync();

        var setup = Assert.Single(await machine.Setups.ListSetupsAsync(new SetupQuery("EQ-T", null, null)));
        Assert.Equal("EQ-T 默认 Setup", setup.Name);
        var version = Assert.Single(await machine.Setups.GetSetupVersionsAsync(setup.SetupId));
        Assert.Equal(1, version.VersionNo);
        // Order() sorts the Guid keys so dictionary order does not matter; the expected array
        // assumes Pick sorts before Down.
        Assert.Equal([TestMachine.Pick, TestMachine.Down], version.Points.Keys.Order());
        // The seeded values of Pick, one per axis, go into the snapshot unchanged.
        Assert.Equal([10d, 20d], version.Points[TestMachine.Pick].Values);
    }

    [Fact]
    public async Task ConfigStepStatus_CountsPointsOfAllModules()
    {
        await using var machine = await new TestMachine().StartAsync();
        var provider = machine.Get<ICfgStepStatusProvider>();
        // The count 3 is Pick and Safe under Loader plus Down under Press, all modules together; a
        // step id the provider does not own reads as not configured.
        Assert.Equal(CfgStepStatusResult.Configured("Point.Config", 3), provider.GetStatus("Point.Config"));
        Assert.False(provider.GetStatus("Other.Step").IsConfigured);

        // The constructor callback clears the modules before start, so the catalog is empty and
        // the step reads as not configured.
        await using var empty = await new TestMachine((_, points) => points.Modules.Clear()).StartAsync();
        Assert.False(empty.Get<ICfgStepStatusProvider>().GetStatus("Point.Config").IsConfigured);
    }

    [Fact]
    public async Task Resolver_ListsRowsAndResolvesByModulePathOrId()
    {
        await using var machine = await new TestMachine().StartAsync();
        var resolver = Assert.IsAssignableFrom<IResourceResolver<PointData>>(machine.Get<IResourceResolver>());
        // The "D" form is the plain hyphenated Guid text that module keys and row ids use.
        var loader = TestMachine.Loader.ToString("D");

        // A row pairs the key "moduleId.PointName" with the display "ModuleName.PointName" and the
        // kind "Point".
        Assert.Contains(new ResourceRow(loader + ".Pick", "Loader.Pick", "Point"), resolver.Rows());
        Assert.Equal(3, resolver.Rows().Count());
        // A key matches by module name or by module id, with case ignored in both parts:
        // "loader.PICK" and an upper-case id with ".pick" reach the same Pick.
        Assert.True(resolver.TryResolve("loader.PICK", out var pick));
        Assert.Equal(new PointData(TestMachine.Pick, "Pick", loader), pick);
        Assert.Equal(pick, resolver.Resolve(loader.ToUpperInvariant() + ".pick"));
        Assert.Equal(TestMachine.Down, ((PointData)resolver.TryResolveObject("Press.Down")!).Id);

        // An empty point name, a point in another module ("Press.Pick") and an unknown module all
        // fail; TryResolveObject yields null, while Resolve throws with the key in its message.
        Assert.False(resolver.TryResolve("Loader.", out _));
        Assert.False(resolver.TryResolve("Press.Pick", out _));
        Assert.Null(resolver.TryResolveObject("Nowhere.Pick"));
        Assert.Contains("Loader.Nothing", Assert.Throws<InvalidOperationException>(() => resolver.Resolve("Loader.Nothing")).Message);
    }

    [Fact]
    public async Task Provider_ListsPointsAllOrByModuleAndNamesThem()
    {
        await using var machine = await new TestMachine().StartAsync();
        var provider = machine.Get<IResourceProvider>();

        // A null scope lists every point (3); a module scope lists only that module's, here Pick
        // then Safe.
        Assert.Equal(3, provider.List(ResourceKind.Point, null).Count);
        Assert.Equal([ResourceRef.Point(TestMachine.Pick), ResourceRef.Point(TestMachine.Safe)],
            provider.List(ResourceKind.Point, new ResourceScope(TestMachine.Loader)));
        // Asking for a kind other than Point gives an empty list, not an error.
        Assert.Empty(provider.List(ResourceKind.Axis, null));
        Assert.Equal("Press.Down", provider.GetDisplayName(ResourceRef.Point(TestMachine.Down)));
        Assert.True(provider.Exists(ResourceRef.Point(TestMachine.Safe)));
        var unknown = ResourceRef.Point(Guid.NewGuid());
        Assert.False(provider.Exists(unknown));
        // An unknown reference gets its own ToString() as display name rather than an exception.
        Assert.Equal(unknown.ToString(), provider.GetDisplayName(unknown));
    }

    [Fact]
    public async Task Reconcile_MovesPointsOfARenumberedModuleByPathAndDropsThoseOfARemovedOne()
    {
        var oldLoader = Guid.NewGuid();
        var removed = Guid.NewGuid();
        var moved = Guid.NewGuid();
        // The callback adds a point to a module named Loader under a new id, and a module "Gone"
        // that the equipment does not know.
        await using var machine = await new TestMachine((_, points) =>
        {
            TestMachine.AddPoint(points, oldLoader, "Loader", moved, "Moved", SDM.Core.Models.PointCategory.Work, "X1");
            TestMachine.AddPoint(points, removed, "Gone", Guid.NewGuid(), "Lost", SDM.Core.Models.PointCategory.Work, "X1");
        }).StartAsync();

        // Matched by name, the point moved from the renumbered module into the real Loader; the
        // Gone module was dropped, leaving two.
        Assert.True(machine.Points.Modules[TestMachine.Loader.ToString("D")].PointList.ContainsKey(moved.ToString("D")));
        Assert.Equal(2, machine.Points.Modules.Count);
        // The reconciled layout is also saved into the machine document's PointDefinitions
        // section, keyed by the two known module ids.
        var saved = machine.Get<SDM.Machine.Configuration.IMachineDocument>().BeginEdit().Definition
            .GetSection<PointDefsFileDocument>("PointDefinitions");
        Assert.Equal([TestMachine.Loader.ToString("D"), TestMachine.Press.ToString("D")], saved.Modules.Keys.Order());
    }
}
