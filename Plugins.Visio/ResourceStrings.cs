/*
 * Serves strings by numeric id from a table read once from an embedded resource stream. The first
 * GetString call runs StringTable's static constructor, which builds the decoder delegate and then
 * the single Instance. That constructor reads every length-prefixed string in the resource. Later
 * calls are plain dictionary lookups.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class ResourceStrings
{
    public static string GetString(int id)
    {
        return StringTable.Instance.Get(id);
    }

    /// <summary>
    /// Walks from the last index down and XORs each character with 117 and with key, so the result
    /// has the same length as the source literal.
    /// </summary>
    public static string XorDecode(int key)
    {
        char[] chars = "".ToCharArray();
        int index = chars.Length;
        while (--index >= 0)
            chars[index] = (char)(chars[index] ^ 117 ^ key);
        return new string(chars);
    }

    private sealed class StringTable
    {
        private static readonly StringDecoder decoder;
        public static readonly StringTable Instance;
        private Dictionary<int, string> strings;

        static StringTable()
        {
            decoder = new StringDecoder(XorDecode);
            Instance = new StringTable();
        }

        private StringTable()
        {
            Stream stream = StreamHelper.Unwrap(Assembly.GetExecutingAssembly().GetManifestResourceStream(decoder(0)));
            BinaryReader reader = new BinaryReader(stream);
            long length = stream.Length;
            strings = new Dictionary<int, string>();
            while (stream.Position < length)
            {
                // Each key comes from its string's starting byte offset: the first string, at
                // offset 0, gets (0 + 33) ^ 6605 = 6636. Offsets only grow, so keys never collide,
                // and Get throws for an id that is not one of these keys.
                strings.Add(((int)stream.Position + 33) ^ 6605, reader.ReadString());
            }
        }

        public string Get(int id)
        {
            return strings[id];
        }
    }

    private delegate string StringDecoder(int key);
}
