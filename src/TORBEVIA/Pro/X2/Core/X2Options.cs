/*
 * Holds settings for starting a program: command-line arguments, directories, names, flags and two
 * asynchronous hooks that each receive the X2Program.
 */
using System;
using System.Threading.Tasks;

namespace TORBEVIA.Pro.X2.Core
{
    public class X2Options
    {
        public X2Options()
        {
        }

        public X2Options(string[] args)
        {
            Arguments = args;
        }

        /// <summary>
        /// Arguments is read-only and stays null when the parameterless constructor is used.
        /// </summary>
        public string[] Arguments { get; }
        public string EnvironmentDir { get; set; }
        public string ProgramName { get; set; }
        public string CallerContextAttrs { get; set; }
        public string HostMoniker { get; set; }
        public bool AllowUnhandledExceptionToLeaveProgram { get; set; }
        public bool CleanUp { get; set; }

        public Func<X2Program, Task> BeforeInit { get; set; }
        public Func<X2Program, Task> BeforeExit { get; set; }
    }
}
