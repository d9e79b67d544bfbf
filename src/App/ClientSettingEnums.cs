namespace Shared.Client.App;

/// <summary>Whether the UI shows an element; 0 leaves it shown.</summary>
public enum ShowOrHide
{
    Show,
    Hide
}

/// <summary>A setting the controller enables, disables or leaves to the user (0).</summary>
public enum Toggle
{
    DoNotUpdate,
    Enabled,
    Disabled
}

public enum AttentionLevelSetting
{
    Default
}
