/*
 * A node of the setup tree, whose Kind decides which payload properties matter and which structure
 * edits are allowed. The Can flags combine Kind with IsStructureReadOnly, and changing
 * IsStructureReadOnly raises change notices for all of them so that bound menus update. Kind and
 * the payload properties raise no notices, so they are set before the node is bound.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Plugin.Platform.Point.ViewModels;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Point.Views;

public class TreeNodeViewModel : ObservableObject
{
    public TreeNodeKind Kind { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public ObservableCollection<TreeNodeViewModel> Children { get; } = new();

    private bool _isExpanded;
    /// <summary>
    /// Raises a change notice on every set, even when the value is the same.
    /// </summary>
    public bool IsExpanded { get => _isExpanded; set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); } }

    private bool _isStructureReadOnly;
    public bool IsStructureReadOnly
    {
        get => _isStructureReadOnly;
        set
        {
            // An unchanged value returns early, so no flag notices are raised.
            if (_isStructureReadOnly == value) return;
            _isStructureReadOnly = value;
            NotifyStructurePermissionsChanged();
        }
    }

    public string HintText { get; set; } = string.Empty;

    // Payload by kind
    public string ModuleId { get; set; } = string.Empty;
    public ModuleViewModel? Module { get; set; }
    public AxisCfgViewModel? Axis { get; set; }
    public IoItemViewModel? Io { get; set; }
    public PointItemViewModel? Point { get; set; }
    public PointAxisExecutionViewModel? Execution { get; set; }
    public Guid PointId { get; set; }
    public string PointName { get; set; } = string.Empty;

    /// <summary>单轴点位的重命名命令（点位节点）。</summary>
    public ICommand? RenameCommand { get; set; }

    /// <summary>在轴/分组/点位节点下新建点位的命令。</summary>
    public ICommand? AddPointCommand { get; set; }

    /// <summary>在点位节点下新增轴组合的命令。</summary>
    public ICommand? AddAxisToPointCommand { get; set; }

    /// <summary>从所属点位中移除轴的命令。</summary>
    public ICommand? RemoveFromPointCommand { get; set; }

    /// <summary>删除点位节点的命令。</summary>
    public ICommand? DeleteCommand { get; set; }

    /// <summary>
    /// Always false, whatever the Kind or read-only state.
    /// </summary>
    public bool CanRename => false;

    /// <summary>
    /// The or combines the patterns, so this reads Kind is (Axis or PointGroup). An Axis node that
    /// is not read-only gives true, and a Point node gives false.
    /// </summary>
    public bool CanAddPoint => !IsStructureReadOnly && Kind is TreeNodeKind.Axis or TreeNodeKind.PointGroup;

    public bool CanAddAxisToPoint => !IsStructureReadOnly && Kind == TreeNodeKind.Point;
    public bool CanRemoveFromPoint => !IsStructureReadOnly && Kind == TreeNodeKind.PointAxis;

    /// <summary>
    /// Example: a PointAxis node gives true while the structure is editable, and false once
    /// IsStructureReadOnly becomes true.
    /// </summary>
    public bool CanDelete => !IsStructureReadOnly && Kind is TreeNodeKind.Point or TreeNodeKind.PointAxis;

    private void NotifyStructurePermissionsChanged()
    {
        OnPropertyChanged(nameof(CanRename));
        OnPropertyChanged(nameof(CanAddPoint));
        OnPropertyChanged(nameof(CanAddAxisToPoint));
        OnPropertyChanged(nameof(CanRemoveFromPoint));
        OnPropertyChanged(nameof(CanDelete));
    }
}
