/*
 * Disassembles an assembly into a text .il file beside it, running ildasm on Windows and monodis
 * elsewhere. The tool is looked for in the folder of the PeVerifier tool for the runtime profile;
 * off Windows, if monodis is not there, the search falls back to Which. Path does that lookup once
 * and keeps the answer in static fields shared by Available and Run. Run hands the cached path
 * straight to the shell, so Available is what tells whether a tool was found.
 */
using System;
using System.Collections.Generic;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;
using Unity.IL2CPP.Portability;

namespace Unity.Linker.Diagnostic
{
	public class ILDumper
	{
		/// <summary>
		/// Holds the lookup result, which may be null; _cached is a separate flag so that a null
		/// result is also remembered and the search is not repeated.
		/// </summary>
		static NPath _cachedPath;
		static bool _cached;

		internal static bool Available(RuntimeProfile profile)
		{
			return Path(profile) != null;
		}

		static NPath Path(RuntimeProfile profile)
		{
			if (_cached)
				return _cachedPath;

			_cachedPath = GetIldasmPath(profile);
			_cached = true;
			return _cachedPath;
		}

		public static IL2CPP.Shell.ExecuteResult Run(NPath assemblyPath, RuntimeProfile profile)
		{
			// The output keeps the assembly's folder and base name, so "Lib/Foo.dll" becomes
			// "Lib/Foo.il".
			NPath outputFile = assemblyPath.Parent.Combine(assemblyPath.FileNameWithoutExtension + ".il");

			string commandLine;
			// ildasm and monodis name their text and output options differently, so the command
			// line depends on the host platform.
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				commandLine = $"/text {assemblyPath.InQuotes()} /out={outputFile.InQuotes()}";
			else
				commandLine = $"{assemblyPath.InQuotes()} --output={outputFile.InQuotes()}";

			var ildasmPath = Path(profile);

			var execArguments = new IL2CPP.Shell.ExecuteArgs
			{
				Executable = ildasmPath,
				Arguments = commandLine,
				WorkingDirectory = assemblyPath.Parent.ToString(),
				EnvVars = new Dictionary<string, string> {{"MONO_PATH", assemblyPath.Parent.ToString()}}
			};

			return IL2CPP.Shell.Execute(execArguments, null);
		}

		static NPath GetIldasmPath(RuntimeProfile profile)
		{
			NPath peverify = PeVerifier.Path(profile);
			if (peverify == null)
				return null;

			NPath ildasmPath = null;
			if (PlatformUtils.IsWindows())
			{
				ildasmPath = peverify.Parent.Combine("ildasm.exe");
			}
			else
			{
				ildasmPath = peverify.Parent.Combine("monodis");
				if (!ildasmPath.FileExists())
				{
					// The result of Which.Run is returned as is, without the FileExists check at
					// the end.
					return Which.Run("monodis");
				}
			}

			return ildasmPath.FileExists() ? ildasmPath : null;
		}
	}
}
