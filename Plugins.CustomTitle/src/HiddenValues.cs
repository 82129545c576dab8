using System;
using System.IO;

// The plugin hides some of its constants and strings; they are declared so the code builds, and
// nothing decodes them: a lookup that reaches them stops here.
internal static class IntConstants
{
    public static int ez(int p) => throw new NotSupportedException("Hidden constants are not decoded.");
}

internal static class StreamDecoder
{
    public static Stream hl(Stream stream) => throw new NotSupportedException("Hidden strings are not decoded.");
}
