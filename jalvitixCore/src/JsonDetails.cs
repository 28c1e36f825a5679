namespace jalvitix.Core
{
    /// <summary>
    /// Builds the "detail" object of a reply to the page: a state and the message.
    /// </summary>
    public static class JsonDetails
    {
        public static object CreateError(string message) => new { state = "error", message };

        public static object CreateReady(string message) => new { state = "ready", message };
    }
}
