/*
 * Runs X2Program end to end against temporary environment folders laid out by TestEnvironment. The
 * tests cover argument parsing and hooks, exit codes on failure, the hosted greeting, typed
 * inputs, blob lookup, numbered outputs, file outputs with detected content types, temp files and
 * logs. Most of them write input files under .in, run a main delegate through
 * TestEnvironment.RunAsync, and then read the .metadata and .content files the run wrote under
 * .out.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORBEVIA.Pro.X2.Core.Tests
{
    public class ProgramTests
    {
        [Fact]
        public async Task Run_ParsesArguments_RunsHooks_AndHandlesFailures()
        {
            using var env = new TestEnvironment();
            var calls = new List<string>();
            // The context is a semicolon-separated list: a:1 gives "1", the quoted 'b' and "x"
            // lose their quotes, c with no colon gives null, and d: gives an empty string.
            var options = new X2Options(new[] { "--env=" + env.Root, "--program=calc", "--context=a:1;'b':\"x\";c;d:" })
            {
                BeforeInit = p => { calls.Add("init"); return Task.CompletedTask; },
                BeforeExit = p => { calls.Add("exit"); return Task.CompletedTask; },
            };
            var program = new X2Program(options, async api => { calls.Add("main"); return 7; });

            Assert.Equal(7, await program.RunAsync());
            // The hooks wrap main: BeforeInit runs first and BeforeExit last.
            Assert.Equal(new[] { "init", "main", "exit" }, calls);
            Assert.Equal(7, program.ExitCode);
            Assert.Equal("calc", program.ProgramName);
            Assert.Equal("1", program.CallerContextAttrs["a"]);
            // The key was written as 'b' but is found as "B", so attribute lookup ignores case.
            Assert.Equal("x", program.CallerContextAttrs["B"]);
            Assert.Null(program.CallerContextAttrs["c"]);
            Assert.Equal("", program.CallerContextAttrs["d"]);

            // An exception from main gives -9999 and an @error output.
            var failing = new X2Program(new[] { "--env=" + env.Root }, api => throw new InvalidOperationException("boom"));
            // When the exception may not leave the program, the run returns -9999, keeps the
            // exception, and writes it as an @error output of type Object.
            Assert.Equal(-9999, await failing.RunAsync());
            Assert.IsType<InvalidOperationException>(failing.UnhandledException);
            Assert.Equal("Object", (string)env.ReadOutputMetadata("@error.0000")["ValueType"]);
            Assert.Contains("boom", env.ReadOutput("@error.0000.content"));

            // Allowed to leave the program, it is rethrown and BeforeExit is skipped.
            var exitRan = false;
            var leaving = new X2Program(
                new X2Options(new[] { "--env=" + env.Root }) { AllowUnhandledExceptionToLeaveProgram = true, BeforeExit = p => { exitRan = true; return Task.CompletedTask; } },
                api => throw new InvalidOperationException("boom"));
            // With AllowUnhandledExceptionToLeaveProgram set, the exception reaches the caller,
            // yet ExitCode is still set to -9999.
            await Assert.ThrowsAsync<InvalidOperationException>(() => leaving.RunAsync());
            Assert.Equal(-9999, leaving.ExitCode);
            Assert.False(exitRan);

            // A missing environment folder stops the run before main.
            var mainRan = false;
            var missing = new X2Program(new[] { "--env=" + Path.Combine(env.Root, "none") }, async api => { mainRan = true; return 0; });
            // -2 is the exit code for an environment folder that does not exist.
            Assert.Equal(-2, await missing.RunAsync());
            Assert.False(mainRan);

            // CleanUp removes the working folders, and the root once it is empty.
            var cleaning = new X2Program(new X2Options(new[] { "--env=" + env.Root }) { CleanUp = true }, async api => { api.GetTempFileName(); return 0; });
            // GetTempFileName creates the .temp folder, so this run leaves more than .in behind,
            // and all of it is gone afterwards.
            Assert.Equal(0, await cleaning.RunAsync());
            Assert.False(Directory.Exists(env.Root));
        }

        [Fact]
        public async Task Hello_InHostedMode_GreetsWithoutRunningMain()
        {
            var mainRan = false;
            var console = new StringWriter();
            // Console output is captured to read the greeting and is restored in finally so that
            // later tests write to the real console.
            var previous = Console.Out;
            Console.SetOut(console);
            try
            {
                // No --env is given; with --hello and --hosted the program prints a greeting and
                // returns 0 without calling main.
                var program = new X2Program(new[] { "--hello=Bob", "--hosted" }, async api => { mainRan = true; return 1; });
                Assert.Equal(0, await program.RunAsync());
            }
            finally
            {
                Console.SetOut(previous);
            }
            Assert.Contains("Hello from TORBEVIA.PRO X2 program, Bob!", console.ToString());
            Assert.False(mainRan);
        }

        [Fact]
        public async Task Inputs_AreListedAndReadAsTypedValues()
        {
            using var env = new TestEnvironment();
            var id = Guid.NewGuid();
            // Each AddInput writes a key.index.metadata and a key.index.content file into .in.
            env.AddInput("count", "Integer", "42");
            env.AddInput("price", "Decimal", "12.50");
            env.AddInput("flag", "Boolean", "true");
            env.AddInput("when", "Timestamp", "2026-01-02T03:04:05Z");
            env.AddInput("span", "Duration", "1.02:03:04");
            env.AddInput("id", "Guid", id.ToString());
            env.AddInput("obj", "Object", "{\"a\":1}");
            env.AddInput("list", "Array", "[1,2]");
            env.AddInput("text", "String", "  first  ");
            // Index 1 writes text.0001, a second value under the same key.
            env.AddInput("text", "String", "second", index: 1);
            env.AddInput("doc", "File", "file body", contentType: "text/plain", name: "doc.txt");
            // The last three inputs set up the error cases: empty content, text that is not an
            // integer, and an unknown value type.
            env.AddInput("empty", "String", "");
            env.AddInput("bad", "Integer", "abc");
            env.AddInput("odd", "Color", "red");

            await env.RunAsync(async api =>
            {
                // A key with several values, such as "text", is listed once; the order is not
                // relied on, so the keys are sorted first.
                Assert.Equal(
                    new[] { "bad", "count", "doc", "empty", "flag", "id", "list", "obj", "odd", "price", "span", "text", "when" },
                    api.GetInputKeys().OrderBy(k => k));
                Assert.Equal(2, api.GetValueCount("text"));
                var doc = api.GetValueMetadata("doc", true);
                Assert.Equal((X2DataType.File, "text/plain", "doc.txt"), (doc.DataType, doc.ContentType, doc.Name));

                Assert.Equal(42, api.GetValue<int>("count", true));
                Assert.Equal(12.50m, api.GetValue<decimal>("price", true));
                Assert.True(api.GetValue<bool>("flag", true));
                var when = api.GetValue<DateTime>("when", true);
                // A Timestamp comes back with DateTimeKind.Utc.
                Assert.Equal((new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), DateTimeKind.Utc), (when, when.Kind));
                // "1.02:03:04" reads as days.hours:minutes:seconds.
                Assert.Equal(new TimeSpan(1, 2, 3, 4), api.GetValue<TimeSpan>("span", true));
                Assert.Equal(id, api.GetValue<Guid>("id", true));
                Assert.Equal(1, (int)api.GetValue<JObject>("obj", true)["a"]);
                Assert.Equal(2, api.GetValue<JArray>("list", true).Count);
                // The surrounding spaces of "  first  " are removed when it is read as a string.
                Assert.Equal("first", api.GetValue<string>("text", true));
                Assert.Equal("second", api.GetValue<string>("text", true, 1));
                Assert.Equal("file body", api.GetValue<string>("doc", true));
                // A File input can be read as its text or as a Stream; the reader disposes the
                // stream.
                using (var reader = new StreamReader(api.GetValue<Stream>("doc", true)))
                    Assert.Equal("file body", reader.ReadToEnd());

                // Missing or empty values: null when optional, an error when required.
                Assert.Equal("", api.GetValue<string>("empty", false));
                Assert.Null(api.GetValue<string>("missing", false));
                // Empty content counts as missing when the value is required.
                Assert.Throws<X2Exception>(() => api.GetValue<string>("empty", true));
                Assert.Throws<X2Exception>(() => api.GetValueMetadata("missing", true));
                // ValueSource is the key of the input that failed to convert.
                var conversion = Assert.Throws<X2ValueConversionException>(() => api.GetValue<int>("bad", true));
                Assert.Equal("bad", conversion.ValueSource);
                // An Integer input is not converted to bool.
                Assert.Throws<X2ValueConversionException>(() => api.GetValue<bool>("count", true));
                // An unknown value type throws a spec violation even for an optional read.
                Assert.Throws<X2SpecViolationException>(() => api.GetValue<string>("odd", false));

                // A stray content file with no metadata beside it makes key listing throw a spec
                // violation rather than skip the file.
                File.WriteAllText(Path.Combine(env.InputDir, "bad.name.0000.content"), "");
                Assert.Throws<X2SpecViolationException>(() => api.GetInputKeys());
                return 0;
            });
        }

        [Fact]
        public async Task Blobs_AreFoundByIdOrFileUri()
        {
            using var env = new TestEnvironment();
            var id = Guid.NewGuid().ToString("D");
            // Blob files are named @blob-{id}.0000 with the usual metadata and content suffixes.
            File.WriteAllText(Path.Combine(env.InputDir, $"@blob-{id}.0000.metadata"), "{\"ValueType\":\"File\",\"ContentType\":\"text/plain\",\"Name\":\"a.txt\"}");
            File.WriteAllText(Path.Combine(env.InputDir, $"@blob-{id}.0000.content"), "blob body");

            await env.RunAsync(async api =>
            {
                // Blobs are listed by id and are not among the input keys.
                Assert.Equal(new[] { id }, api.GetBlobIds());
                Assert.Empty(api.GetInputKeys());
                // A reference may be a File/{id}/name path with a query or a bare id in upper
                // case; both find the same blob.
                var metadata = api.GetReferencedBlobMetadata($"File/{id}/a.txt?v=1", true);
                Assert.Equal((X2DataType.File, "a.txt"), (metadata.DataType, metadata.Name));
                Assert.Equal("blob body", File.ReadAllText(api.GetReferencedBlobFile(id.ToUpperInvariant(), true)));

                var other = Guid.NewGuid().ToString();
                // An unknown id gives null when the blob is not required.
                Assert.Null(api.GetReferencedBlobMetadata(other, false));
                Assert.Null(api.GetReferencedBlobFile("File/" + other, false));
                Assert.Throws<X2Exception>(() => api.GetReferencedBlobMetadata(other, true));
                Assert.Throws<X2Exception>(() => api.GetReferencedBlobFile(other, true));
                // A reference that holds no GUID throws even when not required.
                Assert.Throws<X2Exception>(() => api.GetReferencedBlobFile("File/not-a-guid", false));
                return 0;
            });
        }

        [Fact]
        public async Task Outputs_AreNumberedAndTyped()
        {
            using var env = new TestEnvironment();
            var id = Guid.NewGuid();

            await env.RunAsync(async api =>
            {
                // An output without a key is written as @result and is the one GetOutputCount()
                // counts.
                api.AddOutput("plain");
                api.AddOutput(5, "value");
                api.AddOutput(2.5m, "value");
                api.AddOutput(true, "value");
                api.AddOutput(new DateTime(2000, 1, 2, 3, 4, 5, DateTimeKind.Utc), "value");
                api.AddOutput(TimeSpan.FromMinutes(90), "value");
                api.AddOutput(id, "value");
                api.AddOutput(new List<int> { 1, 2 }, "value");
                api.AddOutput(new Dictionary<string, object> { { "a", 1 } }, "value");
                // A null value is written with type Null and empty content.
                api.AddOutput(null, "value");
                api.AddOutput(new JValue(7L), "value");
                api.AddOutput(new JValue(5000000000L), "value");

                // The key "1a" is rejected, and the failed call adds nothing: "value" still counts
                // 11.
                Assert.Throws<X2Exception>(() => api.AddOutput(1, "1a"));
                Assert.Equal(11, api.GetOutputCount("value"));
                Assert.Equal(1, api.GetOutputCount());
                // "*" counts outputs under every key, here 11 + 1 = 12.
                Assert.Equal(12, api.GetOutputCount("*"));
                return 0;
            });

            Assert.Equal("String", (string)env.ReadOutputMetadata("@result.0000")["ValueType"]);
            Assert.Equal("plain", env.ReadOutput("@result.0000.content"));
            var expected = new[]
            {
                ("Integer", "5"), ("Decimal", "2.5"), ("Boolean", "True"), ("Timestamp", "2000-01-02T03:04:05.0000000Z"),
                ("Duration", "0:01:30:00.0000000"), ("Guid", id.ToString()), ("Array", "[1,2]"), ("Object", "{\"a\":1}"),
                ("Null", ""), ("Integer", "7"), ("Integer", "5000000000"),
            };
            for (var i = 0; i < expected.Length; i++)
            {
                // File names carry a four-digit index, value.0000 to value.0010.
                var output = $"value.{i:0000}";
                Assert.Equal(expected[i], ((string)env.ReadOutputMetadata(output)["ValueType"], env.ReadOutput(output + ".content")));
            }
        }

        [Fact]
        public async Task FileOutputs_GetNameAndContentType()
        {
            using var env = new TestEnvironment();
            // The PNG signature followed by two extra bytes.
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0 };

            await env.RunAsync(async api =>
            {
                var note = Path.Combine(api.Environment.TempDir, "note.txt");
                File.WriteAllText(note, "hello");
                // With null options, the name is the file name and the type comes from the .txt
                // extension.
                api.AddFileOutput(note, null, "files");
                var report = Path.Combine(api.Environment.TempDir, "report.unknown");
                File.WriteAllText(report, "%PDF-1.7 body");
                // The extension is unknown, but the content starts with "%PDF-", so its leading
                // bytes give application/pdf.
                api.AddFileOutput(report, null, "files");
                // A stream passed to AddOutput becomes a File output named Unnamed-<32 hex
                // digits>.dat, typed from its PNG bytes.
                api.AddOutput(new MemoryStream(png), "files");
                // Bytes that match no signature fall back to application/octet-stream.
                api.AddFileOutput(new MemoryStream(new byte[] { 1, 2, 3, 4 }), null, "files");
                // Explicit options take precedence over detection, even for PNG bytes.
                api.AddFileOutput(new MemoryStream(png), new X2OutputFileOptions { ShortName = "pic.bin", ContentType = "image/x-test" }, "files");
                return 0;
            });

            (string, string) Metadata(int index)
            {
                var m = env.ReadOutputMetadata($"files.{index:0000}");
                Assert.Equal("File", (string)m["ValueType"]);
                return ((string)m["ContentType"], (string)m["Name"]);
            }
            Assert.Equal(("text/plain", "note.txt"), Metadata(0));
            Assert.Equal("hello", env.ReadOutput("files.0000.content"));
            Assert.Equal(("application/pdf", "report.unknown"), Metadata(1));
            var (pngType, pngName) = Metadata(2);
            Assert.Equal("image/png", pngType);
            Assert.Matches("^Unnamed-[0-9a-f]{32}\\.dat$", pngName);
            // The stream content is copied to the output byte for byte.
            Assert.Equal(png, File.ReadAllBytes(Path.Combine(env.OutputDir, "files.0002.content")));
            Assert.Equal("application/octet-stream", Metadata(3).Item1);
            Assert.Equal(("image/x-test", "pic.bin"), Metadata(4));
        }

        [Fact]
        public async Task TempFilesAndLogs_AreWrittenToTheEnvironment()
        {
            using var env = new TestEnvironment();

            await env.RunAsync(async api =>
            {
                var temp = api.GetTempFileName();
                Assert.True(File.Exists(temp));
                // Temp files are created, not just named, in the .temp folder under the root.
                Assert.Equal(Path.Combine(env.Root, ".temp"), Path.GetDirectoryName(temp));

                api.Logger.LogError("bad thing");
                // An exception is logged with its inner messages chained as "outer <- inner" after
                // an EXCEPTION: marker.
                api.Logger.LogError(new Exception("outer", new Exception("inner")));
                api.Logger.LogWarning("careful");
                api.Logger.LogInfo("note", new Dictionary<string, object> { { "k", 1 } });
                // Whitespace-only messages are not logged, so each log holds one entry and
                // splitting on "-----" gives 2 pieces.
                api.Logger.LogInfo("  ");
                api.Logger.LogWarning(" ", null, null);
                return 0;
            });

            var errors = env.ReadOutput("@errors.log");
            Assert.Contains("bad thing", errors);
            Assert.Contains("outer <- inner", errors);
            Assert.Contains("EXCEPTION:", errors);
            var warnings = env.ReadOutput("@warnings.log");
            Assert.Contains("careful", warnings);
            Assert.Equal(2, warnings.Split("-----").Length);
            var messages = env.ReadOutput("@messages.log");
            Assert.Contains("note", messages);
            // Extra data given with a message is written as JSON beside it.
            Assert.Contains("\"k\": 1", messages);
            Assert.Equal(2, messages.Split("-----").Length);
        }
    }
}
