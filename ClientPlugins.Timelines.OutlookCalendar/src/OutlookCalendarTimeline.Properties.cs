namespace ClientPlugins.Timelines.OutlookCalendar
{
	public partial class OutlookCalendarTimeline
	{
		/// <summary>
		/// The keys the settings are stored under; renaming one orphans values already saved.
		/// </summary>
		public const string PropertyName_OutlookCalendars = "OutlookCalendars";
		public const string PropertyName_UseCategories = "UseCategories";
	}
}
