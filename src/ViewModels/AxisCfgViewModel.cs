/*
 * Holds one motion axis's identity, scaling settings and live status for binding, and raises
 * change notifications only when a value really changes. Each status flag setter also notifies its
 * paired text property, so the labels follow the flags, and the AxisName setter likewise notifies
 * DisplayName. RefreshLocalizedText notifies all four text properties again without changing any
 * flag.
 */
using System;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
namespace Plugin.Platform.Point.ViewModels;

public class AxisCfgViewModel : ObservableObject
{
    private double _position;
    private bool _isEnabled;
    private bool _isHomeSignalOn;
    private bool _isPositiveLimitOn;
    private bool _isNegativeLimitOn;
    private string _axisName = string.Empty;
    /// <summary>
    /// CardNo and AxisNo are plain auto-properties without notification, yet DisplayName reads
    /// them, so changing them after binding leaves a bound label stale until AxisName changes.
    /// </summary>
    public int CardNo { get; set; }
    public int AxisNo { get; set; }
    public string AxisKey { get; set; } = string.Empty;
    /// <summary>
    /// The ordinal comparison means a change in letter case alone still counts as a change and
    /// notifies both AxisName and DisplayName.
    /// </summary>
    public string AxisName { get => _axisName; set { if (string.Equals(_axisName, value, StringComparison.Ordinal)) return; _axisName = value; OnPropertyChanged(nameof(AxisName)); OnPropertyChanged(nameof(DisplayName)); } }
    /// <summary>
    /// With a blank AxisName the label is built from card and axis numbers, for example card 0,
    /// axis 3.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(AxisName) ? $"卡{CardNo}:轴{AxisNo}" : AxisName;
    public string AxisPath { get; set; } = string.Empty;
    public string Unit { get; set; } = "mm";
    public double PulseEquivalent { get; set; } = 1;
    public override string ToString() => DisplayName;
    /// <summary>
    /// Changes below 0.0001 are ignored and compared against the last stored value, so going from
    /// 10.00000 to 10.00005 keeps 10.00000 and raises nothing, while later small steps add up until
    /// they pass the threshold.
    /// </summary>
    public double Position { get => _position; set { if (Math.Abs(_position - value) < 0.0001) return; _position = value; OnPropertyChanged(nameof(Position)); } }
    public bool IsEnabled { get => _isEnabled; set { if (_isEnabled == value) return; _isEnabled = value; OnPropertyChanged(nameof(IsEnabled)); OnPropertyChanged(nameof(EnabledText)); } }
    public bool IsHomeSignalOn { get => _isHomeSignalOn; set { if (_isHomeSignalOn == value) return; _isHomeSignalOn = value; OnPropertyChanged(nameof(IsHomeSignalOn)); OnPropertyChanged(nameof(HomeSignalText)); } }
    public bool IsPositiveLimitOn { get => _isPositiveLimitOn; set { if (_isPositiveLimitOn == value) return; _isPositiveLimitOn = value; OnPropertyChanged(nameof(IsPositiveLimitOn)); OnPropertyChanged(nameof(PositiveLimitText)); } }
    public bool IsNegativeLimitOn { get => _isNegativeLimitOn; set { if (_isNegativeLimitOn == value) return; _isNegativeLimitOn = value; OnPropertyChanged(nameof(IsNegativeLimitOn)); OnPropertyChanged(nameof(NegativeLimitText)); } }
    /// <summary>
    /// Each text property passes a key and a fallback text to Loc.T and is recomputed on every
    /// read; it has no setter, so only its paired flag setter or RefreshLocalizedText tells the
    /// view to read it again.
    /// </summary>
    public string EnabledText => IsEnabled ? Loc.T("Point.AxisEnabled", "激磁") : Loc.T("Point.AxisDisabled", "未激磁");
    public string HomeSignalText => IsHomeSignalOn ? Loc.T("Point.AxisHomeSignal", "原点") : Loc.T("Point.AxisNotHome", "未回原");
    public string PositiveLimitText => IsPositiveLimitOn ? Loc.T("Point.PositiveLimitShort", "正限") : Loc.T("Point.AxisNormal", "正常");
    public string NegativeLimitText => IsNegativeLimitOn ? Loc.T("Point.NegativeLimitShort", "负限") : Loc.T("Point.AxisNormal", "正常");
    public void RefreshLocalizedText()
    {
        OnPropertyChanged(nameof(EnabledText));
        OnPropertyChanged(nameof(HomeSignalText));
        OnPropertyChanged(nameof(PositiveLimitText));
        OnPropertyChanged(nameof(NegativeLimitText));
    }
}
