/*
 * A command-line tool with three verbs: update an assembly, check whether an assembly publishes
 * updater configurations, or print a dependency graph. For the update verb, Main builds an
 * AssemblyUpdaterContext and skips the work when AssemblyIsUpToDate says so. Otherwise
 * UpdateAssembly gets a configuration from the referenced assemblies, runs the pipeline, and
 * writes the result with a freshly stamped compatibility attribute. The check verb and the graph
 * filter both use AssemblyPublishesUpdaterConfigs, which scans raw metadata without loading the
 * assembly. Each verb stores its outcome in returnValue, and Main turns that into the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using AssemblyUpdater.Core;
using AssemblyUpdater.Extensions;
using CommandLine;
using Mono.Cecil;
using Mono.Cecil.Rocks;
using AssemblyDefinition = Mono.Cecil.AssemblyDefinition;
using CustomAttribute = Mono.Cecil.CustomAttribute;
using MetadataKind = System.Reflection.Metadata.MetadataKind;
using TypeReference = Mono.Cecil.TypeReference;

namespace AssemblyUpdater.Application
{
	public class Program
	{
		/// <summary>
		/// Returns a ReturnValues code. Any exception escaping a verb is written to stderr and
		/// returns InternalError (131), even in POSIX mode, because the catch bypasses the
		/// exit-code mapping below.
		/// </summary>
		public static int Main(string[] args)
		{
			try
			{
				// Log level comes from an environment variable, with Info as the default. Setting
				// it as the default listener lets code logging through LoggingService reach the
				// same console.
				var logger =
					APIUpdater.Framework.Util.Utils.ConsoleListenerWithLogLevelFromEnvironmentVarFor("AssemblyUpdater",
						LogLevel.Info);
				LoggingService.DefaultListener = logger;

				int returnValue = ReturnValues.Success;
				// Set only by the update verb; when true, every successful outcome exits 0 so shells
				// that treat nonzero as failure don't stop on UpToDate or UpdatesApplied, and an
				// error exits 1.
				var posixExitCode = false;
				// Only the WithParsed handler matching the parsed verb runs. If parsing fails,
				// WithNotParsed records InvalidCommandLine instead.
				new Parser(p => p.HelpWriter = Console.Out)
					.ParseArguments<UpdateOptions, CheckUpdaterConfigOptions, DependencyGraph>(args)
					.WithParsed<UpdateOptions>(o =>
					{
						posixExitCode = o.PosixExitCode;
						LogStartupTime(logger, o.TimeStamp);
						var context = AssemblyUpdaterContext.From(o.Assembly, SearchPathsFrom(o.AssemblySearchFolders).ToArray(), logger);
						// AlwaysWriteOutputFile forces the update path even for an up-to-date
						// assembly, so an output file is still produced.
						if (AssemblyIsUpToDate(context, o.APIVersion, o.ConfigurationProviders) && !o.AlwaysWriteOutputFile)
						{
							returnValue = ReturnValues.UpToDate;
						}
						else
						{
							returnValue = UpdateAssembly(o, context);
						}
					})
					.WithParsed<CheckUpdaterConfigOptions>(o =>
					{
						LogStartupTime(logger, o.TimeStamp);
						logger.Log(LogLevel.Verbose, $"Checking assembly '{o.Assembly}' for updater configurations.");
						returnValue = AssemblyPublishesUpdaterConfigs(logger, o.Assembly);
					})
					.WithParsed<DependencyGraph>(o =>
					{
						logger.Log(LogLevel.Verbose, $"Reading dependency graph '{o.Input}'.");
						returnValue = PrintDependencyGraph(logger, o);
					})
					.WithNotParsed(errs => returnValue = ReturnValues.InvalidCommandLine);
				// For example, in POSIX mode UpToDate (9) and UpdatesApplied (11) both map to 0,
				// while InvalidCommandLine (129) maps to 1. Without POSIX mode the raw code is
				// returned.
				return posixExitCode ? (returnValue < ReturnValues.FirstErrorStatus ? ReturnValues.Success : 1) : returnValue;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
				return ReturnValues.InternalError;
			}
		}

		private static int UpdateAssembly(UpdateOptions options, AssemblyUpdaterContext context)
		{
			// The same path list feeds both the configuration and the hashes written into the
			// attribute, so the stamp reflects the providers actually used.
			var uniqueAPIUpdaterConfigFilePaths = context.Assembly.ReferencedAssembliesWithUpdatedAPIs(options.ConfigurationProviders);
			context.Configuration = ConfigurationProviderFrom(uniqueAPIUpdaterConfigFilePaths, options, context.SearchPaths);
			var pipeline = new AssemblyUpdaterPipeline();
			pipeline.Run(context);
			// A cancelled run returns before the output file is opened, so any existing output is
			// left untouched.
			if (context.Cancel)
				return ReturnValues.OperationCancelled;

			// When nothing changed, this returns Success (0) rather than UpdatesApplied, and no
			// file is written.
			if (!context.RequireUpdate && !options.AlwaysWriteOutputFile)
				return ReturnValues.Success;

			// FileMode.Create truncates an existing file. FileShare.ReadWrite lets other processes
			// open it while it is being written.
			using (var outputStream = File.Open(options.OutputPath.Trim(), FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
			{
				// The attribute must be added before Write so that it is part of the emitted
				// image.
				AddAPICompatibilityVersionAttribute(context, options.APIVersion,
					uniqueAPIUpdaterConfigFilePaths);
				var writerParameters = new WriterParameters() { WriteSymbols = options.Assembly.HasRelatedDebugSymbolsFile() };
				context.Assembly.Write(outputStream, writerParameters);
			}

			return ReturnValues.UpdatesApplied;
		}

		/// <summary>
		/// With no configuration assemblies, the default provider is returned as is. Otherwise
		/// providers are computed from those assemblies, using the cache root unless DisableCache
		/// is set.
		/// </summary>
		private static ConfigurationProvider ConfigurationProviderFrom(IEnumerable<string> configurationAssemblies, UpdateOptions assemblyOptions, string[] additionalSearchPaths)
		{
			var defaultConfiguration = DefaultConfiguration.Provider;
			if (!configurationAssemblies.Any())
				return defaultConfiguration;

			var aggregateConfiguration = configurationAssemblies.ComputeConfigurationProvider(
				assemblyOptions.DisableCache == false ? Utils.GetCachePathRoot() : null, defaultConfiguration, additionalSearchPaths: additionalSearchPaths);
			aggregateConfiguration.Target = APIUpdaterType.ApiUpdaterApplication;
			return aggregateConfiguration;
		}

		/// <summary>
		/// Reads metadata through PEReader instead of loading the assembly. Returns
		/// ContainsUpdaterConfigurations (10) at the first qualifying assembly-level attribute, and
		/// Success (0) otherwise, including for non-ECMA-335 metadata or a target framework not
		/// valid on this OS.
		/// </summary>
		private static int AssemblyPublishesUpdaterConfigs(IAPIUpdaterListener logger, string assemblyPath)
		{
			using (var fs = File.OpenRead(assemblyPath))
			using (var reader = new System.Reflection.PortableExecutable.PEReader(fs))
			{
				var md = reader.GetMetadataReader();
				if (md.MetadataKind == MetadataKind.Ecma335 && AssemblyUpdaterUtils.IsTargetFrameworkValidOnCurrentOS(md))
				{
					foreach (var attHandle in md.CustomAttributes)
					{
						var att = md.GetCustomAttribute(attHandle);

						if (IsUpgradable(md, att))
						{
							logger.Log(LogLevel.Verbose, $"Assembly {assemblyPath} publishes update configurations.");
							return ReturnValues.ContainsUpdaterConfigurations;
						}
					}
				}
			}
			logger.Log(LogLevel.Verbose, $"Assembly {assemblyPath} does not publish update configurations.");
			return ReturnValues.Success;
		}

		/// <summary>
		/// The graph file maps each assembly path to the paths of the assemblies it depends on.
		/// </summary>
		private static int PrintDependencyGraph(IAPIUpdaterListener logger, DependencyGraph options)
		{
			var graph = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(options.Input));
			foreach (var entry in graph)
			{
				Console.WriteLine(entry.Key);
				// The key is always printed. When ExcludeNonUpdateConfigs is set, each dependency
				// file is opened and scanned, so only those publishing configurations are listed.
				foreach (var dependency in entry.Value.Where(d => !options.ExcludeNonUpdateConfigs || AssemblyPublishesUpdaterConfigs(logger, d) == ReturnValues.ContainsUpdaterConfigurations))
					Console.WriteLine("\t" + dependency);
			}

			return ReturnValues.Success;
		}

		/// <summary>
		/// Any constructor-built attribute whose full name contains "MovedFromAttribute", in any
		/// namespace, qualifies. ObsoleteAttribute qualifies only if its first string argument
		/// contains the marker, matched case-insensitively.
		/// </summary>
		private static bool IsUpgradable(MetadataReader reader, System.Reflection.Metadata.CustomAttribute entry)
		{
			var fqn = entry.FullTypeName(reader);
			var ctorName = entry.Constructor.Name(reader);
			if (ctorName == ".ctor" && fqn.Contains("MovedFromAttribute"))
				return true;

			if (!(ctorName == ".ctor" && fqn == "System.ObsoleteAttribute"))
				return false;

			var valueReader = reader.GetBlobReader(entry.Value);
			// Skips the two-byte prolog at the start of the attribute blob so that the next read
			// gets the first fixed argument.
			valueReader.ReadInt16();
			var value = valueReader.ReadSerializedString();
			return value.IndexOf("(UnityUpgradable)", StringComparison.InvariantCultureIgnoreCase) >= 0;
		}

		private static void AddAPICompatibilityVersionAttribute(AssemblyUpdaterContext context, string apiVersion, IList<string> configProviderPaths)
		{
			var module = context.Assembly.MainModule;
			var typeSystem = module.TypeSystem;
			// If neither of these references exists, the method returns and the written assembly
			// gets no compatibility attribute.
			var unityEngineAssembly = module.AssemblyReferences.FirstOrDefault(a => a.Name == "UnityEngine" || a.Name == "UnityEngine.CoreModule");
			if (unityEngineAssembly == null)
				return;
			// The constructor reference is built by hand with a (string, string[]) signature.
			// HasThis is true because constructors are instance methods.
			var ctorRef = new MethodReference(".ctor", typeSystem.Void)
			{
				ExplicitThis = false,
				HasThis = true,
				DeclaringType = new TypeReference("UnityEngine", "UnityAPICompatibilityVersionAttribute", module, unityEngineAssembly)
			};
			ctorRef.Parameters.Add(new ParameterDefinition(typeSystem.String));
			ctorRef.Parameters.Add(new ParameterDefinition(typeSystem.String.MakeArrayType()));
			var attribute = new CustomAttribute(module.ImportReference(ctorRef));
			var hashes = configProviderPaths.HashesFor();
			attribute.ConstructorArguments.Add(new CustomAttributeArgument(typeSystem.String, apiVersion));
			attribute.ConstructorArguments.Add(
				new CustomAttributeArgument(typeSystem.String.MakeArrayType(),
					hashes.Select(item => new CustomAttributeArgument(typeSystem.String, item)).ToArray()));

			// ToArray takes a snapshot so the collection can be changed while looping. Matching
			// only the simple type name removes earlier stamps from any namespace, leaving just
			// the new one after Add.
			foreach (var otherAttribute in context.Assembly.CustomAttributes.Where(candidate => candidate.Constructor.DeclaringType.Name == "UnityAPICompatibilityVersionAttribute").ToArray())
			{
				context.Assembly.CustomAttributes.Remove(otherAttribute);
				context.Listener.Log(LogLevel.Verbose, "Removing existing UnityAPICompatibilityVersionAttribute from assembly.");
			}

			context.Assembly.CustomAttributes.Add(attribute);
		}

		/// <summary>
		/// Returns false only for PotentialCandidateForUpdating. Windows Runtime assemblies and
		/// every other state count as up to date. The finally block logs the elapsed time on every
		/// path.
		/// </summary>
		private static bool AssemblyIsUpToDate(AssemblyUpdaterContext context, string apiVersion, IEnumerable<string> configProviders)
		{
			var assemblyAPITimer = new System.Diagnostics.Stopwatch();
			try
			{
				assemblyAPITimer.Start();
				if (context.Assembly.Name.IsWindowsRuntime)
					return true;

				var usageState = context.Assembly.IsPotentialCandidateForUpdating(apiVersion, configProviders);
				if (usageState == AssemblyObsoleteAPIUsageState.PotentialCandidateForUpdating)
					return false;
				if (usageState == AssemblyObsoleteAPIUsageState.NoReferencesToAssembliesWithUpdaterConfig)
					context.Listener.Log(LogLevel.Verbose, "Assembly " + context.AssemblyPath + " does not reference any assemblies with updated API");
			}
			finally
			{
				context.Listener.Log(LogLevel.Verbose, "Time to check for API compatibility attribute: {0} ms", assemblyAPITimer.ElapsedMilliseconds);
			}

			return true;
		}

		private static CustomAttribute GetCompatibilityVersionFrom(AssemblyDefinition assembly, string apiVersion)
		{
			if (!assembly.HasCustomAttributes)
				return null;
			return assembly.CustomAttributes.SingleOrDefault(ca => ca.AttributeType.FullName == "UnityEngine.UnityAPICompatibilityVersionAttribute" &&
				ca.HasConstructorArguments &&
				ca.ConstructorArguments[0].Type == assembly.MainModule.TypeSystem.String &&
				(string)ca.ConstructorArguments[0].Value == apiVersion);
		}

		/// <summary>
		/// Splits each expression on path separators not preceded by a backslash and drops empty
		/// pieces. For example, with ':' as the separator, "a::b\:c" yields "a" and "b\:c" before
		/// each piece is unquoted and unescaped.
		/// </summary>
		private static IEnumerable<string> SearchPathsFrom(params string[] searchPathExpressions)
		{
			foreach (var searchPathExpression in searchPathExpressions)
			{
				var searchPaths = System.Text.RegularExpressions.Regex.Split(searchPathExpression, $"(?<!\\\\){Path.PathSeparator}").Where(path => !string.IsNullOrEmpty(path));
				var prunedSearchPaths = searchPaths.Select(p => APIUpdater.Framework.Util.StringExtensions.Unquote(p).UnEscape(Path.PathSeparator));
				foreach (var prunedSearchPath in prunedSearchPaths)
					yield return prunedSearchPath;
			}
		}

		private static void LogStartupTime(IAPIUpdaterListener logger, long timeStamp)
		{
			// timeStamp is compared as DateTime ticks. A non-positive stamp, or one later than
			// now, is skipped without logging.
			var duration = DateTime.Now.Ticks - timeStamp;
			if (timeStamp <= 0 || duration < 0)
				return; // Ignore.  Nothing to do.
			logger.Log(LogLevel.Verbose, "Time to start updater: {0} ms", (long)TimeSpan.FromTicks(duration).TotalMilliseconds);
		}
	}

}
