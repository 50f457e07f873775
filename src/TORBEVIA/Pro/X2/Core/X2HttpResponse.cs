/*
 * Wraps a received HttpWebResponse and exposes its status code, headers and cookies, while Content
 * gives access to the body. Every status, header and cookie accessor checks a disposed flag first,
 * so use after Dispose throws ObjectDisposedException. Dispose closes the body stream that was
 * opened, then the response itself.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net;

namespace TORBEVIA.Pro.X2.Core
{
    public class X2HttpResponse : IDisposable
    {
        private readonly HttpWebResponse _response;
        private bool _disposed;

        internal X2HttpResponse(X2Program program, string requestMethod, HttpWebResponse response)
        {
            _response = response;
            Content = new X2HttpResponseContent(program, requestMethod, response);
        }

        /// <summary>
        /// Repeated calls are ignored. The content stream is closed before the response that owns
        /// it.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            Content.ContentStream?.Dispose();
            _response.Dispose();
            _disposed = true;
        }

        private void CheckDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(X2HttpResponse), "HTTP response object is no longer usable because it was already disposed.");
            }
        }

        public int ResponseCode
        {
            get
            {
                CheckDisposed();
                return (int)_response.StatusCode;
            }
        }

        public bool IsSuccess
        {
            get
            {
                CheckDisposed();
                // Any 2xx code, such as 200, 201 or 204, counts as success.
                return ResponseCode >= 200 && ResponseCode <= 299;
            }
        }

        public int HeaderCount
        {
            get
            {
                CheckDisposed();
                return _response.Headers.Count;
            }
        }

        /// <summary>
        /// Returns the header at the given position in the response's header collection.
        /// </summary>
        public string? GetSingleHeaderValue(int index)
        {
            CheckDisposed();
            return _response.Headers[index];
        }

        public string? GetSingleHeaderValue(string name)
        {
            CheckDisposed();
            return _response.GetResponseHeader(name);
        }

        public int CookieCount
        {
            get
            {
                CheckDisposed();
                return _response.Cookies?.Count ?? 0;
            }
        }

        public string? GetSingleCookieValue(int index)
        {
            CheckDisposed();
            // An index outside the cookie range is not caught here and surfaces from the
            // collection.
            return _response.Cookies[index]?.Value;
        }

        public string? GetSingleCookieValue(string name)
        {
            CheckDisposed();
            // Returns null when the response has no cookie with this name.
            return _response.Cookies[name]?.Value;
        }

        public X2HttpResponseContent Content { get; }
    }
}
