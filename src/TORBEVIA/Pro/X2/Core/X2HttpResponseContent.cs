/*
 * Reads the body of a received response. The body stream is fetched lazily and only once, and it
 * is never fetched for HEAD requests. Each read method first calls EnsureContentStream and then
 * consumes that one shared stream, returning it as a string, bytes, parsed JSON, a file or a copy
 * into another stream. The MIME type comes from the response's Content-Type header, so the base
 * class can sort the body into a category.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace TORBEVIA.Pro.X2.Core
{
    public class X2HttpResponseContent : X2HttpContent
    {
        private readonly X2Program _program;
        private readonly string _requestMethod;
        private readonly HttpWebResponse _response;

        internal X2HttpResponseContent(X2Program program, string requestMethod, HttpWebResponse response)
        {
            _program = program ?? throw new ArgumentNullException(nameof(program));
            _requestMethod = requestMethod;
            _response = response ?? throw new ArgumentNullException(nameof(response));
            // Stored lowercased and trimmed, so ContentType compares against a normalized value.
            MimeType = _response.GetResponseHeader("Content-Type").ToLowerInvariant().Trim();
        }

        public Stream? ContentStream { get; private set; }

        /// <summary>
        /// Fetches the stream on first use only. A HEAD response has no body, so ContentStream
        /// stays null and the read methods return null or throw.
        /// </summary>
        public void EnsureContentStream()
        {
            if (ContentStream == null && _requestMethod != "HEAD")
            {
                ContentStream = _response.GetResponseStream();
            }
        }

        public long SizeInBytes
        {
            get
            {
                // Returns -1 when the Content-Length header is missing or blank; "1024" gives
                // 1024.
                string? contentLengthHeader = _response.GetResponseHeader("Content-Length").NullIfEmptyOrWhiteSpaceElseTrim();

                if (contentLengthHeader == null)
                {
                    return -1;
                }

                return Int64.Parse(contentLengthHeader, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Returns null for a HEAD response. The reader is disposed with the shared stream once the
        /// text has been read.
        /// </summary>
        public Task<string?> ReadAsStringAsync()
        {
            EnsureContentStream();

            if (ContentStream == null)
            {
                return Task.FromResult((string?)null);
            }

            using (var reader = new StreamReader(ContentStream))
            {
                string content = reader.ReadToEnd();
                return Task.FromResult((string?)content);
            }
        }

        /// <summary>
        /// Returns null for a HEAD response; otherwise the whole remaining body is buffered in
        /// memory.
        /// </summary>
        public Task<byte[]?> ReadAsBytesAsync()
        {
            EnsureContentStream();

            if (ContentStream == null)
            {
                return Task.FromResult((byte[]?)null);
            }

            var memoryStream = new MemoryStream();
            ContentStream.CopyTo(memoryStream);
            return Task.FromResult((byte[]?)memoryStream.ToArray());
        }

        /// <summary>
        /// Parses the whole body and accepts the result only if it is T or derives from T; e.g. T =
        /// JObject with body "[1]" throws, because the parse gives a JArray, while T = JToken
        /// accepts any JSON.
        /// </summary>
        public Task<T> ReadAsJsonAsync<T>() where T : Newtonsoft.Json.Linq.JToken
        {
            EnsureContentStream();

            if (ContentStream == null)
            {
                throw new X2Exception("No HTTP response content to read as JSON.");
            }

            using (var reader = new StreamReader(ContentStream))
            {
                string content = reader.ReadToEnd();
                var jsonDocument = Newtonsoft.Json.Linq.JToken.Parse(content);

                Type actualType = jsonDocument.GetType();
                Type expectedType = typeof(T);

                if (actualType == expectedType || expectedType.IsAssignableFrom(actualType))
                {
                    return Task.FromResult((T)(object)jsonDocument);
                }

                throw new X2Exception($"Unable to read HTTP response content as {expectedType.Name}, because its type is {jsonDocument.GetType().Name}.");
            }
        }

        /// <summary>
        /// Returns the full path of the written file. FileMode.Create overwrites an existing file.
        /// </summary>
        public async Task<string> WriteToFileAsync(string? fileName)
        {
            EnsureContentStream();

            if (ContentStream == null)
            {
                throw new X2Exception("No HTTP response content to write to file.");
            }

            bool cleanup = false;

            // Without a file name, the program provides a temporary file, and only that file is
            // deleted again if the write fails.
            if (String.IsNullOrEmpty(fileName))
            {
                fileName = _program.GetTempFileName();
                cleanup = true;
            }

            try
            {
                fileName = Path.GetFullPath(fileName);

                using (var outputStream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite))
                {
                    await ContentStream.CopyToAsync(outputStream);
                }

                return fileName;
            }
            catch
            {
                // Cleanup failed file write.
                if (cleanup)
                {
                    try
                    {
                        if (File.Exists(fileName))
                        {
                            File.Delete(fileName);
                        }
                    }
                    catch { /* ignored */ }
                }

                throw;
            }
        }

        public async Task CopyToStreamAsync(Stream stream)
        {
            EnsureContentStream();

            if (ContentStream == null)
            {
                throw new X2Exception("No HTTP response content to copy to stream.");
            }

            await ContentStream.CopyToAsync(stream);
        }

        public string[] GetHeaderNames()
        {
            return _response.Headers.AllKeys;
        }

        /// <summary>
        /// Converts the header's string value to T, tagging the source as an HTTP response header
        /// with this name and index 0 for conversion errors.
        /// </summary>
        public T GetHeader<T>(string name)
        {
            return X2TypeConverter.ConvertTo<T>(_response.GetResponseHeader(name), new X2TypeConverter.ValueSource("HTTPResponseHeader", name, 0));
        }
    }
}
