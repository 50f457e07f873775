/*
 * Sends HTTP requests through HttpWebRequest, driven by one options object, and wraps each reply
 * in an X2HttpResponse. Every public verb method goes through one of two internal paths: one for
 * methods without a body and one for methods that upload content. Both paths build the request in
 * InternalBuildBaseHttpRequest, await the response, fold response cookies back into the options
 * and store the wrapped response so Dispose can release it. Because merged cookies are written
 * into the options, later requests from the same client send them. The other types describe the
 * options, the request bodies and the multipart parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Specialized;

namespace TORBEVIA.Pro.X2.Core
{
    public class X2HttpClient : IDisposable
    {
        private readonly X2Program _program;
        private readonly X2HttpClientOptions _options;
        /// <summary>
        /// Holds every response this client has returned. Each one stays open until the client's
        /// Dispose releases it.
        /// </summary>
        private readonly List<X2HttpResponse> _responses = new List<X2HttpResponse>();

        internal X2HttpClient(X2Program program, X2HttpClientOptions options)
        {
            _program = program ?? throw new ArgumentNullException(nameof(program));
            // A null options argument gets the defaults: no base URL, no headers, cookie merging
            // on and a 120-second timeout.
            _options = options ?? new X2HttpClientOptions();
        }

        /// <summary>
        /// Disposes the responses in the order they were returned, then empties the list so a later
        /// call has nothing left to release.
        /// </summary>
        public void Dispose()
        {
            foreach (var response in _responses)
            {
                response.Dispose();
            }

            _responses.Clear();
        }

        private HttpWebRequest InternalBuildBaseHttpRequest(string url, string method)
        {
            _program.EnsureInitialized();

            Uri? uri;

            String? baseUrl = _options.BaseUrl?.Trim();

            if (!String.IsNullOrEmpty(url))
            {
                if (!Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out uri))
                {
                    throw new Exception("A valid relative or absolute URL is required.");
                }

                if (!uri.IsAbsoluteUri)
                {
                    if (String.IsNullOrEmpty(baseUrl))
                    {
                        throw new Exception("A valid base URL is required.");
                    }

                    url = baseUrl!.TrimEnd('/') + "/" + url.TrimStart('/');

                    if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                    {
                        throw new Exception("A valid URL is required.");
                    }
                }
            }
            else
            {
                // With no url given, the trimmed base URL must parse as an absolute URI on its
                // own.
                if (String.IsNullOrEmpty(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out uri))
                {
                    throw new Exception("A valid absolute URL is required.");
                }
            }

            if (uri == null || !uri.IsAbsoluteUri)
            {
                throw new Exception("A valid absolute URL is required.");
            }

            HttpWebRequest request = WebRequest.CreateHttp(uri);

            // User-Agent, Content-Type and Accept are set through their dedicated properties
            // because HttpWebRequest rejects them in Headers.Add. Keys match case-insensitively. A
            // key added several times to the options yields its values joined by commas through
            // the positional indexer.
            for (int i = 0; i < _options.Headers.Count; i++)
            {
                string key = _options.Headers.GetKey(i)!;
                string value = _options.Headers[i]!;

                if (String.Equals("User-Agent", key, StringComparison.OrdinalIgnoreCase))
                {
                    request.UserAgent = value;
                }
                else if (String.Equals("Content-Type", key, StringComparison.OrdinalIgnoreCase))
                {
                    request.ContentType = value;
                }
                else if (String.Equals("Accept", key, StringComparison.OrdinalIgnoreCase))
                {
                    request.Accept = value;
                }
                else
                {
                    request.Headers.Add(key, value);
                }
            }

            // The container is created when there are cookies to send or response cookies are to be
            // merged, because a response reports cookies only for a request that has a container.
            if (_options.Cookies?.Count > 0 || _options.MergeResponseCookies)
            {
                if (request.CookieContainer == null)
                {
                    request.CookieContainer = new CookieContainer();
                }

                for (int i = 0; i < _options.Cookies?.Count; i++)
                {
                    request.CookieContainer.Add(_options.Cookies[i]);
                }
            }

            // Every certificate in the options is offered for client authentication on each
            // request.
            foreach (var cert in _options.Certificates)
            {
                request.ClientCertificates.Add(cert);
            }

            // The default agent string is used only when the options supplied no User-Agent
            // header.
            if (String.IsNullOrEmpty(request.UserAgent))
            {
                request.UserAgent = "TORBEVIA.Pro.X2HttpClient";
            }

            // Converts to whole milliseconds; the default 120 seconds gives 120000.
            request.Timeout = (int)_options.Timeout.TotalMilliseconds;
            request.Method = method.ToUpperInvariant();

            // The log records counts rather than header or cookie values. The "relative-url" entry
            // holds url after resolution, so a relative input appears already joined to the base
            // URL.
            _program.Logger.LogInfo(String.Format("Executing HTTP {0} request.", method),
                new Dictionary<string, object?>()
                {
                    { "base-url", baseUrl },
                    { "relative-url", url },
                    { "method", method },
                    { "headers.count", _options.Headers?.Count ?? 0 },
                    { "cookies.count", _options.Cookies?.Count ?? 0 },
                    { "certificates.count", _options.Certificates?.Count ?? 0 },
                    { "timeout-ms", request.Timeout}
                });

            return request;
        }

        /// <summary>
        /// Overloads without a url target the base URL itself.
        /// </summary>
        public async Task<X2HttpResponse> GetAsync()
        {
            return await GetAsync(null);
        }

        public async Task<X2HttpResponse> GetAsync(string? url)
        {
            return await InternalFetchWithoutUploadAsync(url, "GET");
        }

        public async Task<X2HttpResponse> HeadAsync()
        {
            return await HeadAsync(null);
        }

        public async Task<X2HttpResponse> HeadAsync(string? url)
        {
            return await InternalFetchWithoutUploadAsync(url, "HEAD");
        }

        public async Task<X2HttpResponse> PostAsync(X2HttpRequestContent? content)
        {
            return await PostAsync(null, content);
        }

        public async Task<X2HttpResponse> PostAsync(string? url, X2HttpRequestContent? content)
        {
            return await InternalUploadContentAsync(url, "POST", content);
        }

        public async Task<X2HttpResponse> PutAsync(string? url, X2HttpRequestContent? content)
        {
            return await InternalUploadContentAsync(url, "PUT", content);
        }

        public async Task<X2HttpResponse> PatchAsync(string? url, X2HttpRequestContent? content)
        {
            return await InternalUploadContentAsync(url, "PATCH", content);
        }

        public async Task<X2HttpResponse> DeleteAsync(string? url)
        {
            return await InternalFetchWithoutUploadAsync(url, "DELETE");
        }

        /// <summary>
        /// Shared path for GET, HEAD and DELETE. The method is normalized and checked against this
        /// set before any request is built.
        /// </summary>
        private async Task<X2HttpResponse> InternalFetchWithoutUploadAsync(string? url, string method)
        {
            method = method?.ToUpperInvariant().Trim();

            if (method != "HEAD" && method != "GET" && method != "DELETE")
            {
                throw new Exception($"Invalid or unsupported HTTP method: '{method}'.");
            }

            // The measured duration covers building the request and waiting for the response
            // headers, not reading the body.
            DateTime start = DateTime.UtcNow;
            HttpWebRequest request = InternalBuildBaseHttpRequest(url, method);
            // Under HttpWebRequest's standard behavior, a status such as 404 or 500 surfaces as a
            // WebException from this await rather than as a returned response.
            HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync();
            TimeSpan duration = DateTime.UtcNow - start;
            _program.Logger.LogInfo(String.Format("Received HTTP response after {0:g}.", duration));

            // Cookies are merged before the response is wrapped, so the next request from this
            // client already sends them.
            MergeResponseCookies(response);

            X2HttpResponse result = new X2HttpResponse(_program, method, response);
            _responses.Add(result);
            return result;
        }

        /// <summary>
        /// Shared path for POST, PUT and PATCH. A null content sends an empty body.
        /// </summary>
        private async Task<X2HttpResponse> InternalUploadContentAsync(string? url, string method, X2HttpRequestContent? content)
        {
            method = method?.ToUpperInvariant().Trim();

            if (method != "POST" && method != "PUT" && method != "PATCH")
            {
                throw new Exception($"Invalid or unsupported HTTP method: '{method}'.");
            }

            DateTime start = DateTime.UtcNow;
            HttpWebRequest request = InternalBuildBaseHttpRequest(url, method);

            if (content != null)
            {
                // Content headers are assigned through the indexer, so they replace option headers
                // of the same name; e.g. option "X-A: 1" plus content "X-A: 2" sends "X-A: 2".
                for (int i = 0; i < content.Headers.Count; i++)
                {
                    string key = content.Headers.GetKey(i)!;
                    string value = content.Headers[key]!;

                    request.Headers[key] = value;
                }

                if (content is X2HttpStringRequestContent stringContent)
                {
                    // The content's MIME type replaces any Content-Type taken from the options;
                    // JSON content sends application/json.
                    request.ContentType = content.MimeType;

                    if (!String.IsNullOrEmpty(stringContent.Content))
                    {
                        // The length is the UTF-8 byte count, which matches the BOM-less UTF-8
                        // that StreamWriter writes by default; e.g. "é" counts as 2 bytes although
                        // its string length is 1.
                        request.ContentLength = Encoding.UTF8.GetByteCount(stringContent.Content);

                        using (Stream stream = request.GetRequestStream())
                        using (var writer = new StreamWriter(stream))
                        {
                            writer.Write(stringContent.Content);
                        }
                    }
                    else
                    {
                        request.ContentLength = 0;
                    }
                }
                else if (content is X2HttpMultiPartRequestContent multiPartContent)
                {
                    // The boundary is the current UTC tick count in hex behind a run of dashes,
                    // and it is sent as the boundary parameter of the content type.
                    string boundary = "---------------------------" + DateTime.UtcNow.Ticks.ToString("x");
                    request.ContentType = multiPartContent.MimeType + "; boundary=" + boundary;

                    // Null entries in Parts are skipped. If nothing remains, a zero-length body is
                    // sent.
                    var partsToWrite = multiPartContent.Parts.Where(p => p != null).ToList();

                    if (partsToWrite.Count > 0)
                    {
                        using (Stream stream = request.GetRequestStream())
                        {
                            await AddPartsAsync(stream, boundary, partsToWrite);
                        }
                    }
                    else
                    {
                        request.ContentLength = 0;
                    }
                }
                else
                {
                    // Only the string and multipart subclasses can be sent. Any other subclass
                    // stops at an attached debugger and then throws.
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }

                    throw new Exception($"Unexpected condition. Unrecognized X2HttpRequestContent instance: '{content!.GetType().FullName}'.");
                }
            }
            else
            {
                request.ContentLength = 0;
            }

            HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync();
            TimeSpan duration = DateTime.UtcNow - start;
            _program.Logger.LogInfo(String.Format("Received HTTP response after {0:g}.", duration));

            MergeResponseCookies(response);

            X2HttpResponse result = new X2HttpResponse(_program, method, response);
            _responses.Add(result);
            return result;
        }

        /// <summary>
        /// Writes each part after a boundary line that starts with CRLF, then writes the closing
        /// boundary; the request stream is left open. E.g. a field part named "a" with value "1"
        /// writes "\r\n--B\r\nContent-Disposition: form-data; name=\"a\"\r\n\r\n1".
        /// </summary>
        private async Task AddPartsAsync(Stream stream, string boundary, List<X2HttpPart> parts)
        {
            if (parts.Count == 0)
            {
                return;
            }

            byte[] boundaryBytes = Encoding.ASCII.GetBytes($"\r\n--{boundary}\r\n");
            byte[] trailerBytes = Encoding.ASCII.GetBytes($"\r\n--{boundary}--\r\n");

            foreach (var part in parts)
            {
                // A part with neither a File nor PlainTextFileContent is a plain form field and
                // must have a name. Any other part is written as a file.
                if (part.File == null && part.PlainTextFileContent == null)
                {
                    if (String.IsNullOrEmpty(part.Name))
                    {
                        throw new Exception("Each HTTP part requires a name.");
                    }

                    // The value follows the blank line directly; the CRLF at the start of the next
                    // boundary line ends it.
                    string header = $"Content-Disposition: form-data; name=\"{part.Name}\"\r\n\r\n{part.Value}";
                    byte[] headerBytes = Encoding.UTF8.GetBytes(header);

                    stream.Write(boundaryBytes, 0, boundaryBytes.Length);
                    stream.Write(headerBytes, 0, headerBytes.Length);
                }
                else
                {
                    string contentType = part.FileContentType;

                    if (String.IsNullOrEmpty(part.FileContentType))
                    {
                        contentType = "application/octet-stream";
                    }

                    string? fileName = part.FileName;

                    if (String.IsNullOrEmpty(fileName))
                    {
                        // When no file name is given, the name of a FileStream's underlying file
                        // is used; otherwise "unnamed.dat".
                        fileName = (part.File is FileStream fs && !String.IsNullOrEmpty(fs.Name) ? Path.GetFileName(fs.Name).NullIfEmptyOrWhiteSpaceElseTrim() : null) ?? "unnamed.dat";
                    }

                    stream.Write(boundaryBytes, 0, boundaryBytes.Length);
                    // A file part without a usable name is sent under the field name "file".
                    string header = $"Content-Disposition: form-data; name=\"{part.Name.NullIfEmptyOrWhiteSpaceElseTrim() ?? "file"}\"; filename=\"{fileName}\"\r\nContent-Type: {contentType}\r\n\r\n";
                    byte[] headerBytes = Encoding.UTF8.GetBytes(header);
                    stream.Write(headerBytes, 0, headerBytes.Length);

                    // Write the file content
                    if (part.File != null)
                    {
                        await part.File.CopyToAsync(stream);
                    }
                    else if (!String.IsNullOrEmpty(part.PlainTextFileContent))
                    {
                        // leaveOpen keeps the request stream usable for later parts and the
                        // trailer. UTF8Encoding(false) writes no BOM. An empty text sends the
                        // header with no body.
                        using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, leaveOpen: true))
                        {
                            await writer.WriteAsync(part.PlainTextFileContent);
                        }
                    }
                }
            }

            stream.Write(trailerBytes, 0, trailerBytes.Length);
        }

        /// <summary>
        /// Response cookies take precedence. Option cookies are kept only if the response has no
        /// cookie of the same name; e.g. options a=1, b=2 and response a=3 give a=3, b=2. Nothing
        /// changes when merging is off or the response set no cookies.
        /// </summary>
        private void MergeResponseCookies(HttpWebResponse response)
        {
            if (_options.MergeResponseCookies && response.Cookies?.Count > 0)
            {
                var cookies = new CookieCollection();

                for (int i = 0; i < response.Cookies.Count; i++)
                {
                    var cookie = response.Cookies[i];
                    cookies.Add(cookie);
                }

                if (_options.Cookies != null)
                {
                    for (int i = 0; i < _options.Cookies.Count; i++)
                    {
                        var cookie = _options.Cookies[i];

                        if (cookies[cookie.Name] == null)
                        {
                            cookies.Add(cookie);
                        }
                    }
                }

                // The options now hold a new collection, so the next request sends the merged set.
                _options.Cookies = cookies;
            }
        }
    }

    /// <summary>
    /// Settings shared by every request a client builds. Header names compare case-insensitively.
    /// Cookie merging defaults to on and the timeout to 120 seconds.
    /// </summary>
    public class X2HttpClientOptions
    {
        public string? BaseUrl { get; set; }
        public NameValueCollection Headers { get; }
        public CookieCollection Cookies { get; set; }
        public X509Certificate2Collection Certificates { get; }
        public bool MergeResponseCookies { get; set; } = true;
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(120);

        public X2HttpClientOptions()
        {
            Headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            Cookies = new CookieCollection();
            Certificates = new X509Certificate2Collection();
        }
    }

    public abstract class X2HttpContent
    {
        protected X2HttpContent() { }

        /// <summary>
        /// This only sorts the MIME type into a category; parameters such as "; charset" are left
        /// out of the comparison.
        /// </summary>
        public X2HttpContentType ContentType
        {
            get
            {
                // Only the part before ";" is compared, lowercased; e.g. "Application/JSON;
                // charset=utf-8" gives Json and "text/html" gives String.
                string? mime = MimeType?.Split(';')[0].Trim().ToLowerInvariant();

                switch (mime)
                {
                    case "application/json":
                    case "text/json":
                        return X2HttpContentType.Json;

                    case "multipart/form-data":
                    // URL-encoded forms fall in the MultiPart category together with
                    // multipart/form-data.
                    case "application/x-www-form-urlencoded":
                        return X2HttpContentType.MultiPart;

                    default:
                        if (mime?.StartsWith("text/") == true)
                        {
                            return X2HttpContentType.String;
                        }

                        return X2HttpContentType.Unknown;
                }
            }
        }

        public string? MimeType { get; set; }
    }

    public abstract class X2HttpRequestContent : X2HttpContent
    {
        /// <summary>
        /// Extra headers sent with this body; they override option headers of the same name.
        /// </summary>
        public NameValueCollection Headers { get; } = new NameValueCollection();
    }

    public class X2HttpStringRequestContent : X2HttpRequestContent
    {
        public X2HttpStringRequestContent(string? content)
        {
            Content = content;
            // Plain text unless a subclass sets a different type.
            MimeType = "text/plain";
        }

        public string? Content { get; private set; }
    }

    public class X2HttpJsonRequestContent : X2HttpStringRequestContent
    {
        public X2HttpJsonRequestContent(string? content) : base(content)
        {
            MimeType = "application/json";
        }

        /// <summary>
        /// JSON trees are sent as indented text.
        /// </summary>
        public X2HttpJsonRequestContent(Newtonsoft.Json.Linq.JObject content) : this(content.ToString(Newtonsoft.Json.Formatting.Indented))
        {
        }

        public X2HttpJsonRequestContent(Newtonsoft.Json.Linq.JArray content) : this(content.ToString(Newtonsoft.Json.Formatting.Indented))
        {
        }
    }

    public class X2HttpMultiPartRequestContent : X2HttpRequestContent
    {
        public X2HttpMultiPartRequestContent()
        {
            Parts = new List<X2HttpPart>();
            MimeType = "multipart/form-data";
        }

        public List<X2HttpPart> Parts { get; }
    }

    /// <summary>
    /// One multipart entry. It is a plain form field (Name, Value) unless File or
    /// PlainTextFileContent is set; a File stream takes precedence over the text.
    /// </summary>
    public class X2HttpPart
    {
        public string? Name { get; set;  }
        public string? Value { get; set; }
        public Stream? File { get; set; }
        public string? PlainTextFileContent { get; set; }
        public string? FileName { get; set; }
        public string? FileContentType { get; set; }
    }
}
