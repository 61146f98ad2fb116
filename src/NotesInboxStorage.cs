using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

internal static class NotesInboxStorage
{
    internal static class Codec
    {
        /// <summary>
        /// No byte order mark, and invalid bytes throw instead of turning into replacement
        /// characters, so DecodeLive can check a packet with GetCharCount.
        /// </summary>
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        internal static byte[] Encode<T>(T value)
        {
            using (var stream = new MemoryStream()) { new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value); return stream.ToArray(); }
        }
        /// <summary>
        /// Malformed JSON throws SerializationException.
        /// </summary>
        internal static T Decode<T>(byte[] data)
        {
            using (var stream = new MemoryStream(data, false)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
    }
    internal static class PathSafety
    {
        private static readonly Regex Nonce = new Regex(@"\A[0-9a-f]{32}\z");
        /// <summary>
        /// Change, event and device ids are a Guid in the "N" form: 32 lowercase hex digits.
        /// </summary>
        internal static bool IsNonce(string value) { return value != null && Nonce.IsMatch(value); }
        internal static bool Equal(string left, string right)
        {
            // Paths are compared as Windows does: full paths, without a trailing separator, case
            // ignored.
            return string.Equals(Full(left), Full(right), StringComparison.OrdinalIgnoreCase);
        }
        private static string Full(string path) { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        /// <summary>
        /// The path itself and every existing folder above it must not be a link or junction, so
        /// nothing is read or written through one.
        /// </summary>
        internal static void NoReparsePoints(string path)
        {
            for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Notes-map is een koppeling: " + current);
        }
        internal static Uri SafeHttpsUri(string value)
        {
            Uri uri;
            if (value == null || !Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0)
                throw new IOException("Ongeldige Notes-server-URL.");
            return uri;
        }
    }
    internal static class StorePaths
    {
        internal static void EnsurePrivateDirectory(string path)
        {
            // Checked before creating, so no folder is made through a link.
            PathSafety.NoReparsePoints(path);
            Directory.CreateDirectory(path);
        }
    }
}
