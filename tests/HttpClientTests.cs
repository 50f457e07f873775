/*
 * Runs the program's HTTP client against an HttpListener on loopback and checks both sides: what
 * the client reads from responses and what the server received. ServeAsync records every request
 * in a concurrent queue while main sends GET, POST, PUT, HEAD, DELETE and two more GETs in that
 * order. After main returns, the listener is stopped, the server task is awaited, and the recorded
 * methods, cookies, content types and bodies are compared with the expected sequence.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORBEVIA.Pro.X2.Core.Tests
{
    public class HttpClientTests
    {
        /// <summary>
        /// Cookie is null when a request carries no Cookie header.
        /// </summary>
        private record Received(string Method, string Path, string ContentType, string Cookie, string Body);

        /// <summary>
        /// Serves /api/items, /api/upload and /api/file on loopback, and 404 elsewhere.
        /// </summary>
        private static async Task ServeAsync(HttpListener listener, ConcurrentQueue<Received> received)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                var request = context.Request;
                // The body is read in full before answering so that POST can echo it and the
                // multipart upload can be checked afterwards.
                using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                var body = await reader.ReadToEndAsync();
                received.Enqueue(new Received(request.HttpMethod, request.Url.AbsolutePath, request.ContentType, request.Headers["Cookie"], body));

                var response = context.Response;
                var answer = "";
                switch (request.Url.AbsolutePath)
                {
                    case "/api/items" when request.HttpMethod == "GET" || request.HttpMethod == "HEAD":
                        // The session cookie set on the first GET is what every later request is
                        // expected to send back.
                        response.AppendHeader("Set-Cookie", "sid=abc; Path=/");
                        response.ContentType = "application/json; charset=utf-8";
                        answer = "{\"ok\":true}";
                        break;
                    case "/api/items" when request.HttpMethod == "POST":
                        response.StatusCode = 201;
                        response.ContentType = "application/json";
                        // Echoing the request body lets the client check that its JSON arrived
                        // unchanged.
                        answer = body;
                        break;
                    case "/api/items/1" when request.HttpMethod == "DELETE":
                        response.StatusCode = 204;
                        break;
                    case "/api/upload":
                    case "/api/file":
                        response.ContentType = "text/plain";
                        answer = "file body";
                        break;
                    default:
                        response.StatusCode = 404;
                        break;
                }
                var bytes = Encoding.UTF8.GetBytes(answer);
                // HEAD and 204 answers are sent without a body.
                if (request.HttpMethod != "HEAD" && response.StatusCode != 204)
                    await response.OutputStream.WriteAsync(bytes);
                response.Close();
            }
        }

        [Fact]
        public async Task HttpClient_SendsRequestsAndReadsResponses()
        {
            // Binding to port 0 lets the system pick a free port, which is released and then
            // reused for the HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var received = new ConcurrentQueue<Received>();
            // Not awaited yet: the serve loop runs alongside main until the listener is stopped.
            var server = ServeAsync(listener, received);
            using var env = new TestEnvironment();

            await env.RunAsync(async api =>
            {
                // The base URL has no trailing slash, yet "items" resolves to /api/items, as the
                // recorded paths confirm.
                using var client = api.CreateHttpClient(new X2HttpClientOptions { BaseUrl = $"http://127.0.0.1:{port}/api" });

                var get = await client.GetAsync("items");
                Assert.True(get.IsSuccess);
                Assert.Equal(X2HttpContentType.Json, get.Content.ContentType);
                Assert.Equal("abc", get.GetSingleCookieValue("sid"));
                Assert.True((bool)(await get.Content.ReadAsJsonAsync<JObject>())["ok"]);

                // A leading slash still lands under the base path: this request is recorded at
                // /api/items.
                var post = await client.PostAsync("/items", new X2HttpJsonRequestContent(new JObject { { "n", 1 } }));
                Assert.Equal(201, post.ResponseCode);
                Assert.True(post.IsSuccess);
                Assert.Equal(1, (int)(await post.Content.ReadAsJsonAsync<JObject>())["n"]);

                var form = new X2HttpMultiPartRequestContent();
                form.Parts.Add(new X2HttpPart { Name = "title", Value = "Report" });
                form.Parts.Add(new X2HttpPart { Name = "doc", FileName = "a.txt", FileContentType = "text/plain", PlainTextFileContent = "text part" });
                var put = await client.PutAsync("upload", form);
                Assert.Equal(X2HttpContentType.String, put.Content.ContentType);

                var head = await client.HeadAsync("items");
                // A HEAD answer has no body, so reading it as a string gives null.
                Assert.Null(await head.Content.ReadAsStringAsync());
                Assert.Equal(204, (await client.DeleteAsync("items/1")).ResponseCode);

                // With null, the content is written to a file in the environment's temp folder and
                // its path is returned.
                var file = await (await client.GetAsync("file")).Content.WriteToFileAsync(null);
                Assert.Equal(api.Environment.TempDir, Path.GetDirectoryName(file));
                Assert.Equal("file body", File.ReadAllText(file));

                // Error paths: a relative URL needs a base URL, and a 404 answer throws.
                using var unbased = api.CreateHttpClient(null);
                await Assert.ThrowsAsync<Exception>(() => unbased.GetAsync("items"));
                // This request reaches the server, so it is the last GET in the recorded list,
                // whereas the unbased request above never does.
                await Assert.ThrowsAsync<WebException>(() => client.GetAsync("missing"));
                return 0;
            });
            // Stopping ends the serve loop, and awaiting the task makes sure every request has
            // been recorded before the queue is read.
            listener.Stop();
            await server;

            var requests = received.ToArray();
            // Seven requests: the file download and the 404 account for the last two GETs, and the
            // request without a base URL is absent.
            Assert.Equal(new[] { "GET", "POST", "PUT", "HEAD", "DELETE", "GET", "GET" }, requests.Select(r => r.Method));
            // Only the first request goes without a cookie; every later one, the 404 included,
            // sends sid=abc back, so the client keeps cookies between requests.
            Assert.Null(requests[0].Cookie);
            Assert.All(requests.Skip(1), r => Assert.Contains("sid=abc", r.Cookie));
            Assert.Equal(("/api/items", "application/json"), (requests[1].Path, requests[1].ContentType));
            Assert.Equal(1, (int)JObject.Parse(requests[1].Body)["n"]);
            var upload = requests[2].Body;
            Assert.StartsWith("multipart/form-data; boundary=", requests[2].ContentType);
            Assert.Contains("name=\"title\"\r\n\r\nReport", upload);
            // A file part carries its file name and content type in its headers, followed by a
            // blank line and the raw text.
            Assert.Contains("name=\"doc\"; filename=\"a.txt\"\r\nContent-Type: text/plain\r\n\r\ntext part\r\n", upload);
            // Each request writes a message through the logger, which ends up in @messages.log.
            Assert.Contains("Executing HTTP GET request.", env.ReadOutput("@messages.log"));
        }
    }
}
