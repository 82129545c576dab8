/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into activities that
 * are grouped by category or by subject. It also lists the folders a user can choose as calendars.
 * GetEvents attaches to a running Outlook or starts a new one, then builds category groups from
 * the MAPI namespace. For each requested calendar it filters the items with a date-range query,
 * clips each timed item to the from–to range and assigns it a group. GetAllCalendarFolders walks
 * the folder tree through the recursive AppendFolders and builds slash-separated path names. COM
 * objects are released with Marshal.ReleaseComObject after use, and the application object is
 * released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  public static class OutlookCalendarImporter
  {
    /// <summary>
    /// Returns one activity for each matching item across all the given calendars, in calendar
    /// order. getNewGroup and getNewActivity supply the fresh objects that are filled in here.
    /// dayStartShift only affects the test for all-day items.
    /// </summary>
    public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
      object outlook = null;
      try
      {
        try
        {
          // Attaching takes up to three steps. First it gets the running instance. If that throws
          // a FileNotFoundException about the COM class factory, it logs the error and tries once
          // more. If either attempt throws a COMException, the outer catch starts a new instance
          // instead. Any other FileNotFoundException propagates to the caller.
          try
          {
            outlook = MarshalEx.GetActiveObject("Outlook.Application");
          }
          catch (FileNotFoundException e)
          {
            if (!e.Message.Contains("Retrieving the COM class factory for component"))
              throw;

            ApplicationLog.WriteError(e);
            outlook = MarshalEx.GetActiveObject("Outlook.Application");
          }
        }
        catch (COMException e)
        {
          ApplicationLog.WriteError(e);
          outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
        }

        // Session is read here because GetFolderFromID is called on it below, while
        // GetDefaultFolder and the categories come from the MAPI namespace.
        var session = outlook.GetType().InvokeMember("Session", System.Reflection.BindingFlags.GetProperty, null, outlook, Array.Empty<object>());
        var events = new List<Activity>();

        // One OutlookGroups is shared by all calendars. Category groups added below stay in it,
        // while each calendar's source group replaces the previous one through SetDefaultGroup.
        var groups = new OutlookGroups();

        var namespace_ = outlook.GetType().InvokeMember("GetNameSpace", System.Reflection.BindingFlags.InvokeMethod, null, outlook, new object[] { "MAPI" });
        // Category groups are optional. A COMException while reading them keeps only the groups
        // added before the failure, so with useCategories items fall back to their calendar's
        // group. A color outside 0–25 makes MapOutlookColorToColor throw
        // ArgumentOutOfRangeException, which this catch does not handle.
        try
        {
          var colorCategories =
            (System.Collections.IEnumerable)namespace_.GetType().InvokeMember("Categories", System.Reflection.BindingFlags.GetProperty, null, namespace_, Array.Empty<object>());
          foreach (var colorCategory in colorCategories)
          {
            var categoryGroup = getNewGroup();
            categoryGroup.Color = OutlookGroups.MapOutlookColorToColor((int)colorCategory.GetType().InvokeMember("Color", System.Reflection.BindingFlags.GetProperty, null, colorCategory, Array.Empty<object>()));
            // GetGroup later matches an item's first category against this DisplayName, so the
            // category name is stored exactly as Outlook returns it.
            categoryGroup.DisplayName = colorCategory.GetType().InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, colorCategory, Array.Empty<object>()).ToString();
            categoryGroup.DisplayKey = categoryGroup.DisplayName;
            categoryGroup.SourceId = categoryGroup.DisplayName;
            groups.Add(categoryGroup);
          }

          Marshal.ReleaseComObject(colorCategories);
        }
        catch (COMException)
        {
        }

        var dateFormat = ResourceStrings.GetString(21783);
        // The query selects items that overlap [from, to], inclusive at both ends. For example,
        // with from 09:00 and to 17:00, an item from 08:00 to 10:00 passes (08:00 ≤ 17:00 and
        // 10:00 ≥ 09:00), but an item ending at 08:30 does not.
        var restrictQuery = "[Start] <= '" + to.ToString(dateFormat) + "' AND [End] >= '" + from.ToString(dateFormat) + "'";

        foreach (var outlookCalendar in outlookCalendars)
        {
          object folder;
          // A calendar without an id reads the folder that GetDefaultFolder(9) returns. Otherwise
          // the stored id is resolved through the session.
          if (outlookCalendar.OutlookCalendarId == null)
            folder = namespace_.GetType().InvokeMember("GetDefaultFolder", System.Reflection.BindingFlags.InvokeMethod, null, namespace_, new object[] { 9 });
          else
            folder = session.GetType().InvokeMember("GetFolderFromID", System.Reflection.BindingFlags.InvokeMethod, null, session, new object[] { outlookCalendar.OutlookCalendarId });

          var items = folder.GetType().InvokeMember("Items", System.Reflection.BindingFlags.InvokeMethod, null, folder, null);

          // The calendar's own group is the default for category lookups. Its SourceId is the
          // calendar id, which is null when the default folder is used.
          var sourceGroup = getNewGroup();
          sourceGroup.DisplayName = outlookCalendar.Name;
          sourceGroup.DisplayKey = sourceGroup.DisplayName;
          sourceGroup.SourceId = outlookCalendar.OutlookCalendarId;
          sourceGroup.Color = outlookCalendar.Color;
          groups.SetDefaultGroup(sourceGroup);

          // Both settings are made on the collection before the query is applied, so they are in
          // place when the restricted view is derived from it.
          items.GetType().InvokeMember("Sort", System.Reflection.BindingFlags.InvokeMethod, null, items, new object[] { "[Start]", false });
          items.GetType().InvokeMember("IncludeRecurrences", System.Reflection.BindingFlags.SetProperty, null, items, new object[] { true });

          // The restrict query is passed to a method whose name comes from a resource string. The
          // first item is fetched the same way, and the loop ends when a fetch returns null.
          var restrictedItems = items.GetType().InvokeMember(ResourceStrings.GetString(22187), System.Reflection.BindingFlags.InvokeMethod, null, items, new object[] { restrictQuery });
          var item = restrictedItems.GetType().InvokeMember(ResourceStrings.GetString(22224), System.Reflection.BindingFlags.InvokeMethod, null, restrictedItems, null);

          // Subject groups are cached per calendar, keyed by the lower-cased subject. So 'Standup'
          // and 'standup' share one group named with the casing seen first, while the same subject
          // in another calendar gets a new group object.
          var dynamicGroups = new Dictionary<string, Group>();
          while (item != null)
          {
            // The unboxing casts require Outlook to return DateTime and bool values; any other
            // type throws InvalidCastException out of GetEvents.
            var start = (DateTime)item.GetType().InvokeMember("Start", System.Reflection.BindingFlags.GetProperty, null, item, null);
            var end = (DateTime)item.GetType().InvokeMember("End", System.Reflection.BindingFlags.GetProperty, null, item, null);
            bool allDay = (bool)item.GetType().InvokeMember("AllDayEvent", System.Reflection.BindingFlags.GetProperty, null, item, null);

            // Timed items must overlap the range and have positive length; all-day items qualify
            // only when their start is on or before the range's start day and their end after it.
            if (!allDay && start <= to && end >= from && start < end
                || allDay && DateTimeHelper.FromUnshiftedDateTime(start) <= from.AsStartDate(dayStartShift)
                          && DateTimeHelper.FromUnshiftedDateTime(end) > from.AsStartDate(dayStartShift))
            {
              var subject = item.GetType().InvokeMember("Subject", System.Reflection.BindingFlags.GetProperty, null, item, null).ToString();
              var activity = getNewActivity();
              var location = item.GetType().InvokeMember("Location", System.Reflection.BindingFlags.GetProperty, null, item, null).ToString();
              var subjectDetail = item.GetType().InvokeMember(ResourceStrings.GetString(22129), System.Reflection.BindingFlags.GetProperty, null, item, null).ToString();
              var body = item.GetType().InvokeMember("Body", System.Reflection.BindingFlags.GetProperty, null, item, null).ToString();
              var sourceId = item.GetType().InvokeMember(ResourceStrings.GetString(22120), System.Reflection.BindingFlags.GetProperty, null, item, null).ToString();
              activity.SourceId = sourceId;

              // The display name is the subject alone when the detail is empty. Otherwise the
              // detail is appended between two resource-string delimiters.
              activity.DisplayName = subject + (!string.IsNullOrEmpty(subjectDetail) ? ResourceStrings.GetString(22112) + subjectDetail + ResourceStrings.GetString(22117) : "");
              var categories = item.GetType().InvokeMember("Categories", System.Reflection.BindingFlags.GetProperty, null, item, null).ToString();
              // With categories on, the group comes from the item's first listed category, or from
              // the current calendar's group when there is no match.
              if (useCategories)
                activity.Group = groups.GetGroup(categories);
              else
              {
                var name = subject;

                if (!dynamicGroups.ContainsKey(name.ToLower()))
                {
                  var group = getNewGroup();
                  group.DisplayName = name;
                  group.DisplayKey = group.DisplayName;
                  group.Color = RandomColorGenerator.GetRandomColor(name);
                  group.SourceId = name;
                  dynamicGroups.Add(name.ToLower(), group);
                }

                activity.Group = dynamicGroups[name.ToLower()];
              }

              // AdditionalData is 'Location: X', a newline and the body when both exist. It is
              // either one alone when only one exists, and an empty string when neither does.
              if (!string.IsNullOrEmpty(location))
                activity.AdditionalData = !string.IsNullOrEmpty(body) ? "Location: " + location + Environment.NewLine + body : "Location: " + location;
              else
                activity.AdditionalData = !string.IsNullOrEmpty(body) ? body : "";

              // All-day items are stretched over the whole requested range and marked active,
              // whatever their own times are.
              if (allDay)
              {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = true;
              }
              else
              {
                // Timed items are clipped to the range. With from 09:00 and to 17:00, an item from
                // 08:00 to 10:00 becomes 09:00–10:00, and one from 16:00 to 18:00 becomes
                // 16:00–17:00.
                activity.StartTime = from > start ? from : start;
                activity.EndTime = to < end ? to : end;
              }

              events.Add(activity);
            }

            // The current item is released before the next one is requested. The name of the
            // next-item method also comes from a resource string.
            Marshal.ReleaseComObject(item);
            item = restrictedItems.GetType().InvokeMember(ResourceStrings.GetString(22099), System.Reflection.BindingFlags.InvokeMethod, null, restrictedItems, null);
          }

          Marshal.ReleaseComObject(restrictedItems);
          Marshal.ReleaseComObject(items);
          Marshal.ReleaseComObject(folder);
        }
        Marshal.ReleaseComObject(namespace_);
        Marshal.ReleaseComObject(session);

        return events.ToArray();
      }
      finally
      {
        // This releases the application object even when reading items throws, but only if one was
        // obtained.
        if (outlook != null)
          Marshal.ReleaseComObject(outlook);
      }
    }

    /// <summary>
    /// Unlike GetEvents, this always creates an application object instead of looking for a running
    /// one. The namespace is read through a property whose name comes from a resource string. The
    /// list is built depth-first, in the order the folders are enumerated.
    /// </summary>
    public static List<OutlookCalendarFolder> GetAllCalendarFolders()
    {
      object outlook = null;
      try
      {
        outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));

        var namespace_ = outlook.GetType().InvokeMember(ResourceStrings.GetString(20629), System.Reflection.BindingFlags.GetProperty, null, outlook, Array.Empty<object>());

        var folders = namespace_.GetType().InvokeMember("Folders", System.Reflection.BindingFlags.GetProperty, null, namespace_, Array.Empty<object>());

        var list = new List<OutlookCalendarFolder>();
        // The empty parent name makes top-level folder names appear without a leading slash.
        AppendFolders(list, "", folders);
        Marshal.ReleaseComObject(namespace_);
        Marshal.ReleaseComObject(folders);

        return list;
      }
      finally
      {
        if (outlook != null)
          Marshal.ReleaseComObject(outlook);
      }
    }

    /// <summary>
    /// Walks one folder collection with GetFirst and GetNext, and appends each folder whose
    /// DefaultItemType is 1, named by its slash-joined path, such as 'Mailbox/Calendar/Team'. level
    /// counts depth from the top collection, which is 0.
    /// </summary>
    private static void AppendFolders(List<OutlookCalendarFolder> list, string parentName, object folders, int level = 0)
    {
      var folder = folders.GetType().InvokeMember("GetFirst", System.Reflection.BindingFlags.InvokeMethod, null, folders, null);
      while (folder != null)
      {
        try
        {
          var folderType = Convert.ToInt32(folder.GetType().InvokeMember("DefaultItemType", System.Reflection.BindingFlags.GetProperty, null, folder, Array.Empty<object>()));
          var name = folder.GetType().InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, folder, Array.Empty<object>());

          if (folderType == 1)
          {
            var id = folder.GetType().InvokeMember("EntryID", System.Reflection.BindingFlags.GetProperty, null, folder, Array.Empty<object>());

            list.Add(new OutlookCalendarFolder()
            {
              Name = (String.IsNullOrEmpty(parentName) ? name.ToString() : parentName + "/" + (name?.ToString())),
              Id = id.ToString()
            });
          }

          var subFolders = folder.GetType().InvokeMember("Folders", System.Reflection.BindingFlags.GetProperty, null, folder, Array.Empty<object>());
          // Recursion always descends from levels 0 and 1, so every folder down to level 2 is
          // inspected. Below that it continues only under folders whose type is 1. For example, a
          // level-2 folder of another type is not searched.
          if (folderType == 1 || level <= 1)
            AppendFolders(list, (String.IsNullOrEmpty(parentName) ? name.ToString() : parentName + "/" + (name?.ToString())), subFolders, level + 1);
          Marshal.ReleaseComObject(subFolders);
        }
        catch (Exception e)
        {
          ApplicationLog.WriteError(e);
        }
        finally
        {
          Marshal.ReleaseComObject(folder);
          folder = folders.GetType().InvokeMember("GetNext", System.Reflection.BindingFlags.InvokeMethod, null, folders, null);
        }
      }
    }
  }
}
