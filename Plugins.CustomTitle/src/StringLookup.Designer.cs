using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal static class StringLookup
{
    public static string Lookup(int p) => StringTable.Instance.GetString(p);

    public static string TransformText(int p)
    {
        const string jp = "íÙîÌö";
        var ca = jp.ToCharArray();
        var r = ca.Length;
        while (--r >= 0)
            ca[r] = (char)(ca[r] ^ 159 ^ p);
        return new string(ca);
    }

    private delegate string TextTransform(int p0);

    #region StringTable
    private sealed class StringTable
    {
        private static readonly TextTransform Transform = TransformText;
        public static readonly StringTable Instance = new StringTable();

        private readonly Dictionary<int, string> _strings;

        private StringTable()
        {
            var stream = StreamDecoder.hl(Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(Transform(0)));
            _strings = new Dictionary<int, string>();
            var length = stream.Length;
            var reader = new BinaryReader(stream);

            while (stream.Position < length)
                _strings.Add(((int) stream.Position + 83) ^ 25029,
                    reader.ReadString());
        }

        public string GetString(int precalcOffset) => _strings[precalcOffset];
    }

    #endregion
}
