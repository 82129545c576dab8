using System;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  // The importer hides some of its strings and constants; they are declared so the code builds, and
  // nothing decodes them: an import that reaches them stops here.
  internal static class ResourceStrings
  {
    public static string GetString(int id) => throw new NotSupportedException("Hidden strings are not decoded.");
  }

  internal static class ConstantPool
  {
    public static int GetInt32Constant(int id) => throw new NotSupportedException("Hidden constants are not decoded.");
  }
}
