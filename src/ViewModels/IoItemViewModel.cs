/*
 * Represents one I/O point on a card for display, with its index, card, point number, codes, name,
 * note and active state.
 */
using System;
using SDM.UI.Foundation.Mvvm;
namespace Plugin.Platform.Point.ViewModels;

public class IoItemViewModel : ObservableObject
{
    private int _index;
    private int _cardId;
    private int _point;
    private string _code = string.Empty;
    private string _name = string.Empty;
    private string _note = string.Empty;
    private bool _isActive;

    /// <summary>
    /// Only Name and IsActive skip unchanged values; Index, CardId, Point, Code and Note notify on
    /// every assignment, even when given the same value.
    /// </summary>
    public int Index { get => _index; set { _index = value; OnPropertyChanged(nameof(Index)); } }
    public int CardId { get => _cardId; set { _cardId = value; OnPropertyChanged(nameof(CardId)); } }
    public int Point { get => _point; set { _point = value; OnPropertyChanged(nameof(Point)); } }
    /// <summary>
    /// IoCode is a plain auto-property and raises no notification when set.
    /// </summary>
    public string IoCode { get; set; } = string.Empty;
    public string Code { get => _code; set { _code = value; OnPropertyChanged(nameof(Code)); } }
    public string Name { get => _name; set { if (string.Equals(_name, value, StringComparison.Ordinal)) return; _name = value; OnPropertyChanged(nameof(Name)); } }
    public string Note { get => _note; set { _note = value; OnPropertyChanged(nameof(Note)); } }
    /// <summary>
    /// Toggling IsActive also notifies StateText, whose fixed text is chosen from the flag.
    /// </summary>
    public bool IsActive { get => _isActive; set { if (_isActive == value) return; _isActive = value; OnPropertyChanged(nameof(IsActive)); OnPropertyChanged(nameof(StateText)); } }
    public string StateText => IsActive ? "有效" : "无效";
}
