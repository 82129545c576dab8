/*
 * Code-behind loading the wizard page's XAML once; _contentLoaded makes repeated
 * InitializeComponent calls return early.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
	public class AddOutlookCalendarSourceTimelineView : ViewControl, IComponentConnector {

		private bool _contentLoaded;
		public AddOutlookCalendarSourceTimelineView()
		{
			InitializeComponent();
		}
		public void InitializeComponent()
		{
			if (this._contentLoaded)
			{
				return;
			}
			this._contentLoaded = true;
			Application.LoadComponent(this, new Uri("/ClientPlugins.Timelines.OutlookCalendar;component/Wizard/AddOutlookCalendarSourceTimelineView.xaml", UriKind.Relative));
		}

		/// <summary>
		/// Connect only marks content loaded; no named elements are wired here.
		/// </summary>
		void IComponentConnector.Connect(int connectionId, object target)
		{
			this._contentLoaded = true;
		}
    }
}
