/*
 * Tests DefaultPointService on a started TestMachine: committing module drafts, teaching values
 * into revisions, the error codes of refused commits and teaches, definition versions, write
 * permission and hardware refresh. Tests edit machine.Points.Modules in place and commit it
 * through the Commit helper; Teach wraps one point in a TeachBatch call. A committed point is
 * readable at once through GetPoint, but its definition from GetDef only appears after
 * machine.StartAsync runs again, so several tests restart after a commit before teaching.
 */
using System.Text.Json;
using Plugin.Platform.Point.Models;
using Plugin.Platform.Point.Services;
using SDM.Core.Abstractions;
using SDM.Core.Models;
using SDM.Host;
using SDM.Machine.Configuration;
using SDM.Motion.Models;

namespace Plugin.Platform.Point.Tests;

public class PointServiceTests
{
    /// <summary>
    /// Passes the service's own Modules as the draft, so any in-place edits a test made are what
    /// gets committed.
    /// </summary>
    private static CommitPointConfigurationCommand Commit(DefaultPointService points) => new(points.Modules, "test", "commit");

    /// <summary>
    /// TeachBatch answers a map from point id to the revision id holding the taught values.
    /// </summary>
    private static PointCommandResult<IReadOnlyDictionary<Guid, Guid>> Teach(DefaultPointService points, Guid pointId, params double[] values) =>
        points.TeachBatch(new TeachPointsCommand(new Dictionary<Guid, IReadOnlyList<double>> { [pointId] = values }, "test", "tester"));

    [Fact]
    public async Task CommitAndTeach_NewPointShowsAtOnceAndTaughtValuesArePublished()
    {
        // SeedValuesAsync returns the machine, so start and seed chain in one line.
        await using var machine = await (await new TestMachine().StartAsync()).SeedValuesAsync();
        var loader = machine.Points.GetModule(TestMachine.Loader.ToString("D"))!;
        Assert.Equal(["X1", "Y1"], loader.AxisList.Keys);
        Assert.Equal(("DI0", "DO0"), (loader.InputList.Single().Code, loader.OutputList.Single().Code));
        // One execution on Y1 with target 3; Order and Category set where it sorts and counts.
        var point = new PointItem { Order = 5, Category = PointCategory.Work, AxisExecutions = TestMachine.Executions(["Y1"], [3]) };
        loader.AddPoint("Drop", point);

        Assert.True(machine.Points.CommitConfiguration(Commit(machine.Points)).IsSuccess);

        Assert.Equal("Drop", machine.Points.GetPoint(point.Id)!.Name);
        Assert.Equal(3, machine.Points.Modules[TestMachine.Loader.ToString("D")].PointList[point.Id.ToString("D")].AxisExecutions.Single().Target);
        // The definition only exists once the next start rebuilds definitions from the committed
        // points.
        Assert.Null(machine.Points.GetDef(point.Id));
        await machine.StartAsync();
        Assert.Equal(["Y1"], machine.Points.GetDef(point.Id)!.AxisPaths);

        // Teaching Pick with [11, 21] and Drop with [4] gives new revisions; passing their ids to
        // publish makes the version use them instead of the current ones.
        var taught = machine.Points.TeachBatch(new TeachPointsCommand(new Dictionary<Guid, IReadOnlyList<double>>
        {
            [TestMachine.Pick] = [11, 21],
            [point.Id] = [4]
        }, "test", "tester"));
        var setup = (await machine.Setups.CreateSetupAsync(new CreateSetupCommand("EQ-T", "Taught", "", "tester"))).Value!;
        var version = (await machine.Setups.PublishSetupVersionAsync(
            new PublishSetupVersionCommand(setup.SetupId, new Dictionary<string, string>(), "", "tester"), taught.Value!)).Value!;

        Assert.Equal([11d, 21d], version.Points[TestMachine.Pick].Values);
        Assert.Equal([4d], version.Points[point.Id].Values);
        // Teaching leaves the configured target untouched: Pick's first axis still reads 10.
        Assert.Equal(10, machine.Points.Modules[TestMachine.Loader.ToString("D")].PointList[TestMachine.Pick.ToString("D")].AxisExecutions[0].Target);
        // Teaching the same values again returns the same revision id rather than a new one.
        Assert.Equal(taught.Value![TestMachine.Pick], Teach(machine.Points, TestMachine.Pick, 11, 21).Value![TestMachine.Pick]);
    }

    [Fact]
    public async Task Commit_RefusesAnInvalidPointWithTheValidationReasonAndKeepsTheStoredPoints()
    {
        await using var machine = await new TestMachine().StartAsync();
        var loader = machine.Points.Modules[TestMachine.Loader.ToString("D")];
        // "X1" and "x1" name one axis twice, so axis paths compare case-insensitively and the
        // commit is refused.
        loader.AddPoint("Twice", new PointItem { AxisExecutions = TestMachine.Executions(["X1", "x1"], [1, 2]) });

        var duplicate = machine.Points.CommitConfiguration(Commit(machine.Points));
        // A NaN target is refused as not finite.
        machine.Points.Modules[TestMachine.Loader.ToString("D")].AddPoint("NaN", new PointItem { AxisExecutions = TestMachine.Executions(["X1"], [double.NaN]) });
        var notFinite = machine.Points.CommitConfiguration(Commit(machine.Points));

        Assert.Equal("POINT_AXIS_PATH_INVALID", duplicate.ErrorCode);
        Assert.Equal("POINT_VALUE_NOT_FINITE", notFinite.ErrorCode);
        // After both refusals the stored points of Loader are still only Pick and Safe.
        Assert.Equal(["Pick", "Safe"], machine.Points.ListPoints(TestMachine.Loader).Select(point => point.Name));
    }

    [Fact]
    public async Task Commit_DeletesPointsRemovedFromTheDraftModuleOnly()
    {
        await using var machine = await new TestMachine().StartAsync();
        // Press is left out of the draft and Safe is taken out of Loader's list.
        var draft = machine.Points.Modules.ToDictionary(pair => pair.Key, pair => pair.Value);
        draft[TestMachine.Loader.ToString("D")].PointList.Remove(TestMachine.Safe.ToString("D"));
        draft.Remove(TestMachine.Press.ToString("D"));

        Assert.True(machine.Points.CommitConfiguration(new CommitPointConfigurationCommand(draft, "test", "delete")).IsSuccess);

        // A point missing from a module in the draft is deleted, while a module missing from the
        // draft keeps its points, so Down stays.
        Assert.Null(machine.Points.GetPoint(TestMachine.Safe));
        Assert.NotNull(machine.Points.GetPoint(TestMachine.Down));
    }

    [Fact]
    public async Task TeachBatch_FailsWholeWhenOnePointIsRefused()
    {
        await using var machine = await (await new TestMachine().StartAsync()).SeedValuesAsync();
        var revisionsFile = Path.Combine(machine.DataFolder, "Points", "PointRevisions.json");
        var before = File.ReadAllText(revisionsFile);

        // Pick's [1, 1] fits its two axes but Safe's single value does not, and the whole batch
        // fails with no revision written.
        var common = machine.Points.TeachBatch(new TeachPointsCommand(new Dictionary<Guid, IReadOnlyList<double>>
        {
            [TestMachine.Pick] = [1, 1],
            [TestMachine.Safe] = [1]
        }, "test", "tester"));

        Assert.Equal("SETUP_ATTRIBUTE_INVALID", common.ErrorCode);
        // Down has one axis, so two values give a dimension mismatch; an unknown id gives
        // definition not found.
        Assert.Equal("POINT_VALUE_DIMENSION_MISMATCH", Teach(machine.Points, TestMachine.Down, 1, 2).ErrorCode);
        Assert.Equal("POINT_DEF_NOT_FOUND", Teach(machine.Points, Guid.NewGuid(), 1).ErrorCode);
        // The revisions file is byte-for-byte unchanged after all the refused teaches.
        Assert.Equal(before, File.ReadAllText(revisionsFile));
        // Different values for the same point give different revision ids.
        Assert.NotEqual(Teach(machine.Points, TestMachine.Down, 1).Value![TestMachine.Down], Teach(machine.Points, TestMachine.Down, 2).Value![TestMachine.Down]);
    }

    [Fact]
    public async Task AxisChange_BumpsTheDefinitionVersionSoOlderRevisionsAreNotReused()
    {
        await using var machine = await (await new TestMachine().StartAsync()).SeedValuesAsync();
        var old = Teach(machine.Points, TestMachine.Pick, 10, 20).Value![TestMachine.Pick];
        // Revisions carry the definition version current when they were taught; the seeded Pick
        // starts at 1.
        Assert.Equal(1, machine.Points.GetRevision(old)!.PointRef.DefVersion);
        var pick = machine.Points.Modules[TestMachine.Loader.ToString("D")].PointList[TestMachine.Pick.ToString("D")];
        // Swapping the axis order to Y1, X1 (targets 20, 10) and renaming changes the definition.
        pick.AxisExecutions = TestMachine.Executions(["Y1", "X1"], [20, 10]);
        pick.Name = "Pick renamed";

        Assert.True(machine.Points.CommitConfiguration(Commit(machine.Points)).IsSuccess);
        await machine.StartAsync();

        // After commit and restart the definition is at version 2 and shows the new name.
        Assert.Equal((2, "Pick renamed"), (machine.Points.GetDef(TestMachine.Pick)!.DefVersion, machine.Points.GetDef(TestMachine.Pick)!.DisplayName));
        var renewed = Teach(machine.Points, TestMachine.Pick, 10, 20).Value![TestMachine.Pick];
        // Teaching the very same 10 and 20 now gives a new revision tagged version 2, instead of
        // the version 1 revision returned at 632.
        Assert.NotEqual(old, renewed);
        Assert.Equal(2, machine.Points.GetRevision(renewed)!.PointRef.DefVersion);
    }

    [Fact]
    public async Task WriteGuard_RefusesBeforeLoadAndWithoutMotionConfig()
    {
        // The logged-in user here has only Motion.View.
        await using var machine = await new TestMachine((file, _) => file.User.Permissions = ["Motion.View"]).StartAsync();
        // Built by hand and never loaded, this service refuses writes with a not-yet-loaded
        // message before any permission check.
        var unloaded = new DefaultPointService(machine.Get<IMachineDocument>(), machine.Get<IActiveMachineDefinition>(),
            machine.Get<IJsonStore>(), machine.Get<ILogService>(), machine.Get<IStoragePathService>(),
            machine.Get<PointHardwareDirectory>());

        Assert.Contains("尚未加载", Assert.Throws<InvalidOperationException>(unloaded.EnsureWriteAllowed).Message);
        // The loaded service names the missing Motion.Config permission; commit and teach report
        // POINT_WRITE_DENIED as a result instead of throwing.
        Assert.Contains("Motion.Config", Assert.Throws<InvalidOperationException>(machine.Points.EnsureWriteAllowed).Message);
        Assert.Equal("POINT_WRITE_DENIED", machine.Points.CommitConfiguration(Commit(machine.Points)).ErrorCode);
        Assert.Equal("POINT_WRITE_DENIED", Teach(machine.Points, TestMachine.Pick, 1, 2).ErrorCode);
    }

    [Fact]
    public async Task HardwareRefresh_ReportsEndpointsThatDoNotResolve()
    {
        // Adds axis key Z9 to station 1, module 0, which the check below shows is Press, with no
        // endpoint behind it.
        await using var machine = await new TestMachine((file, _) =>
            file.Document.Equipment!.Stations[1].Modules[0].HardwareResources.Add(new() { Kind = SDM.Equipment.Cfg.HardwareResourceKeyKind.MotionAxis, Key = "Z9" }))
            .StartAsync();

        // The refresh returns one warning per key that does not resolve; Press keeps only its
        // resolvable axis Z1.
        var warning = Assert.Single(machine.Points.RefreshHardwareFromEquipmentCatalog());

        Assert.Contains("Z9", warning);
        Assert.Equal(["Z1"], machine.Points.Modules[TestMachine.Press.ToString("D")].AxisList.Keys);
    }
}
