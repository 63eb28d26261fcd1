using System;

/// <summary>
/// Game-wide events, e.g. for the UI sounds.
/// </summary>
public static class GlobalActions
{
    public static Action onPlayConfirmSound;
    public static Action onPlayButtonClickSound;
}
