/*
 * Code-behind for a wizard view control that only loads its XAML layout.
 */
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
	public partial class AddExchangeCalendarSourceTimelineView : ViewControl
	{
		public AddExchangeCalendarSourceTimelineView()
		{
			InitializeComponent();
		}
	}
}
