namespace NordeDexWebservice.Enums
{
    /// <summary>
    /// A report's type as the service stores it (the DTOs' type byte); 1 is a feature request.
    /// </summary>
    public static class FeedbackType
    {
        public const byte Bug = 0;
    }
}
