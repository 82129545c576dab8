/*
 * Plain record of a calendar's name, color value and Outlook identifier.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendar
    {
        public string Name { get; set; }

        public int Color { get; set; }

        public string OutlookCalendarId { get; set; }
    }
}
