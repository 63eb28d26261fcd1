namespace NordeDexWebservice.Enums
{
    /// <summary>
    /// A report's state as the service stores it (the DTOs' state byte); ReportUserInfoDtoPu.StateText names the
    /// states shown to players.
    /// </summary>
    public static class FeedbackState
    {
        public const byte Discarded = 5;
    }
}
