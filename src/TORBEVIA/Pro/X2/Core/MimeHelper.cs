using System;

namespace TORBEVIA.Pro.X2.Core
{
    /// <summary>
    /// Finds the MIME type of a file output, first from its extension and then from its leading
    /// bytes.
    /// </summary>
    internal static class MimeHelper
    {
        /// <summary>
        /// Leading bytes of common file formats; the first match wins.
        /// </summary>
        private static readonly (byte[] Signature, string MimeType)[] Signatures =
        {
            (new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D }, "application/pdf"),
            (new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, "image/png"),
            (new byte[] { 0xFF, 0xD8, 0xFF }, "image/jpeg"),
            (new byte[] { 0x47, 0x49, 0x46, 0x38 }, "image/gif"),
            (new byte[] { 0x50, 0x4B, 0x03, 0x04 }, "application/zip"),
            (new byte[] { 0x1F, 0x8B }, "application/gzip"),
        };

        /// <summary>
        /// The extension is matched regardless of case, e.g. ".PDF" gives "application/pdf". An
        /// empty or unknown extension gives null, or "application/octet-stream" when
        /// octetStreamIfUnknown is true.
        /// </summary>
        public static string GetMimeTypeFromExtension(string extension, bool octetStreamIfUnknown)
        {
            if (MimeTypes.TryGetMimeType(extension, out var mimeType))
                return mimeType;
            return octetStreamIfUnknown ? "application/octet-stream" : null;
        }

        /// <summary>
        /// Only the first count bytes of the buffer are looked at; null means no known signature
        /// was found.
        /// </summary>
        public static string GetMimeTypeFromBuffer(byte[] buffer, int count)
        {
            foreach (var (signature, mimeType) in Signatures)
            {
                if (count >= signature.Length && buffer.AsSpan(0, signature.Length).SequenceEqual(signature))
                    return mimeType;
            }
            return null;
        }
    }
}
