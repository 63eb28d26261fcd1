/// <summary>
/// Process-wide static flags for the feedback form and main menu state.
/// </summary>
public static class GlobalState
{
    public static bool FeedbackFormOpened { get; set; }

    public static bool MainMenu { get; set; }
}
