/*
 * Holds one editable key/value attribute pair whose Key and Value setters raise change
 * notifications through SetProperty.
 */
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Point.ViewModels;

/// <summary>点位属性行。</summary>
public sealed class AttributeRow : ObservableObject
{
    private string _key;
    private string _value;

    /// <summary>
    /// Stores the initial values directly in the fields, so construction raises no change
    /// notification.
    /// </summary>
    public AttributeRow(string key, string value)
    {
        _key = key;
        _value = value;
    }

    /// <summary>属性名。</summary>
    public string Key
    {
        get => _key;
        set => SetProperty(ref _key, value);
    }

    /// <summary>属性值。</summary>
    public string Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }
}
