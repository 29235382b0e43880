// Replacement for the IL2CPP toolchain's process runner and compiler-services helpers, which no
// package registry serves: only the members that this project calls.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Mono.Cecil;

namespace Unity.IL2CPP
{
    public static class Shell
    {
        public class ExecuteArgs
        {
            public string Executable;
            public string Arguments;
            public string WorkingDirectory;
            public Dictionary<string, string> EnvVars;
        }

        public class ExecuteResult
        {
            public int ExitCode;
            public string StdOut;
            public string StdErr;
        }

        public static ExecuteResult Execute(ExecuteArgs args, TextWriter log)
        {
            log?.WriteLine(args.Executable + " " + args.Arguments);
            var startInfo = new ProcessStartInfo(args.Executable, args.Arguments)
            {
                WorkingDirectory = args.WorkingDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            if (args.EnvVars != null)
                foreach (var pair in args.EnvVars)
                    startInfo.EnvironmentVariables[pair.Key] = pair.Value;

            using (var process = Process.Start(startInfo))
            {
                var stdErr = process.StandardError.ReadToEndAsync();
                var stdOut = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new ExecuteResult { ExitCode = process.ExitCode, StdOut = stdOut, StdErr = stdErr.Result };
            }
        }
    }

    public static class CompilerServicesSupport
    {
        public static bool IsSetOptionAttribute(CustomAttribute ca)
        {
            return ca.AttributeType.Namespace == "Unity.IL2CPP.CompilerServices" && ca.AttributeType.Name == "Il2CppSetOptionAttribute";
        }
    }
}
