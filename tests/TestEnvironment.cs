using Newtonsoft.Json.Linq;

namespace TORBEVIA.Pro.X2.Core.Tests
{
    /// <summary>
    /// A fresh environment folder whose inputs a test lays out as a host would.
    /// </summary>
    internal sealed class TestEnvironment : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "x2-test-" + Guid.NewGuid().ToString("N"));
        public string InputDir => Path.Combine(Root, ".in");
        public string OutputDir => Path.Combine(Root, ".out");

        public TestEnvironment()
        {
            Directory.CreateDirectory(InputDir);
        }

        public void AddInput(string key, string valueType, string content, int index = 0, string contentType = null, string name = null)
        {
            var metadata = new JObject { { "ValueType", valueType } };
            if (contentType != null)
                metadata.Add("ContentType", contentType);
            if (name != null)
                metadata.Add("Name", name);
            File.WriteAllText(Path.Combine(InputDir, $"{key}.{index:0000}.metadata"), metadata.ToString());
            File.WriteAllText(Path.Combine(InputDir, $"{key}.{index:0000}.content"), content);
        }

        /// <summary>
        /// Runs main as a program started with --env; a failed assertion inside main leaves the
        /// program and fails the test.
        /// </summary>
        public Task<int> RunAsync(X2MainMethod<X2Program> main, params string[] args)
        {
            var options = new X2Options(args.Prepend("--env=" + Root).ToArray()) { AllowUnhandledExceptionToLeaveProgram = true };
            return new X2Program(options, main).RunAsync();
        }

        public string ReadOutput(string fileName) => File.ReadAllText(Path.Combine(OutputDir, fileName));

        public JObject ReadOutputMetadata(string output) => JObject.Parse(ReadOutput(output + ".metadata"));

        public void Dispose()
        {
            if (Directory.Exists(Root))
                Directory.Delete(Root, recursive: true);
        }
    }
}
