/*
 * Tests DefaultSetupService: create, rename, activate and delete setups, publish versions from
 * current or given revisions, load a version back onto the points, check coverage, and deny and
 * audit calls without permission. Loading writes a new revision per point, sets the Setup/
 * variables and raises PointSetAppliedEvent, and the applied setup is still reported after the
 * machine starts again. Equipment ids match with case and surrounding spaces ignored, and setup
 * names are unique among the active setups of one equipment.
 */
using Prism.Events;
using Plugin.Platform.Point.Services;
using SDM.Core.Abstractions;
using SDM.Host;
using SDM.Motion.Events;
using SDM.Motion.Models;
using SDM.Variable.Abstractions;

namespace Plugin.Platform.Point.Tests;

public class SetupServiceTests
{
    private static readonly Dictionary<string, string> NoAttributes = new();

    /// <summary>
    /// The description is the name plus a fixed suffix, which the description search at 745
    /// matches.
    /// </summary>
    private static async Task<Setup> CreateAsync(DefaultSetupService setups, string name, string equipment = "EQ-T") =>
        (await setups.CreateSetupAsync(new CreateSetupCommand(equipment, name, name + " 说明", "tester"))).Value!;

    [Fact]
    public async Task CreatePublishAndLoad_AppliesValuesWritesVariablesAndPublishesTheEvent()
    {
        await using var machine = await (await new TestMachine().StartAsync()).SeedValuesAsync();
        var setups = machine.Setups;
        var applied = new List<PointSetAppliedEvent>();
        // The subscription collects every applied event; disposing the token at the end stops
        // collection.
        using var subscription = machine.Get<IEventAggregator>().GetEvent<PubSubEvent<PointSetAppliedEvent>>().Subscribe(applied.Add);
        // The revision of Pick before loading, to show the load writes a new one.
        machine.Points.TryGetCurrentRevision(TestMachine.Pick, out var before);

        var setup = await CreateAsync(setups, "Product A");
        var published = await setups.PublishSetupVersionAsync(new PublishSetupVersionCommand(
            setup.SetupId, new Dictionary<string, string> { ["Speed"] = "42", ["Glue.Type"] = "UV" }, "first", "tester"));
        Assert.True(published.IsSuccess, published.Message);
        Assert.Equal([10d, 20d], published.Value!.Points[TestMachine.Pick].Values);

        var loaded = await setups.LoadSetupVersionAsync(new LoadSetupVersionCommand(setup.SetupId, 1, "tester"));

        Assert.True(loaded.IsSuccess, loaded.Message);
        // " eq-t " finds the setup applied to "EQ-T".
        Assert.Equal(new SetupRef(setup.SetupId, 1), await setups.GetAppliedSetupAsync(" eq-t "));
        Assert.True(machine.Points.TryGetCurrentRevision(TestMachine.Pick, out var after));
        Assert.NotEqual(before, after);
        // The revision written by a load carries the reason "setup-load".
        Assert.Equal("setup-load", machine.Points.GetRevision(after)!.Reason);
        var variables = (VariableTable)machine.Get<IVariableEditor>();
        // Besides the attributes, the load sets the current setup name and version number
        // variables.
        Assert.Equal((42L, "UV", "Product A", 1), (variables.GetValue("Setup/Speed"), variables.GetValue("Setup/Glue.Type"),
            variables.GetValue("Setup/CurrentSetupName"), variables.GetValue("Setup/CurrentVersionNo")));
        Assert.Equal(new PointSetAppliedEvent(new SetupRef(setup.SetupId, 1), "EQ-T", "tester"), Assert.Single(applied));
        var audit = (AuditLog)machine.Get<ISecurityAuditService>();
        // TakeLast(3) takes the newest three successful entries, since start may log others first.
        Assert.Equal(["Setup.Create", "Setup.Publish", "Setup.Load"],
            audit.Entries.Where(entry => entry.Result == AuditResult.Success).Select(entry => entry.Action).TakeLast(3));

        // After a restart the applied setup is still reported, so it is stored, not only held in
        // memory.
        await machine.StartAsync();
        Assert.Equal(new SetupRef(setup.SetupId, 1), await machine.Setups.GetAppliedSetupAsync("EQ-T"));
    }

    [Fact]
    public async Task SetupLifecycle_NamesStayUniqueAmongActiveSetupsOfTheEquipment()
    {
        await using var machine = await new TestMachine().StartAsync();
        var setups = machine.Setups;
        var first = await CreateAsync(setups, "Alpha");
        await CreateAsync(setups, "Beta");
        // The same name under another equipment does not clash.
        await CreateAsync(setups, "Alpha", "EQ-OTHER");

        // A blank name is refused; "ALPHA" and "beta" clash with Alpha and Beta because names
        // compare case-insensitively.
        Assert.False((await setups.CreateSetupAsync(new CreateSetupCommand("EQ-T", " ", "", "tester"))).IsSuccess);
        Assert.False((await setups.CreateSetupAsync(new CreateSetupCommand("EQ-T", "ALPHA", "", "tester"))).IsSuccess);
        Assert.False((await setups.RenameSetupAsync(new RenameSetupCommand(first.SetupId, "beta", "tester"))).IsSuccess);

        // Deactivating the first Alpha frees its name, so a second Alpha can be created;
        // reactivating the first then clashes with SETUP_NAME_DUPLICATE.
        Assert.True((await setups.SetSetupStatusAsync(new SetSetupStatusCommand(first.SetupId, false, "tester"))).IsSuccess);
        var second = await CreateAsync(setups, "Alpha");
        Assert.Equal("SETUP_NAME_DUPLICATE", (await setups.SetSetupStatusAsync(new SetSetupStatusCommand(first.SetupId, true, "tester"))).ErrorCode);
        // Rename trims the new name before storing it.
        Assert.Equal("Alpha 2", (await setups.RenameSetupAsync(new RenameSetupCommand(second.SetupId, " Alpha 2 ", "tester"))).Value!.Name);

        // Active only (true) gives Alpha 2 and Beta, the first Alpha being inactive; the
        // description search "alpha 说明" matches both setups created as Alpha, case ignored; an
        // empty equipment lists all four setups.
        Assert.Equal(["Alpha 2", "Beta"], (await setups.ListSetupsAsync(new SetupQuery("eq-t", null, true))).Select(item => item.Name));
        Assert.Equal(["Alpha", "Alpha 2"], (await setups.ListSetupsAsync(new SetupQuery("EQ-T", "alpha 说明", null))).Select(item => item.Name));
        Assert.Equal(4, (await setups.ListSetupsAsync(new SetupQuery("", null, null))).Count);
    }

    [Fact]
    public async Task Delete_RemovesTheSetupWithItsVersions()
    {
        await using var machine = await (await new TestMachine().StartAsync()).SeedValuesAsync();
        var setup = await CreateAsync(machine.Setups, "Gamma");
        await machine.Setups.PublishSetupVersionAsync(new PublishSetupVersionCommand(setup.SetupId, NoAttributes, "", "tester"));

        // Deleting removes the setup and all its versions; a second delete finds nothing and
        // reports SETUP_NOT_FOUND.
        Assert.True((await machine.Setups.DeleteSetupAsync(new DeleteSetupCommand(setup.SetupId, "tester"))).IsSuccess);

        Assert.Null(await machine.Setups.GetSetupAsync(setup.SetupId));
        Assert.Empty(await machine.Setups.GetSetupVersionsAsync(setup.SetupId));
        Assert.Equal("SETUP_NOT_FOUND", (await machine.Setups.DeleteSetupAsync(new DeleteSetupCommand(setup.SetupId, "tester"))).ErrorCode);
    }

    [Fact]
    public async Task MissingPermission_IsRefusedAndAuditedUnderTheLoggedInUser()
    {
        await using var machine = await new TestMachine((file, _) => file.User.Permissions = ["Motion.View"]).StartAsync();

        // The command names "someone", but the audit records the logged-in "engineer".
        var result = await machine.Setups.CreateSetupAsync(new CreateSetupCommand("EQ-T", "Alpha", "", "someone"));

        Assert.Equal("SECURITY_PERMISSION_DENIED", result.ErrorCode);
        var entry = Assert.Single(((AuditLog)machine.Get<ISecurityAuditService>()).Entries);
        // One Denied entry and no setup created.
        Assert.Equal(("Setup.Create", AuditResult.Denied, "engineer"), (entry.Action, entry.Result, entry.Username));
        Assert.Empty(await machine.Setups.ListSetupsAsync(new SetupQuery("EQ-T", null, null)));
    }

    [Fact]
    public async Task Publish_RefusesAnEmptyPointSetAnInactiveSetupAndInvalidAttributes()
    {
        await using var machine = await new TestMachine().StartAsync();
        var setup = await CreateAsync(machine.Setups, "Alpha");
        Task<SetupCommandResult<SetupVersion>> Publish(Guid id, Dictionary<string, string> attributes) =>
            machine.Setups.PublishSetupVersionAsync(new PublishSetupVersionCommand(id, attributes, "", "tester"));

        // Before seeding there are no current point values, so a publish has nothing to snapshot.
        Assert.Equal("SETUP_EMPTY_POINT_SET", (await Publish(setup.SetupId, NoAttributes)).ErrorCode);

        await machine.SeedValuesAsync();
        Assert.Equal("SETUP_NOT_FOUND", (await Publish(Guid.NewGuid(), NoAttributes)).ErrorCode);
        // Refused attributes include a key starting with a digit, a blank value and a value with a
        // line break.
        Assert.Equal("SETUP_ATTRIBUTE_INVALID", (await Publish(setup.SetupId, new() { ["1st"] = "x" })).ErrorCode);
        Assert.Equal("SETUP_ATTRIBUTE_INVALID", (await Publish(setup.SetupId, new() { ["Key"] = " " })).ErrorCode);
        Assert.Equal("SETUP_ATTRIBUTE_INVALID", (await Publish(setup.SetupId, new() { ["Key"] = "a\nb" })).ErrorCode);
        await machine.Setups.SetSetupStatusAsync(new SetSetupStatusCommand(setup.SetupId, false, "tester"));
        // An inactive setup takes no new versions.
        Assert.Equal("SETUP_INACTIVE", (await Publish(setup.SetupId, NoAttributes)).ErrorCode);

        Assert.Empty(await machine.Setups.GetSetupVersionsAsync(setup.SetupId));
        // None of these six refused publishes stored a version; five of them are audited as
        // Denied.
        Assert.Equal(5, ((AuditLog)machine.Get<ISecurityAuditService>()).Entries.Count(entry => entry.Result == AuditResult.Denied));
    }

    [Fact]
    public async Task Coverage_ReportsRequiredWorkPointsTheVersionLacks()
    {
        await using var machine = await (await new TestMachine().StartAsync()).SeedValuesAsync();
        var setup = await CreateAsync(machine.Setups, "Alpha");
        // Version 1 is published from a teach of Pick only, version 2 from all current revisions.
        var teach = machine.Points.TeachBatch(new TeachPointsCommand(
            new Dictionary<Guid, IReadOnlyList<double>> { [TestMachine.Pick] = [1, 2] }, "test", "tester"));
        await machine.Setups.PublishSetupVersionAsync(new PublishSetupVersionCommand(setup.SetupId, NoAttributes, "", "tester"), teach.Value!);
        await machine.Setups.PublishSetupVersionAsync(new PublishSetupVersionCommand(setup.SetupId, NoAttributes, "", "tester"));

        // Version 2 covers Pick, Down and Safe; the random id is not a known work point, so it
        // does not count as missing.
        var full = await machine.Setups.ValidateCoverageAsync(new SetupRef(setup.SetupId, 2),
            [TestMachine.Pick, TestMachine.Down, TestMachine.Safe, Guid.NewGuid()]);
        // Version 1 lacks Down; listed twice as required, it is still reported once.
        var partial = await machine.Setups.ValidateCoverageAsync(new SetupRef(setup.SetupId, 1), [TestMachine.Pick, TestMachine.Down, TestMachine.Down]);
        // There is no version 3.
        var unknown = await machine.Setups.ValidateCoverageAsync(new SetupRef(setup.SetupId, 3), [TestMachine.Pick]);

        Assert.True(full.IsAccepted, full.Message);
        Assert.Equal("SETUP_COVERAGE_INCOMPLETE", partial.ReasonCode);
        Assert.Equal([TestMachine.Down], partial.MissingPointIds!);
        Assert.Equal("SETUP_VERSION_NOT_FOUND", unknown.ReasonCode);
    }

    [Fact]
    public async Task Load_RefusesASnapshotWhoseDimensionNoLongerFitsTheAxes()
    {
        await using var machine = await (await new TestMachine().StartAsync()).SeedValuesAsync();
        var setup = await CreateAsync(machine.Setups, "Alpha");
        await machine.Setups.PublishSetupVersionAsync(new PublishSetupVersionCommand(setup.SetupId, NoAttributes, "", "tester"));
        var loader = machine.Points.Modules[TestMachine.Loader.ToString("D")];
        // Pick shrinks to one axis X1 with target 7, while the version 1 snapshot still holds two
        // values.
        loader.PointList[TestMachine.Pick.ToString("D")].AxisExecutions = TestMachine.Executions(["X1"], [7]);
        Assert.True(machine.Points.CommitConfiguration(new CommitPointConfigurationCommand(machine.Points.Modules, "test", "one axis")).IsSuccess);
        await machine.StartAsync();

        var coverage = await machine.Setups.ValidateCoverageAsync(new SetupRef(setup.SetupId, 1), [TestMachine.Pick]);
        var load = await machine.Setups.LoadSetupVersionAsync(new LoadSetupVersionCommand(setup.SetupId, 1, "tester"));

        // Coverage and load both refuse the two-value snapshot, nothing is marked applied, and
        // Pick's current revision keeps the value 7 from its committed one-axis definition.
        Assert.Equal("SETUP_DIMENSION_MISMATCH", coverage.ReasonCode);
        Assert.Equal("SETUP_DIMENSION_MISMATCH", load.ErrorCode);
        Assert.Null(await machine.Setups.GetAppliedSetupAsync("EQ-T"));
        machine.Points.TryGetCurrentRevision(TestMachine.Pick, out var current);
        Assert.Equal([7d], machine.Points.GetRevision(current)!.Values);
    }
}
