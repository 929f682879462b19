// Example: starts Plugin.Platform.Point in the stand-in host on the machine file beside it, prints
// what the module registered and the Point.Config step status, then stops.
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Point;
using SDM.Host;
using SDM.Plugin.SDK.CfgCenter;
using SDM.Plugin.SDK.Navigation;

// A non-empty POINT_HOST_DATA picks the data folder; when it is unset or empty, the data goes to a
// point-host folder under the system temp path.
var dataFolder = Environment.GetEnvironmentVariable("POINT_HOST_DATA") is { Length: > 0 } folder
    ? folder
    : Path.Combine(Path.GetTempPath(), "point-host");
Console.WriteLine($"数据目录: {dataFolder}");
// machine.json resolves against AppContext.BaseDirectory, so it must sit beside the built program,
// not in the working directory.
var host = await StandInHost.StartAsync(Path.Combine(AppContext.BaseDirectory, "machine.json"), dataFolder, new PointModule(), Console.Out);

Console.WriteLine("设置页:");
foreach (var page in host.Services.GetServices<SettingViewRegistration>())
    Console.WriteLine($"  {page.Definition.SettingId} \"{page.Definition.SettingName}\" 分区 {page.Definition.SectionId}, 顺序 {page.Definition.Order}, 最低模式 {page.Definition.MinOperationMode}");
Console.WriteLine("工作区任务:");
foreach (var task in host.Services.GetServices<WorkspaceTaskDefinition>())
    Console.WriteLine($"  {task.TaskId} → 视图 {task.ViewId} ({task.WorkspaceId}, {task.TextKey})");
// A provider may list several steps; each listed step id is queried, and the point count is
// printed only for configured steps.
foreach (var provider in host.Services.GetServices<ICfgStepStatusProvider>())
{
    foreach (var stepId in provider.StepIds)
    {
        var status = provider.GetStatus(stepId);
        Console.WriteLine($"配置步骤 {status.StepId}: {(status.IsConfigured ? $"已配置, {status.Count} 个点位" : "未配置")}");
    }
}

await host.StopAsync();
