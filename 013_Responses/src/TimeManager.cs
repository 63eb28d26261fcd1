using System;
using UnityEngine;

/// <summary>
/// Pauses the game clock and lets it go on at the speed it had.
/// </summary>
public static class TimeManager
{
    /// <summary>
    /// What the game's sound does when the game goes on.
    /// </summary>
    public enum ContinueSoundMode
    {
        play
    }

    private static float timeScaleBeforePause = 1f;

    /// <summary>
    /// The game clock: game time since the start, as a date for subtracting.
    /// </summary>
    public static DateTime CurrentTime => DateTime.MinValue + TimeSpan.FromSeconds(Time.time);

    /// <summary>
    /// How much faster than the standard speed of 1 the game clock runs.
    /// </summary>
    public static float StandardTimeScaleFactor => Time.timeScale;

    public static void PauseGame(ContinueSoundMode continueSoundMode)
    {
        if (Time.timeScale <= 0f)
            return;
        timeScaleBeforePause = Time.timeScale;
        Time.timeScale = 0f;
    }

    public static void ContinueGame()
    {
        if (Time.timeScale <= 0f)
            Time.timeScale = timeScaleBeforePause;
    }
}
