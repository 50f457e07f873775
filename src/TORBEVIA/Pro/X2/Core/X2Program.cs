using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;



namespace TORBEVIA.Pro.X2.Core
{
    /// <summary>
    /// Major class for the TORBEVIA.PRO X2 program runtime

    /// </summary>

    public class X2Program
    {
        private readonly X2Options _options;
        private readonly X2MainMethod<X2Program> _main;

        /// <summary>
        /// Gets the current program instance (AppDomain singleton)

        /// </summary>

        public static X2Program Current { get; private set; }

        /// <summary>
        /// Construct a new X2 program instance
        /// </summary>
        /// <param name="args">The command-line arguments that were passed to the program.</param>
        /// <param name="main">A func/lambda function which implements the core X2 program logic; may not be null.</param>

        public X2Program(string[] args, X2MainMethod<X2Program> main)
            : this (new X2Options(args), main)
        {
        }

        private readonly object _lock = new object();

        /// <summary>
        /// Constructs a new X2 program instance.
        /// </summary>
        /// <param name="options">Program options; may not be null.</param>
        /// <param name="main">A func/lambda function which implements the core X2 program logic; may not be null.</param>

        public X2Program(X2Options options, X2MainMethod<X2Program> main)
        {
            if (main == null || options == null)
                throw new X2Exception("Incomplete X2 program.");
            _options = options;
            _main = main;
            Id = Guid.NewGuid().ToString("D");
            StartedUtc = DateTime.UtcNow;
            Logger = new X2Logger(this);
        }

        /// <summary>
        /// The program UUID, unique for each program execution.
        /// </summary>

        public string Id { get; }

        /// <summary>
        /// The UTC timestamp of program start time.

        /// </summary>

        public DateTime StartedUtc { get; }

        /// <summary>
        /// The UTC timestamp of program end time; null if the program is still running.

        /// </summary>

        public DateTime? EndedUtc { get; internal set; }

        /// <summary>
        /// The program exit code; a null value indicates that the program is still running.
        /// </summary>

        public int? ExitCode { get; internal set; }
        
        /// <summary>
        /// The program's unhandled exception, if any.  Unhandled exceptions are captured so we can handle execution cleanup, but then they are rethrown.
        /// </summary>

        public Exception UnhandledException { get; internal set; }

        /// <summary>
        /// The name of the program is read from <see cref="X2Options.ProgramName"/> and/or <b>--program</b> command-line options.
        /// </summary>

        public string ProgramName { get; private set; }

        /// <summary>
        /// The caller context attributes are read from <see cref="X2Options.CallerContextAttrs"/> and/or <b>--context</b> command-line options.
        /// </summary>

        public IReadOnlyDictionary<string, string> CallerContextAttrs { get; private set; }

        /// <summary>
        /// The program environment information; a null value indicates that the executing program is running in sandbox mode.
        /// </summary>

        public X2Environment Environment { get; private set; }

        /// <summary>
        /// Gets the stdout/stderr logger for the program.

        /// </summary>

        public X2Logger Logger { get; }

        /// <summary>
        /// Execute the core program logic asynchronously.
        /// </summary>
        /// <exception cref="X2Exception">
        /// Could be many possible kinds of exceptions of type <see cref="X2Exception"/>.
        /// Exceptions are always rethrown to the calling runtime.
        /// Use global event handler events on <see cref="AppDomain.CurrentDomain"/> to inspect unhandled exceptions at this point.
        /// </exception>
        /// <returns>The program exit code (if program exited normally by returning an exit code, or 0 for normal return.)</returns>

        public async Task<int> RunAsync()
        {
            var skipBeforeExit = false;

            // Current is set before Initialize so code run during start-up can reach this
            // instance, and the finally block always clears it, so it is non-null only while
            // RunAsync is running.
            Current = this;
            try
            {
                // Initialize returns a value only when the program must stop before main runs: 0
                // after a hello message in hosted mode, or -2 when no existing environment folder
                // was found.
                var exitCode = Initialize(this._options);
                if (exitCode.HasValue)
                {
                    EndedUtc = DateTime.UtcNow;
                    ExitCode = exitCode;
                    return exitCode.Value;
                }

                // make sure we do all output in invariant culture; never allow thread culture (state captured previously) to muck up the output
                CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;

                if (_options.BeforeInit != null)
                    await this._options.BeforeInit(this);
                // ConfigureAwait(false) lets the rest of this method continue on a thread-pool
                // thread; the culture was already set on this async flow before the await.
                var result = await this._main(this).ConfigureAwait(false);
                EndedUtc = DateTime.UtcNow;
                ExitCode = result;
                return result;
            }
            catch (Exception e)
            {
                // The error is written as an "@error" output only when the folders were set up;
                // any failure while writing it is swallowed so that the original exception is the
                // one that gets recorded and maybe rethrown.
                if (this.Environment != null)
                {
                    try
                    {
                        this.AddOutput(e);
                    }
                    catch
                    {
                        // just bury/gulp it at this point
                    }
                }
                // -9999 is the exit code for any unhandled exception, whether it is rethrown or
                // returned.
                ExitCode = -9999;
                EndedUtc = DateTime.UtcNow;
                UnhandledException = e;
                if (this._options.AllowUnhandledExceptionToLeaveProgram)
                {
                    // With the exception being rethrown, BeforeExit is skipped and only the
                    // cleanup in the finally block runs.
                    skipBeforeExit = true;
                    throw;
                }
                return -9999;
            }
            finally
            {
                try
                {
                    if (_options.BeforeExit != null && !skipBeforeExit)
                        await this._options.BeforeExit(this);
                }
                finally
                {
                    Current = null;

                    // Cleanup runs in the inner finally, so it also happens when BeforeExit throws
                    // or when the unhandled exception is rethrown; Current is cleared first so
                    // that no other code sees this instance as active during cleanup.
                    if (_options.CleanUp && Environment != null && Directory.Exists(Environment.RootDir))
                    {
                        if (Directory.Exists(Environment.InputDir))
                            Directory.Delete(Environment.InputDir, recursive: true);
                        if (Directory.Exists(Environment.TempDir))
                            Directory.Delete(Environment.TempDir, recursive: true);
                        if (Directory.Exists(Environment.OutputDir))
                            Directory.Delete(Environment.OutputDir, recursive: true);
                        // The root folder is removed only when nothing at all is left under it
                        // after the three working folders are gone, so files placed there by the
                        // host or the program are kept.
                        if (!Directory.EnumerateFileSystemEntries(Environment.RootDir, "*", SearchOption.AllDirectories).Any())
                            Directory.Delete(Environment.RootDir);
                    }                    
                }
            }
        }

        /// <summary>
        /// Initialize program execution state.  Caller responsibility is to call Program.Current to
        /// access the program instance that is returned.
        /// </summary>
        /// <returns>An optional exit code to return from the program.</returns>

        protected virtual int? Initialize(X2Options options)
        {
            // When the environment is already set this does nothing, so a second RunAsync on the
            // same instance keeps the existing folders and the options read the first time.
            if (Environment != null)
                return null;

            var envDir = options.EnvironmentDir.NullIfEmptyOrWhiteSpaceElseTrim();            
            var programName = options.ProgramName.NullIfEmptyOrWhiteSpaceElseTrim();
            var callerContextAttrs = options.CallerContextAttrs.NullIfEmptyOrWhiteSpaceElseTrim();
            var hostedMode = false;
            string helloMessage = null;

            if (options.Arguments != null)
            {
                foreach (var s in options.Arguments)
                {
                    if (s == null)
                        continue;
                    // Values from options win over the command line, and for a repeated
                    // command-line flag the first usable value wins because the variable is
                    // non-null after that.
                    if (envDir != null)
                    {
                        // value passed in environment (program options), so ignore command-line value even if cmd-line value exists.
                    }
                    else if (s.StartsWith("--env", StringComparison.OrdinalIgnoreCase) || s.StartsWith("/env", StringComparison.OrdinalIgnoreCase))
                    {
                        int pos;
                        // The '=' must come after the flag and must not be the last character, so
                        // "--env=" and a bare "--env" are ignored; note that StartsWith also
                        // matches longer flags such as "--environment=x".
                        if ((pos = s.IndexOf('=')) > 0 && pos < s.Length - 1)
                        {
                            var ed = s.Substring(pos + 1).Trim();
                            if (!String.IsNullOrEmpty(ed))
                                envDir = ed;
                        }
                    }

                    if (programName != null)
                    {
                        // value passed in environment (program options), so ignore command-line value even if cmd-line value exists.
                    }
                    else if (s.StartsWith("--program", StringComparison.OrdinalIgnoreCase) || s.StartsWith("/program", StringComparison.OrdinalIgnoreCase))
                    {
                        int pos;
                        if ((pos = s.IndexOf('=')) > 0 && pos < s.Length - 1)
                        {
                            programName = s.Substring(pos + 1).Trim();
                        }
                    }

                    if (callerContextAttrs != null)
                    {
                        // value passed in environment (program options), so ignore command-line value even if cmd-line value exists.
                    }
                    else if (s.StartsWith("--context", StringComparison.OrdinalIgnoreCase) || s.StartsWith("/context", StringComparison.OrdinalIgnoreCase))
                    {
                        int pos;
                        if ((pos = s.IndexOf('=')) > 0 && pos < s.Length - 1)
                        {
                            callerContextAttrs = s.Substring(pos + 1).Trim();
                        }
                    }

                    // Every argument is checked for hosted and hello as well, apart from the three
                    // value options above, so one argument can set a value and is also tested
                    // here.
                    if (s.Equals("--hosted", StringComparison.OrdinalIgnoreCase) || s.Equals("/hosted", StringComparison.OrdinalIgnoreCase))
                    {
                        hostedMode = true;
                    }
                    else if (s.StartsWith("--hello", StringComparison.OrdinalIgnoreCase) || s.StartsWith("/hello", StringComparison.OrdinalIgnoreCase))
                    {
                        string hello = null;
                        int pos;
                        if ((pos = s.IndexOf('=')) > 0 && pos < s.Length - 1)
                        {
                            hello = s.Substring(pos + 1).NullIfEmptyOrWhiteSpaceElseTrim();
                        }
                        // "--hello" without a value, or with only whitespace after '=', greets
                        // "World".
                        if (hello == null)
                        {
                            hello = "World";
                        }
                        helloMessage = hello;
                    }
                    else
                    {
                        // ignore unknown options
                    }
                }
            }

            if (!String.IsNullOrEmpty(helloMessage))
            {
                Console.WriteLine($"Hello from TORBEVIA.PRO X2 program, {helloMessage}!");
                // Do not exit the process in hosted mode
                if (!hostedMode)
                {
                    if (System.Environment.UserInteractive)
                    {
                        Console.WriteLine();
                        Console.WriteLine("Press any key to exit...");
                        Console.ReadKey(intercept: true);
                    }
                    // Outside hosted mode the process ends here with exit code 0, so the finally
                    // blocks in RunAsync do not run; only in hosted mode does the code reach the
                    // return below.
                    System.Environment.Exit(0);
                }
                return 0;
            }

            if (!String.IsNullOrEmpty(envDir))
            {
                var path = envDir;
                // A relative env path is taken from the current directory and made absolute, so
                // later Directory.Exists checks and cleanup use a fixed path.
                if (!Path.IsPathRooted(path))
                    path = Path.Combine(System.Environment.CurrentDirectory, path);
                path = Path.GetFullPath(path);

                // A missing environment folder is never created; Environment then stays null and
                // Initialize returns -2 further down.
                if (Directory.Exists(path))
                {
                    var env = new X2Environment()
                    {
                        RootDir = path,
                        InputDir = Path.Combine(path, ".in"),
                        TempDir = Path.Combine(path, ".temp"),
                        OutputDir = Path.Combine(path, ".out")
                    };

                    // Input is kept if it already exists, since the host supplies it, while temp
                    // and output are always cleared and made again, so each run starts with empty
                    // working folders.
                    if (!Directory.Exists(env.InputDir))
                        Directory.CreateDirectory(env.InputDir);

                    if (Directory.Exists(env.TempDir))
                        Directory.Delete(env.TempDir, recursive: true);
                    if (Directory.Exists(env.OutputDir))
                        Directory.Delete(env.OutputDir, recursive: true);

                    Directory.CreateDirectory(env.TempDir);
                    Directory.CreateDirectory(env.OutputDir);

                    Environment = env;
                }
            }

            if (!String.IsNullOrEmpty(programName))
            {
                ProgramName = programName;
            }

            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (!String.IsNullOrEmpty(callerContextAttrs))
            {
                // The context string is a ';'-separated list of key:value pairs, split at the
                // first ':'; for example "a:1;'b':\"x\";c" gives a="1", b="x" and c=null, and "d:"
                // gives d="". Later duplicate keys replace earlier ones, ignoring case.
                var kvps = callerContextAttrs.Split(new char[] { ';' });
                foreach (var kvp in kvps)
                {
                    var k = kvp;
                    string v = null;

                    int p;
                    // A ':' at position 0 does not count as a separator, so ":x" becomes the key
                    // ":x" with a null value.
                    if ((p = kvp.IndexOf(':')) > 0)
                    {
                        k = kvp.Substring(0, p).Trim();
                        v = p < kvp.Length - 1 ? kvp.Substring(p + 1).Trim() : String.Empty;
                    }

                    k = k.Trim(new char[] { '"', '\'' });
                    v = v?.Trim(new char[] { '"', '\'' });

                    dict[k] = v;
                }
            }

            CallerContextAttrs = new ReadOnlyDictionary<string, string>(dict);

            // Caller context is set even on this path, but no environment means there are no
            // folders to read or write, so the run stops with -2.
            if (Environment == null)
            {
                return -2;
            }

            return null;
        }

        internal void EnsureInitialized()
        {
            if (Environment == null)
                throw new X2Exception("Program environment is not initialized.");
        }

        /// <summary>
        /// Returns a file name that can be used as a temporary file.  When <see cref="RunAsync"/> completes, any temporary files are cleaned up.

        /// </summary>
        /// <returns>A valid tempfile path.</returns>

        public string GetTempFileName()
        {
            EnsureInitialized();
            // The name is the UTC seconds and microseconds followed by a new GUID, e.g. "05123456"
            // plus 32 hex digits; creating the file right away claims the name. These files sit in
            // TempDir, which is removed at cleanup when CleanUp is on.
            var fn = Path.Combine(Environment.TempDir, $"{DateTime.UtcNow:ssffffff}{Guid.NewGuid():N}.tmp");
            File.Create(fn).Dispose();
            return fn;
        }

        /// <summary>
        /// Returns all unique input keys, ordered to match the ordinal param position.
        /// </summary>        
        /// <returns>Array of input names.</returns>
        ///       
        /// <exception cref="X2Exception">Program environment is not initialized or the environment does not exist.</exception>

        public string[] GetInputKeys()
        {
            EnsureInitialized();
            var dinput = Environment.InputDir;
            if (String.IsNullOrEmpty(dinput) || !Directory.Exists(dinput))
                throw new X2Exception("Environment input location is not defined or does not exist.");

            var hash = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in Directory.EnumerateFiles(dinput, "*", SearchOption.TopDirectoryOnly))
            {
                var fn = Path.GetFileName(s);
                // Files that start with "@" are BLOB or reserved entries and are not input keys.
                if (fn.StartsWith("@", StringComparison.Ordinal))
                {
                    continue;
                }

                // An input file name must be exactly key.index.kind; a key that contains '.'
                // therefore gives more than three parts and is rejected.
                var split = fn.Split('.');
                if (split.Length != 3)
                    throw new X2SpecViolationException("Invalid input name: " + fn);
                // The index must parse as an integer from 0 to 9999; because of the int parse, "5"
                // and "0005" both pass here, while the lookups elsewhere only match the four-digit
                // form.
                if (!(int.TryParse(split[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var o) && o >= 0) || o > 9999)
                    throw new X2SpecViolationException("Invalid input name: " + fn);
                switch (split[2].ToLowerInvariant())
                {
                    case "content":
                    case "metadata":
                        break;
                    default:
                        throw new X2SpecViolationException("Invalid input name: " + fn);
                }

                // Each key is added once whether it has content, metadata or both; the order comes
                // from the HashSet and is not sorted.
                hash.Add(split[0]);
            }

            return hash.ToArray();
        }


        /// <summary>
        /// Returns the highest index position for the specified input key.
        /// </summary>
        /// <param name="input">Input key</param>
        /// <returns>Highest index number.</returns>
        ///
        /// <exception cref="X2Exception">If input key is null/empty OR invalid format OR if program environment is not valid.</exception>
        /// <exception cref="X2SpecViolationException">Input metadata is not valid.</exception>
        public int GetValueCount(string input)
        {
            if (String.IsNullOrWhiteSpace(input))
                throw new X2Exception($"Invalid input key: '{input}'.");
            input = input.Trim();
            // "?" is rejected because the key is put into a search pattern below, where '?' is a
            // wildcard.
            if (input.StartsWith("@", StringComparison.Ordinal) || input.IndexOf('?') > -1)
            {
                throw new X2Exception($"Invalid input key: '{input}'.");
            }

            EnsureInitialized();
            var dinput = Environment.InputDir;
            if (String.IsNullOrEmpty(dinput) || !Directory.Exists(dinput))
                throw new X2Exception("Environment input location is not defined or does not exist.");

            // The four '?' characters match exactly four characters, so only the padded index form
            // is counted. This counts content files, so gaps in the numbering still add to the
            // count and the result is not the highest index.
            return Directory.EnumerateFiles(dinput, $"{input}.????.content", SearchOption.TopDirectoryOnly).Count(fn => !Path.GetFileName(fn).StartsWith("@"));
        }

        /// <summary>
        /// Returns the BLOB IDs in the environment.
        /// </summary>
        /// <returns>An array of BLOB IDs.</returns>
        ///
        /// <exception cref="X2Exception">Program environment is not initialized or the environment does not exist.</exception>
        /// <exception cref="X2SpecViolationException">Input BLOB metadata is invalid.</exception>

        public string[] GetBlobIds()
        {
            EnsureInitialized();
            var dinput = Environment.InputDir;
            if (String.IsNullOrEmpty(dinput) || !Directory.Exists(dinput))
                throw new X2Exception("Environment input location is not defined or does not exist.");

            var hash = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in Directory.EnumerateFiles(dinput, "@blob-*.0000.metadata", SearchOption.TopDirectoryOnly))
            {
                var fn = Path.GetFileName(s);

                var split = fn.Split('.');
                if (split.Length != 3)
                    throw new X2SpecViolationException("Invalid input BLOB metadata file: " + fn);
                // The search pattern guarantees the "@blob-" prefix, so the substring is safe; the
                // rest must be a GUID in the hyphenated "D" form.
                var strblobid = split[0].Substring("@blob-".Length);
                if (!Guid.TryParseExact(strblobid, "D", out var blobid))
                    throw new X2SpecViolationException("Invalid input BLOB metadata file: " + fn);
                if (split[1] != "0000")
                {
                    throw new X2SpecViolationException("Invalid input BLOB metadata file: " + fn);
                }
                switch (split[2].ToLowerInvariant())
                {
                    case "metadata":
                        break;
                    default:
                        throw new X2SpecViolationException("Invalid input BLOB metadata file: " + fn);
                }

                // ChangeExtension swaps only the final "metadata" part, giving
                // "@blob-<id>.0000.content".
                var fncontent = Path.Combine(dinput, Path.ChangeExtension(fn, "content"));
                if (!File.Exists(fncontent))
                {
                    throw new X2SpecViolationException("Missing input BLOB content file: " + fncontent);
                }

                // IDs are lower-cased so the returned values look the same as the GUIDs that are
                // formatted elsewhere.
                hash.Add(strblobid.ToLowerInvariant());
            }

            return hash.ToArray();
        }

        private X2InputValueMetadata InternalGetInputValueMetadata(string input, int index)
        {
            EnsureInitialized();
            var dinput = Environment.InputDir;
            if (String.IsNullOrEmpty(dinput) || !Directory.Exists(dinput))
                throw new X2Exception("Environment input location is not defined or does not exist.");

            // Indexes are limited to 0 through 9999 to fit the four-digit "0000" naming.
            if (index < 0 || index > 9999)
                throw new X2Exception("Index value index must be between 0 and 9999, inclusive.");

            var fnmeta = Path.Combine(dinput, $"{input}.{index:0000}.metadata");
            // A missing metadata or content file means the value is absent and null is returned;
            // it is not treated as an error.
            if (!File.Exists(fnmeta))
                return null;

            var fncontent = Path.Combine(dinput, $"{input}.{index:0000}.content");
            if (!File.Exists(fncontent))
                return null;

            try
            {
                JObject m;
                using (var fs = new FileStream(fnmeta, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var sr = new StreamReader(fs))
                using (var jr = new JsonTextReader(sr)
                {
                    DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.RoundtripKind,
                    FloatParseHandling = Newtonsoft.Json.FloatParseHandling.Decimal,
                    DateParseHandling = Newtonsoft.Json.DateParseHandling.None,
                    Culture = CultureInfo.InvariantCulture,
                })
                {
                    // Dates are not parsed and floats are read as decimal, so the metadata text
                    // reaches the properties below unchanged.
                    m = JObject.Load(jr);
                }

                // A missing or unknown ValueType makes Enum.Parse throw, and the catch below turns
                // that into a spec-violation exception.
                var dt = (X2DataType)Enum.Parse(typeof(X2DataType), (string)m["ValueType"], ignoreCase: true);
                string s = null;
                switch (dt)
                {
                    case X2DataType.Null:
                    case X2DataType.File:
                        break;
                    default:
                        // Null and File values leave NonFileContent null; every other type reads
                        // the whole content as trimmed UTF-8 text.
                        s = File.ReadAllText(fncontent, Encoding.UTF8).Trim();
                        break;
                }
                return new X2InputValueMetadata()
                {
                    Input = input,
                    Index = index,
                    DataType = dt,
                    ContentType = (string)m["ContentType"],
                    ContentFileName = fncontent,
                    NonFileContent = s,
                    Name = (string)m["Name"],
                };
            }
            catch (Exception e)
            {
                throw new X2SpecViolationException($"Invalid value metadata for input '{input}' at index {index}.", e);
            }
        }

        /// <summary>
        /// Gets the data type of an input if defined, otherwise, Null.
        /// </summary>
        /// <param name="input">Input key (aka "name", "parameter name", "data field name."</param>
        /// <param name="index">Index position.</param>
        /// <returns>Input value metadata if defined.</returns>
        /// <exception cref="X2Exception">
        /// If input key is null/empty, or invalid name format, if index position is less than 0 or greater than 9999, if program instance is not initialized, or
        /// if the required is specified and input is not defined.
        /// </exception>
        /// <exception cref="X2SpecViolationException">
        /// If input metadata is not valid JSON, or JSON data within metadata file is not an object, or does not specify required properties.
        /// </exception>

        public X2InputValueMetadata GetValueMetadata(string input, bool required = false, int index = 0)
        {
            var m = InternalGetInputValueMetadata(input, index);
            if (required)
            {
                // A value counts as missing when there is no metadata, when its type is Null, or
                // when a non-file value has empty content; a File value with zero bytes still
                // counts as present.
                if (m == null || m.DataType == X2DataType.Null || (m.DataType != X2DataType.File && String.IsNullOrEmpty(m.NonFileContent)))
                {
                    throw new X2Exception($"Program requires a non-empty value for input '{input}' at index {index}.");
                }
            }
            return m;
        }

        /// <summary>
        /// Gets an input value as an instance of the C# managed type specified by <typeparamref name="T"/>, using <see cref="X2TypeConverter"/>,
        /// within the bounds of the <see cref="X2TypeConverter.SupportedTypes"/> set of types.
        /// </summary>
        /// <typeparam name="T">A managed type from the supported types set.</typeparam>
        /// <param name="input">Name of input to retrieve.</param>
        /// <param name="required">True if a default value must be returned, throwing an exception is a missing or unconvertible value is present.</param>
        /// <param name="index">Index position value from 0 through 9999.</param>
        /// <returns>The parsed and typed input value.</returns>
        /// <exception cref="X2Exception">
        /// If input key is null/empty, or invalid name format, if index position is less than 0 or greater than 9999, if program instance is not initialized, or
        /// if the required is specified and input is not defined.
        /// </exception>
        /// <exception cref="X2SpecViolationException">
        /// If input metadata is not valid JSON, or JSON data within metadata file is not an object, or does not specify required properties.
        /// </exception>

        public T GetValue<T>(string input, bool required, int index = 0)
        {
            // Internal call does validation and all file read operations
            var m = this.InternalGetInputValueMetadata(input, index);

            var isnull = m == null || m.DataType == X2DataType.Null || (m.DataType != X2DataType.File && String.IsNullOrEmpty(m.NonFileContent));
            if (isnull)
            {
                if (required)
                {
                    throw new X2Exception($"Program requires a non-empty value for input '{input}' at index {index}.");
                }
                else if(typeof(T) == typeof(string))
                {
                    // For string, a missing value returns the text that was read, so an empty
                    // content file gives "" and a missing input gives null.
                    return (T)(object)m?.NonFileContent; // still have to convert null to for compiler
                }
                else
                {
                    return default(T);
                }
            }

            var content = m.NonFileContent;

            var ot = typeof(T);
            if (ot == typeof(string))
            {
                if (m.DataType == X2DataType.File)
                {
                    var fi = new FileInfo(m.ContentFileName);
                    // File content is read into a string only up to 65536 bytes; a larger file
                    // throws instead of loading into memory.
                    if (fi.Length > 65536)
                    {
                        throw new X2ValueConversionException(m.DataType, ot, "File content is larger than 64 kB and cannot be read into a string.", null)
                        {
                            ValueSourceType = "Input", 
                            ValueSource = input,
                            ValueIndexInList = index,
                        };
                    }
                    return (T)(object)File.ReadAllText(m.ContentFileName);
                }
                return (T)(object)content;
            }
            else if ((ot == typeof(Stream)) || (ot == typeof(FileStream)))
            {
                // The caller owns the returned stream and must dispose of it.
                return (T)(object)new FileStream(m.ContentFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            else
            {
                object typed;
                ExceptionDispatchInfo delayev;
                // With the third argument set to true, conversion problems are expected to be
                // thrown by the converter rather than returned through delayev.
                X2TypeConverter.TryConvert(content, ot, true, new X2TypeConverter.ValueSource("Input", m.Input, index), m.DataType, out typed, out delayev);
                return (T)typed;
            }
        }        

        /// <summary>
        /// Parses a TORBEVIA.PRO X2 BLOB URI of any supported form into a BLOB GUID useable with calls to <see cref="GetReferencedBlobMetadata(string, bool)"/>
        /// and <see cref="GetReferencedBlobFile(string, bool)"/>.
        /// </summary>
        /// <param name="uri">TORBEVIA.PRO X2 File URI (BLOB URI).</param>
        /// <exception cref="X2Exception">
        /// Thrown if the URI cannot be parsed.
        /// </exception>
        /// <returns>The GUID that identifies the BLOB.</returns>        

        private Guid GetBlobIdFromUri(string uri)
        {
            if (String.IsNullOrEmpty(uri))
            {
                throw new X2Exception("BLOB URI is required.");
            }

            var path = uri;
            // Tolerate both forms for compatibility with manu systems
            if (path.StartsWith("File/", StringComparison.OrdinalIgnoreCase))
            {
                // Removes the five characters of "File/"; whatever follows the GUID after '/' or
                // '?' is dropped, so "File/<guid>/name?x=1" gives just the GUID.
                path = path.Remove(0, 5).Trim();
                var ix = path.IndexOfAny(new char[] { '/', '?' });
                if (ix > -1)
                {
                    path = path.Substring(0, ix).Trim();
                }
            }
            if (!Guid.TryParse(path, out var blobid))
            {
                throw new X2Exception("Invalid BLOB URI.");
            }

            return blobid;
        }

        /// <summary>
        /// Gets the content metadata of a TORBEVIA.PRO X2 BLOB content item.  BLOB items can be referenced only by a BLOB input URI by the form defined
        /// by TORBEVIA.PRO X2 specification.

        /// </summary>
        /// <param name="uri">A BLOB URI.</param>
        /// <param name="required">True if a non-null return value is required.</param>
        /// <exception cref="X2Exception">
        /// Thrown if the uri is not in a format that is recognized, or if the content is required and not available.
        /// </exception>
        /// <returns>Input content metadata</returns>

        public X2InputValueMetadata GetReferencedBlobMetadata(string uri, bool required)
        {
            var blobid = GetBlobIdFromUri(uri);
            // blob id validated at this point
            var m = InternalGetInputValueMetadata($"@blob-{blobid:D}", 0);
            // The non-short-circuit & is fine here because both sides are plain bools.
            if (m == null & required)
            {
                throw new X2Exception($"Program requires content for BLOB ID '{blobid:D}'.");
            }
            return m;
        }

        /// <summary>
        /// Retrieves a file that is the actual content stored behind the specified BLOB, and is stored in the inputs folder of this program.  BLOB items can
        /// be referenced only by a BLOB input URI by the form defined by TORBEVIA.PRO X2 specification.
        /// </summary>
        /// <param name="uri">A BLOB URI.</param>
        /// <param name="required">True if a non-null return value is required.</param>
        /// <returns>The data file that is the actual content for the specified BLOB.</returns>
        /// <exception cref="X2Exception">
        /// Thrown if the uri is not in a format that is recognized, or if the content is required and not available.
        /// </exception>
        /// <exception cref="X2SpecViolationException">
        /// Thrown if input BLOB metadata is not present or is malformed.
        /// </exception>        

        public string GetReferencedBlobFile(string uri, bool required)
        {
            EnsureInitialized();
            var dinput = Environment.InputDir;
            if (String.IsNullOrEmpty(dinput) || !Directory.Exists(dinput))
                throw new X2Exception("Environment input location is not defined or does not exist.");

            if (String.IsNullOrEmpty(uri))
            {
                throw new X2Exception("BLOB URI is required.");
            }

            var path = uri;
            // Tolerate both forms for compatibility with manu systems
            if (path.StartsWith("File/", StringComparison.OrdinalIgnoreCase))
            {
                path = path.Remove(0, 5).Trim();
                var ix = path.IndexOfAny(new char[] { '/', '?' });
                if (ix > -1)
                {
                    path = path.Substring(0, ix).Trim();
                }
            }
            if (!Guid.TryParse(path, out var blobid))
            {
                throw new X2Exception("Invalid BLOB URI.");
            }

            var fnbase = Path.Combine(dinput, $"@blob-{blobid:D}.0000");
            var fnmeta = fnbase + ".metadata";
            // A missing metadata file means the BLOB was not supplied, but metadata without
            // content breaks the input layout and always throws.
            if (!File.Exists(fnmeta))
            {
                if (!required)
                {
                    return null;
                }
                throw new X2Exception($"Required BLOB not found: '{path}'.");
            }

            var fncontent = fnbase + ".content";
            if (!File.Exists(fncontent))
            {
                throw new X2SpecViolationException($"Content is missing for BLOB '{path}'.");
            }

            return fncontent;
        }

        private static void ValidateOutputName(string name)
        {
            if (name != null)
            {
                for (var i = 0; i < name.Length; i++)
                {
                    var ch = name[i];
                    // Names may contain only ASCII letters, '_' and digits, and not a leading
                    // digit, so "a1" is valid and "1a" is not. A null name passes, and an empty
                    // name passes because the loop never runs. Names starting with '@' fail, which
                    // keeps "@result" and "@error" for the runtime.
                    if ((ch >= 'A' && ch <= 'Z') ||
                        (ch >= 'a' && ch <= 'z') ||
                        (ch == '_'))
                        continue;
                    if (ch >= '0' && ch <= '9' && i > 0)
                        continue;
                    throw new X2Exception($"Output value name must be a valid identifier according to TORBEVIA.PRO X2 specification: '{name}'.");
                }
            }
        }

        /// <summary>
        /// Adds a value to the output of the program, specifying a short name for the result, and using its natural C# (.NET) type.  Supported types include only
        /// the following: <see cref="String"/>, <see cref="Boolean"/>, <see cref="Int32"/>, <see cref="Int64"/>, <see cref="BigInteger"/>, <see cref="Decimal"/>,
        /// <see cref="DateTime"/>, <see cref="DateTimeOffset"/>, <see cref="TimeSpan"/>, and <see cref="Guid"/>.
        /// In addition, collections of any of these elemental types are recognized and returned as typed collections; supported collection types include
        /// <see cref="IDictionary"/>, <see cref="IList"/>, <see cref="JObject"/>, and <see cref="JArray"/>, plus any C# generic collection types that implement
        /// these interfaces.  Out of the box, this includes <see cref="List{T}"/>, <see cref="Dictionary{TKey, TValue}"/> and any other class that implements these
        /// interfaces.
        /// </summary>
        /// <param name="value">An instance of one of the supported types listed above.</param>
        /// <param name="name">An optional short name; default is "@result".</param>
        /// <exception cref="X2Exception">
        /// Thrown if the specified name is invalid or if environment information is incorrect, of if environment is not initialized as this program's environment.

        /// </exception>

        public void AddOutput(object value, string name = null)
        {
            // A Stream value goes to AddFileOutput before any checks here, so it is stored as a
            // File output rather than matched against the typed cases below.
            var file = value as Stream;
            if (file != null)
            {
                AddFileOutput(file, null, name);
                return;
            }

            EnsureInitialized();
            var dout = Environment.OutputDir;
            if (String.IsNullOrEmpty(dout) || !Directory.Exists(dout))
                throw new X2Exception("Environment output location is not defined or does not exist.");

            if (value is Exception ex)
            {
                // An exception is always written under the fixed name "@error", whatever name the
                // caller passed, and its content is the JSON from X2Exception.ToJson.
                name = "@error";
                value = X2Exception.ToJson(ex);
            }
            else
            {
                ValidateOutputName(name);
                if (String.IsNullOrEmpty(name)) name = "@result";
            }

            lock (_lock)
            {
                // The next index is the count of existing content files with this name, so outputs
                // are numbered 0000, 0001 and so on; with three existing "@result" files the new
                // pair is "@result.0003.metadata" and "@result.0003.content". The lock keeps two
                // calls on this instance from getting the same index.
                var count = Directory.EnumerateFiles(dout, $"{name}.*.content", SearchOption.TopDirectoryOnly).Count();
                var fnbase = Path.Combine(dout, $"{name}.{count.ToString("0000", CultureInfo.InvariantCulture)}");
                var fnmeta = fnbase + ".metadata";
                var fncontent = fnbase + ".content";

                // Encode properly comforming to types defined in TORBEVIA.PRO X2 specification
                // Null/Missing values are actually still useful in some data input/processing situations and can be represented without a payload (content) value.
                // That saves a lot of space for sparse fields.
                while (true)
                {
                    switch (value)
                    {
                        // Null and DBNull get a metadata file plus an empty content file, so the
                        // content-file count used for numbering still advances for null outputs.
                        case null:
                        case System.DBNull _:
                            File.WriteAllText(fnmeta, new JObject()
                            {
                                { "ValueType", "Null" }
                            }.ToString(Formatting.Indented));
                            File.WriteAllText(fncontent, String.Empty);
                            break;

                        case string sv:
                            File.WriteAllText(fnmeta, new JObject()
                            {
                                { "ValueType", "String" }
                            }.ToString(Formatting.Indented));
                            File.WriteAllText(fncontent, sv);
                            break;

                        case bool bv:
                            File.WriteAllText(fnmeta, new JObject()
                            {
                                { "ValueType", "Boolean" }
                            }.ToString(Formatting.Indented));
                            // Booleans are written as "True" or "False", so a reader sees the same
                            // text whatever the thread culture is.
                            File.WriteAllText(fncontent, bv ? "True" : "False");
                            break;

                        case Int32 iv:
                            File.WriteAllText(fnmeta, new JObject()
                            {
                                { "ValueType", "Integer" }
                            }.ToString(Formatting.Indented));
                            File.WriteAllText(fncontent, iv.ToString(CultureInfo.InvariantCulture));
                            break;

                        case Int64 lv:
                            File.WriteAllText(fnmeta, new JObject()
                            {
                                { "ValueType", "Integer" }
                            }.ToString(Formatting.Indented));
                            File.WriteAllText(fncontent, lv.ToString(CultureInfo.InvariantCulture));
                            break;
                            
                        case BigInteger zv:
                            File.WriteAllText(fnmeta, new JObject()
                            {
                                { "ValueType", "Integer" }
                            }.ToString(Formatting.Indented));
                            File.WriteAllText(fncontent, zv.ToString(CultureInfo.InvariantCulture));
                            break;

                        case decimal dv:
                            File.WriteAllText(fnmeta, new JObject()
                            {
                                { "ValueType", "Decimal" }
                            }.ToString(Formatting.Indented));
                            File.WriteAllText(fncontent, dv.ToString(CultureInfo.InvariantCulture));
                            break;

                        case DateTime dtv:
                            File.WriteAllText(fnmeta, new JObject()
                            {
                                { "ValueType", "Timestamp" }
                            }.ToString(Formatting.Indented));
                            // The round-trip "o" format keeps the DateTime kind and DateTimeOffset
                            // offset in the text, for example 2000-01-02T03:04:05.0000000Z for a
                            // UTC DateTime.
                            File.WriteAllText(fncontent, dtv.ToString("o", CultureInfo.InvariantCulture));
                            break;
                            
                        case DateTimeOffset dtov:    
                            File.WriteAllText(fnmeta, new JObject()
                            {
                                { "ValueType", "Timestamp" }
                            }.ToString(Formatting.Indented));
                            File.WriteAllText(fncontent, dtov.ToString("o", CultureInfo.InvariantCulture));
                            break;

                        case TimeSpan tov:
                            File.WriteAllText(fnmeta, new JObject()
                            {
                                { "ValueType", "Duration" }
                            }.ToString(Formatting.Indented));
                            // The "G" TimeSpan format always includes days and seven fractional
                            // digits, for example 1.02:03:04.5000000.
                            File.WriteAllText(fncontent, tov.ToString("G", CultureInfo.InvariantCulture));
                            break;
                            
                        case Guid gv:
                            File.WriteAllText(fnmeta, new JObject()
                            {
                                { "ValueType", "Guid" }
                            }.ToString(Formatting.Indented));
                            File.WriteAllText(fncontent, gv.ToString("D", CultureInfo.InvariantCulture));
                            break;

                        case JObject o:
                            File.WriteAllText(fnmeta, new JObject()
                            {
                                { "ValueType", "Object" }
                            }.ToString(Formatting.Indented));
                            using (var fs = new FileStream(fncontent, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                            using (var sw = new StreamWriter(fs))
                            using (var jw = new JsonTextWriter(sw) { DateFormatHandling = DateFormatHandling.IsoDateFormat, DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind, FloatFormatHandling = FloatFormatHandling.DefaultValue })
                            {
                                o.WriteTo(jw);
                            }
                            break;

                        case JArray a:
                            File.WriteAllText(fnmeta, new JObject()
                            {
                                { "ValueType", "Array" }
                            }.ToString(Formatting.Indented));
                            using (var fs = new FileStream(fncontent, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                            using (var sw = new StreamWriter(fs))
                            using (var jw = new JsonTextWriter(sw) { DateFormatHandling = DateFormatHandling.IsoDateFormat, DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind, FloatFormatHandling = FloatFormatHandling.DefaultValue })
                            {
                                a.WriteTo(jw);
                            }
                            break;


                        // Dictionaries and lists are rewrapped as JObject or JArray and the loop
                        // runs again, so the container path is the one that writes the files;
                        // these cases sit after JObject and JArray so those are matched first.
                        case IDictionary c:
                            value = JObject.FromObject(c);
                            continue;

                        case IList c:
                            value = JArray.FromObject(c);
                            continue;

                        // A scalar JToken is unwrapped into its CLR value and the loop repeats, so
                        // the matching typed case writes it; a Null, None or Undefined token
                        // becomes null and is written as a Null value with empty content.
                        case JToken j:

                            switch (j.Type)
                            {
                                case JTokenType.Null:
                                case JTokenType.None:
                                case JTokenType.Undefined:
                                    value = null;
                                    break;
                                case JTokenType.Float:
                                    // A token holding a decimal keeps all its digits; one holding
                                    // a double is limited to double precision.
                                    value = (decimal)j;
                                    break;
                                case JTokenType.Integer:
                                    // Integer tokens are read as BigInteger, so a JSON integer of
                                    // any size is written.
                                    value = j.ToObject<BigInteger>();
                                    break;
                                case JTokenType.String:
                                case JTokenType.Uri:
                                    value = (string)j;
                                    break;
                                case JTokenType.Boolean:
                                    value = (bool)j;
                                    break;
                                case JTokenType.Date:
                                    value = (DateTime)j;
                                    break;
                                case JTokenType.Guid:
                                    value = (Guid)j;
                                    break;
                                case JTokenType.TimeSpan:
                                    value = (TimeSpan)j;
                                    break;
                                default:
                                    throw new X2Exception($"Unsupported output value JSON token type: {j.Type.ToString()}");
                            }
                            continue;

                        default:
                            throw new X2Exception($"Unsupported output value type: {value.GetType().FullName}");
                    }
                    // Every writing case breaks out of the switch and lands here, ending the loop;
                    // only the unwrapping cases use continue to try again with the converted
                    // value.
                    break;
                }
            }
        }

        /// <summary>
        /// Adds a file value to the output of the program, specifying a short name for the result, the content-type, and a short user-hopefully-meaningful name for the file.
        /// </summary>
        /// <param name="file">A file represented by a <see cref="Stream"/> instance that provides the actual content bytes.</param>
        /// <param name="options">File-specific options, optional, most commonly used for setting the ShortName of the file (or disabling its automatic detection).</param>
        /// <param name="name">An optional short name; default is "@result".</param>
        /// <exception cref="X2Exception">
        /// Thrown if the file is null or empty, if  the the specified name is invalid or if environment information is incorrect, of if environment is not
        /// initialized as this program's environment.
        /// </exception>

        public void AddFileOutput(Stream file, X2OutputFileOptions options, string name = null)
        {
            EnsureInitialized();
            var dout = Environment.OutputDir;
            if (String.IsNullOrEmpty(dout) || !Directory.Exists(dout))
                throw new X2Exception("Environment output location is not defined or does not exist.");

            ValidateOutputName(name);
            if (String.IsNullOrEmpty(name))
                name = "@result";

            lock (_lock)
            {
                var count = Directory.EnumerateFiles(dout, $"{name}.*.content", SearchOption.TopDirectoryOnly).Count();
                var fnbase = Path.Combine(dout, $"{name}.{count.ToString("0000", CultureInfo.InvariantCulture)}");
                var fnmeta = fnbase + ".metadata";
                var fncontent = fnbase + ".content";

                // The content is written before the metadata, and the next index comes from
                // counting content files, so even a half-written output takes up its index.
                using (var destf = new FileStream(fncontent, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                {
                    // A null stream gives an empty content file, not an error.
                    file?.CopyTo(destf);
                }

                var filename = options?.ShortName;
                var contenttype = options?.ContentType;
                // Name and type fall back to the source FileStream path only when the options did
                // not set them.
                if (file is FileStream fs)
                {
                    if (String.IsNullOrEmpty(filename))
                        filename = Path.GetFileName(fs.Name);
                    if (String.IsNullOrEmpty(contenttype))
                        contenttype = MimeHelper.GetMimeTypeFromExtension(Path.GetExtension(filename), false);
                }
                if (String.IsNullOrEmpty(filename))
                    filename = $"Unnamed-{Guid.NewGuid():N}.dat";
                // The content type is sniffed only when it is still unknown. At most the first 256
                // bytes are read, and files under 3 bytes are skipped. If nothing is found, a
                // non-empty file gets "application/octet-stream" and an empty one gets
                // "text/plain".
                if (contenttype == null)
                {
                    var fi = new FileInfo(fncontent);
                    // Don't attempt to detect for tiny files or when file empty
                    if (fi.Length >= 3)
                    {
                        var buf = new byte[fi.Length < 256 ? fi.Length : 256];
                        int amt;
                        using (var fsx = new FileStream(fncontent, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            amt = fsx.Read(buf, 0, buf.Length);
                        }
                        contenttype = MimeHelper.GetMimeTypeFromBuffer(buf, amt);
                    }
                    if (contenttype == null)
                        contenttype = fi.Length > 0 ? "application/octet-stream" : "text/plain";
                }

                // Write metadata out
                File.WriteAllText(fnmeta, new JObject()
                {
                    { "ValueType", "File" },
                    { "ContentType", contenttype },
                    { "Name", filename }
                }.ToString(Formatting.Indented));
            }
        }

        /// <summary>
        /// Adds a file to the output of the program, specifying a short name for the result, the content-type, and a short user-hopefully-meaningful name for the file.
        /// </summary>
        /// <param name="file">A data file to add to the output.</param>
        /// <param name="options">File-specific options, optional, most commonly used for setting the ShortName of the file (or disabling its automatic detection).</param>
        /// <param name="name">An optional short name; default is "@result".</param>
        /// <exception cref="X2Exception">
        /// Thrown if the file is null or empty, if  the the specified name is invalid or if environment information is incorrect, of if environment is not
        /// initialized as this program's environment.
        /// </exception>

        public void AddFileOutput(string file, X2OutputFileOptions options, string name = null)
        {
            EnsureInitialized();
            var dout = Environment.OutputDir;
            if (String.IsNullOrEmpty(dout) || !Directory.Exists(dout))
                throw new X2Exception("Environment output location is not defined or does not exist.");
            // The source file must already exist; it is copied, not moved, so the caller still
            // owns the original.
            if (String.IsNullOrEmpty(file) || !File.Exists(file))
                throw new X2Exception($"An existing file is required for output.");

            ValidateOutputName(name);
            if (String.IsNullOrEmpty(name))
                name = "@result";

            // Option values that are blank or only whitespace count as unset and fall back to the
            // source file name and its extension.
            var filename = options?.ShortName.NullIfEmptyOrWhiteSpaceElseTrim();
            if (filename == null)
                filename = Path.GetFileName(file);

            var contenttype = options?.ContentType.NullIfEmptyOrWhiteSpaceElseTrim();
            if (contenttype == null)
                contenttype = MimeHelper.GetMimeTypeFromExtension(Path.GetExtension(filename), false);
            if (contenttype == null)
            {
                var fi = new FileInfo(file);
                // Don't attempt to detect for tiny files or when file empty
                if (fi.Length >= 3)
                {
                    var buf = new byte[fi.Length < 256 ? fi.Length : 256];
                    int amt;
                    using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        amt = fs.Read(buf, 0, buf.Length);
                    }
                    contenttype = MimeHelper.GetMimeTypeFromBuffer(buf, amt);
                }
                if (contenttype == null)
                    contenttype = fi.Length > 0 ? "application/octet-stream" : "text/plain";
            }

            // Detection happens before the lock, and only the index choice and the copy are
            // serialized; File.Copy will not overwrite, so a clashing index throws.
            lock (_lock)
            {
                var count = Directory.EnumerateFiles(dout, $"{name}.*.content", SearchOption.TopDirectoryOnly).Count();
                var fnbase = Path.Combine(dout, $"{name}.{count.ToString("0000", CultureInfo.InvariantCulture)}");
                var fnmeta = fnbase + ".metadata";
                var fncontent = fnbase + ".content";

                File.Copy(file, fncontent);

                // Write metadata out
                File.WriteAllText(fnmeta, new JObject()
                {
                    { "ValueType", "File" },
                    { "ContentType", contenttype },
                    { "Name", filename }
                }.ToString(Formatting.Indented));
            }
        }

        /// <summary>
        /// Gets the count of all outputs stored.

        /// </summary>
        /// <param name="name">Name/key of value, defaults to "@result" and "" (empty string) both refer to the implcit default output name.  You can also
        /// specify the wildcard "*" to get a count of the total number of outputs.</param>
        /// <exception cref="X2Exception">
        /// Thrown if the specified name is invalid.
        /// </exception>
        /// <returns>The count of the files that meet the requested key name.</returns>

        public int GetOutputCount(string name = null)
        {
            // Returns 0 instead of throwing when there is no environment, so it can be called at
            // any point in a run.
            if (this.Environment == null)
                return 0;

            var dout = this.Environment.OutputDir;
            if (String.IsNullOrEmpty(dout) || !Directory.Exists(dout))
                return 0;

            // "*" skips name validation and becomes the pattern "*.????.content", which counts
            // every output, including "@error".
            if (name != "*")
            {
                ValidateOutputName(name);
                if (String.IsNullOrEmpty(name)) name = "@result";
            }
            return Directory.EnumerateFiles(dout, $"{name}.????.content", SearchOption.TopDirectoryOnly).Count();
        }



        /// <summary>
        /// Create a new HTTP client instance to make HTTP requests.
        /// </summary>
        /// <param name="options">HTTP client options, may be null.</param>
        /// <returns>An X2 HTTP client instance.</returns>

        public X2HttpClient CreateHttpClient(X2HttpClientOptions options)
        {
            return new X2HttpClient(this, options);
        }
    }
}
