namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// The OAuth client the plugin signs in with; the real keys are not in the code. The application
    /// name goes into the User-Agent header, so its placeholder has no angle brackets.
    /// </summary>
    internal static class KeyProvider
    {
        public const string ClientId = "<client-id>";
        public const string ClientSecret = "<client-secret>";
        public const string ApplicationName = "application-name";
    }
}
