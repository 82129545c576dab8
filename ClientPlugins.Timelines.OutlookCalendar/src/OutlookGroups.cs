/*
 * Holds the groups used to classify imported calendar items: a list of category groups plus one
 * default group that stands for the current calendar. The importer fills the list with category
 * groups once, then calls SetDefaultGroup for each calendar. GetGroup resolves an item's category
 * text to a group and falls back to that default. MapOutlookColorToColor converts a numeric
 * category color into the group color value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  /// <summary>
  /// The default group is also kept inside the list, so list enumeration and GetGroup's name search
  /// both include it.
  /// </summary>
  public class OutlookGroups : List<Group>
  {
    private Group _defaultGroup;

    public Group DefaultGroup => _defaultGroup;

    /// <summary>
    /// Swaps the default by removing the first occurrence of the previous default and appending the
    /// new one at the end. On the first call _defaultGroup is null and Contains returns false, so
    /// nothing is removed. Category groups added with Add are left untouched.
    /// </summary>
    public void SetDefaultGroup(Group defaultGroup)
    {
      if (Contains(_defaultGroup)) Remove(_defaultGroup);
      _defaultGroup = defaultGroup;
      Add(_defaultGroup);
    }

    /// <summary>
    /// Maps color indexes 0 through 25 to a color built from three byte components taken from
    /// ConstantPool. Each pool value is cast to byte, so only its low eight bits reach ColorHelper.
    /// </summary>
    public static int MapOutlookColorToColor(int outlookColor)
    {
      switch (outlookColor)
      {
        case 0:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(4), (byte)ConstantPool.GetInt32Constant(5), (byte)ConstantPool.GetInt32Constant(6));
        case 1:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(7), (byte)ConstantPool.GetInt32Constant(8), (byte)ConstantPool.GetInt32Constant(9));
        case 2:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(10), (byte)ConstantPool.GetInt32Constant(11), (byte)ConstantPool.GetInt32Constant(12));
        case 3:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(13), (byte)ConstantPool.GetInt32Constant(14), (byte)ConstantPool.GetInt32Constant(15));
        case 4:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(16), (byte)ConstantPool.GetInt32Constant(17), (byte)ConstantPool.GetInt32Constant(18));
        case 5:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(19), (byte)ConstantPool.GetInt32Constant(20), (byte)ConstantPool.GetInt32Constant(21));
        case 6:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(22), (byte)ConstantPool.GetInt32Constant(23), (byte)ConstantPool.GetInt32Constant(24));
        case 7:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(25), (byte)ConstantPool.GetInt32Constant(26), (byte)ConstantPool.GetInt32Constant(27));
        case 8:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(28), (byte)ConstantPool.GetInt32Constant(29), (byte)ConstantPool.GetInt32Constant(30));
        case 9:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(31), (byte)ConstantPool.GetInt32Constant(8), (byte)ConstantPool.GetInt32Constant(32));
        case 10:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(33), (byte)ConstantPool.GetInt32Constant(34), (byte)ConstantPool.GetInt32Constant(35));
        case 11:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(33), (byte)ConstantPool.GetInt32Constant(36), (byte)ConstantPool.GetInt32Constant(23));
        case 12:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(37), (byte)ConstantPool.GetInt32Constant(38), (byte)ConstantPool.GetInt32Constant(39));
        case 13:
          // Indexes 13, 14 and 15 each use the same pool entry for red, green and blue, so each
          // gives equal components.
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(40), (byte)ConstantPool.GetInt32Constant(40), (byte)ConstantPool.GetInt32Constant(40));
        case 14:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(41), (byte)ConstantPool.GetInt32Constant(41), (byte)ConstantPool.GetInt32Constant(41));
        case 15:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(42), (byte)ConstantPool.GetInt32Constant(42), (byte)ConstantPool.GetInt32Constant(42));
        case 16:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(43), (byte)ConstantPool.GetInt32Constant(44), (byte)ConstantPool.GetInt32Constant(45));
        case 17:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(32), (byte)ConstantPool.GetInt32Constant(46), (byte)ConstantPool.GetInt32Constant(47));
        case 18:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(48), (byte)ConstantPool.GetInt32Constant(49), (byte)ConstantPool.GetInt32Constant(50));
        case 19:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(51), (byte)ConstantPool.GetInt32Constant(52), (byte)ConstantPool.GetInt32Constant(1));
        case 20:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(53), (byte)ConstantPool.GetInt32Constant(15), (byte)ConstantPool.GetInt32Constant(54));
        case 21:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(55), (byte)ConstantPool.GetInt32Constant(56), (byte)ConstantPool.GetInt32Constant(57));
        case 22:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(58), (byte)ConstantPool.GetInt32Constant(59), (byte)ConstantPool.GetInt32Constant(60));
        case 23:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(61), (byte)ConstantPool.GetInt32Constant(62), (byte)ConstantPool.GetInt32Constant(63));
        case 24:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(64), (byte)ConstantPool.GetInt32Constant(65), (byte)ConstantPool.GetInt32Constant(66));
        case 25:
          return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt32Constant(67), (byte)ConstantPool.GetInt32Constant(68), (byte)ConstantPool.GetInt32Constant(37));
        // Unknown indexes are rejected rather than mapped to a fallback color. In the importer,
        // this exception escapes the COMException handler around category loading.
        default:
          throw new ArgumentOutOfRangeException(nameof(outlookColor));
      }
    }

    /// <summary>
    /// Resolves an item's category string using only its first comma-separated entry, trimmed;
    /// 'Work, Personal' looks up 'Work'. The comparison with DisplayName is ordinal and
    /// case-sensitive, and the first match in list order wins. So a category group beats the
    /// default group when both have the same name.
    /// </summary>
    public Group GetGroup(string categories)
    {
      // Calling this before SetDefaultGroup throws, even when the category string is empty.
      if (DefaultGroup == null) throw new Exception("No default group");

      if (string.IsNullOrEmpty(categories)) return DefaultGroup;
      var category = categories.Split(',').First().Trim();

      var group = this.FirstOrDefault(g => g.DisplayName == category);

      // Unknown categories fall back to the default group just as empty ones do, so the result is
      // never null.
      if (group == null) group = DefaultGroup;

      return group;
    }
  }
}
