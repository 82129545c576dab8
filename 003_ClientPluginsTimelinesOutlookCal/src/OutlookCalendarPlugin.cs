using Finkit.ManicTime.Client.WPF;
using Finkit.ManicTime.CalendarEvents;
using Finkit.ManicTime.Masterdata;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Icons;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Sources;
using Finkit.ManicTime.Sources.Base;
using Finkit.ManicTime.Tagging;
using Finkit.ManicTime.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	/// <summary>
	/// The attribute marks this class for plugin discovery; it carries only constants.
	/// </summary>
	[Plugin]
	public class OutlookCalendarPlugin {
        const string TranslationKey_Name = "ManicTime.Plugin.OutlookCalendar.Name";
        /// <summary>
        /// The source type and timeline type share one identifier string; changing either alters
        /// how stored sources and timelines are matched by name.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";
    }
}
