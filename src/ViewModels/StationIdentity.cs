namespace Plugin.Platform.Point.ViewModels;

/// <summary>工站顺序身份。</summary>
internal readonly record struct StationIdentity(
    string Key,
    string Name,
    int Order);
