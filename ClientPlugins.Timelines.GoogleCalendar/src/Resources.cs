/*
 * Looks up localized strings in the GoogleCalendar Resources set of this assembly;
 * Error_ConfigsNotSet is fetched anew on each access.
 */
using System.Resources;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    internal static class Resources
    {
        private static readonly ResourceManager Manager =
            new ResourceManager("ClientPlugins.Timelines.GoogleCalendar.Resources", typeof(Resources).Assembly);

        internal static string Error_ConfigsNotSet => Manager.GetString(nameof(Error_ConfigsNotSet));
    }
}
