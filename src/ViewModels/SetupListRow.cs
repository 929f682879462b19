using SDM.Motion.Models;

namespace Plugin.Platform.Point.ViewModels;

/// <summary>Setup 列表行，只使用模型公开身份字段。</summary>
public sealed record SetupListRow(Setup Setup, string AppliedText)
{
    /// <summary>Setup 名称。</summary>
    public string Name => Setup.Name;

    /// <summary>显示名称。</summary>
    public string DisplayName =>
        string.IsNullOrEmpty(AppliedText) ? Setup.Name : Setup.Name + "（" + AppliedText + "）";
}
