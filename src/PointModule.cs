/*
 * Registers the point plugin's services, view models, settings page and workspace task, and
 * defines the runtime participant that loads point and setup data. RegisterTypes builds a
 * Microsoft DI ServiceCollection, adds the generated registrations and then the hand-written ones
 * from ConfigureManual, and copies the result into the Prism container before adding Prism
 * navigation. At runtime, PointRuntimeParticipant loads point data, then setup data, during
 * initialization. Once the application is ready, it reconciles points with the equipment catalog
 * and makes sure the current machine has a default setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Prism.Dialogs;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Core.Resources;
using SDM.Equipment.Operation;
using SDM.Equipment.Parts;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.CfgCenter;
using SDM.Plugin.SDK.Navigation;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Localization;
using Plugin.Platform.Point.CfgCenter;
using Plugin.Platform.Point.Resources;
using Plugin.Platform.Point.Services;
using Plugin.Platform.Point.ViewModels;
using Plugin.Platform.Point.Views;

namespace Plugin.Platform.Point
{
    /// <summary>
    /// 点位模块插件 — 插件开发协议模板实现。
    /// </summary>
    [AutoRegister]
    public class PointModule : IModule
    {
        private static readonly Type[] __SdmRequiredServiceTypes = {
            typeof(DefaultPointService), typeof(DefaultSetupService),
            typeof(PointCfgViewModel), typeof(ILogService), typeof(IOperationGate),
            typeof(IPointCatalog)
        };

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Registrations go into a standalone ServiceCollection first, so the factory lambdas
            // below can use the Microsoft DI provider API. The whole collection is handed to Prism
            // in one Populate call.
            var services = new ServiceCollection();

            // ════════════════════════════════════════════════════════
            // 自动分析区域 — 禁止手动修改！
            // ════════════════════════════════════════════════════════
            services.AddSingleton<PointCfgStepStatusProvider>();
            services.AddSingletonAlias<ICfgStepStatusProvider, PointCfgStepStatusProvider>();
            services.AddSingleton<DefaultPointService>(); // SDK接口: IPointService, IPointCatalog
            services.AddSingletonAlias<IPointService, DefaultPointService>();
            services.AddSingletonAlias<IPointCatalog, DefaultPointService>();
            services.AddSingleton<DefaultSetupService>(); // SDK接口: ISetupService
            services.AddSingletonAlias<ISetupService, DefaultSetupService>();
            services.AddSingleton<PointHardwareDirectory>();
            ConfigureManual(services);

            // 桥接到 Prism 容器
            ((IContainerExtension)containerRegistry).Populate(services);
            // Navigation registration goes straight to Prism after Populate, because it uses the
            // Prism registry rather than the service collection.
            ConfigurePrism(containerRegistry);
        }

        private void ConfigureManual(IServiceCollection services)
        {
            // ════════════════════════════════════════════════════════
            // 手动编写区域 — 运行时参与协议（@sdm.behavior:runtime 标记类）
            // ════════════════════════════════════════════════════════

            // SDM runtime participant
            services.AddSingleton<PointRuntimeParticipant>();
            services.AddSingletonAlias<ISdmRuntimeParticipant, PointRuntimeParticipant>();

            // IPointCatalog is resolved with GetRequiredService, so a missing catalog makes
            // construction throw. IDevicePartTree uses GetService, so the resolver receives null
            // when no part tree is registered.
            services.AddSingleton<IResourceResolver>(ctx => new PointResourceResolver(
                ctx.GetRequiredService<IPointCatalog>(),
                ctx.GetService<IDevicePartTree>()));
            // Built the same way as the resolver: the point catalog is required and the device
            // part tree is optional, possibly null.
            services.AddSingleton<IResourceProvider>(ctx => new PointResourceProvider(
                ctx.GetRequiredService<IPointCatalog>(),
                ctx.GetService<IDevicePartTree>()));

            // One shared instance is passed to both the transient PointCfgViewModel and the
            // settings view, so whatever it holds outlives any single view or view model.
            services.AddSingleton<PointSelectionStore>();

            // ViewModel 注册
            services.AddTransient<PointCfgViewModel>(ctx => new PointCfgViewModel(
                ctx.GetRequiredService<ILogService>(),
                ctx.GetRequiredService<DefaultPointService>(),
                ctx.GetService<IDevicePartTree>(),
                ctx.GetService<IEventAggregator>(),
                ctx.GetService<PointSelectionStore>()));

            // Transient, so each resolve builds a new view model. The three required services
            // throw if absent. Every other dependency comes from GetService and may arrive as
            // null.
            services.AddTransient<SetupManagementViewModel>(ctx => new SetupManagementViewModel(
                ctx.GetRequiredService<DefaultSetupService>(),
                ctx.GetRequiredService<DefaultPointService>(),
                ctx.GetRequiredService<IOperationGate>(),
                ctx.GetService<ISecurityService>(),
                ctx.GetService<IDevicePartTree>(),
                ctx.GetService<IHardwareHandleTable>(),
                ctx.GetService<IMotionAxisCoordinator>(),
                ctx.GetService<IResources>(),
                ctx.GetService<IEventAggregator>()));

            // Settings page "Point.Config" in the Device section at order 40, limited by
            // MinOperationMode to Engineer. Its view factory resolves a fresh transient
            // PointCfgViewModel each time but reuses the singleton selection store.
            services.RegisterSettingView(
                new SettingViewDef
                {
                    SettingId = "Point.Config",
                    SettingName = Loc.T("Point.ConfigTitle", "点位结构定义"),
                    Icon = "Point",
                    Order = 40,
                    SectionId = "Device",
                    MinOperationMode = OperationMode.Engineer,
                },
                ctx => new PointStructureSettingsView(
                    ctx.GetRequiredService<PointCfgViewModel>(),
                    ctx.GetService<IDialogService>(),
                    ctx.GetService<IInputDialogService>(),
                    ctx.GetService<IEventAggregator>(),
                    ctx.GetService<PointSelectionStore>(),
                    ctx.GetService<IUnsavedChangesTracker>()),
                null);

            // The ViewId "Point.Setup" is the same name that ConfigurePrism registers for
            // navigation, so the two strings must stay identical.
            services.AddSingleton(new WorkspaceTaskDefinition
            {
                TaskId = "Device.Setup",
                WorkspaceId = "Workspace.Device",
                ViewId = "Point.Setup",
                DefaultIntent = "Configure",
                TextKey = "Point.SetupManagement",
                Icon = "Settings",
                Order = 10,
                ShowInWorkspaceTaskBar = true,
            });
        }

        private void ConfigurePrism(IContainerRegistry containerRegistry)
        {
            // The name here must match the ViewId of the Device.Setup workspace task registered in
            // ConfigureManual.
            containerRegistry.RegisterForNavigation<SetupManagementView, SetupManagementViewModel>("Point.Setup");
        }

        /// <summary>
        /// Left empty; all setup happens in RegisterTypes and in PointRuntimeParticipant.
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }

    /// <summary>SDM 运行时参与协议 — 注册服务层参与策略。</summary>
    internal sealed class PointRuntimeParticipant : ISdmRuntimeParticipant
    {
        private readonly DefaultPointService _pointService;
        private readonly DefaultSetupService _setupService;
        /// <summary>
        /// Microsoft DI injects every registered IDevicePartTree here. With none registered the
        /// sequence is empty, and OnApplicationReadyAsync then skips the default setup.
        /// </summary>
        private readonly IEnumerable<IDevicePartTree> _devicePartTrees;
        private readonly ILogService _logger;

        public PointRuntimeParticipant(DefaultPointService pointService,
            DefaultSetupService setupService,
            IEnumerable<IDevicePartTree> devicePartTrees,
            ILogService logger)
        {
            _pointService = pointService;
            _setupService = setupService;
            _devicePartTrees = devicePartTrees;
            _logger = logger;
            // The descriptor is built once in the constructor, so it stays fixed for the life of
            // the instance.
            Descriptor = new RuntimeParticipantDescriptor(
                "Plugin.Platform.Point",
                "点位服务",
                RuntimeCriticality.Optional,
                ["Plugin.Platform.Equipment"]);
        }

        public RuntimeParticipantDescriptor Descriptor { get; }

        /// <summary>
        /// Runs synchronously and ignores the token. EnsureRuntimeData runs before the point Load,
        /// and the setup Load runs last. The logged count is Modules.Count read after loading.
        /// </summary>
        public Task InitializeAsync(CancellationToken ct)
        {
            _pointService.EnsureRuntimeData();
            _pointService.Load();
            _setupService.Load();
            _logger.Info($"点位服务初始化完成，已加载 {_pointService.Modules.Count} 个模组");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing to start; returns a completed task.
        /// </summary>
        public Task StartAsync(CancellationToken ct) => Task.CompletedTask;

        /// <summary>
        /// Reconciliation always runs before the default-setup check, whether or not an equipment
        /// id is found.
        /// </summary>
        public async Task OnApplicationReadyAsync(CancellationToken ct)
        {
            _pointService.ReconcileWithEquipmentCatalog();
            // 确保机器默认 Setup 存在（仅创建，不执行流程）
            string? equipmentId = null;
            try
            {
                // Only the first part tree is used. The null-conditionals give a null id when
                // there is no tree or no Id. The id is trimmed, so " M1 " becomes "M1".
                equipmentId = _devicePartTrees.FirstOrDefault()?.Current.Id?.Trim();
            }
            catch (Exception ex) when (ex is InvalidOperationException or NullReferenceException)
            {
                // Only these two exception types are caught and logged; any other exception
                // propagates to the caller.
                _logger.Warn($"活动设备实例不可用，跳过默认 Setup: {ex.Message}");
            }

            // Null, empty and whitespace-only ids all skip default-setup creation.
            if (!string.IsNullOrWhiteSpace(equipmentId))
            {
                // ConfigureAwait(false) keeps the continuation off any captured synchronization
                // context.
                await _setupService.EnsureMachineDefaultSetupAsync(equipmentId, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Nothing to stop; returns a completed task.
        /// </summary>
        public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
    }
}
