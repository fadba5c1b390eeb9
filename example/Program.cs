/*
 * Takes a launchSettings.json path and a project file path. It prints every string property of
 * each debug property page rule, then builds a configured project whose only evaluated property is
 * ProjectName. For each profile in the JSON, it reports whether the debug launch targets provider
 * supports it and how many targets it returns. ReadProfiles yields profiles lazily, so each one is
 * parsed just before it is queried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Build.Framework.XamlTypes;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Newtonsoft.Json.Linq;

namespace SolveVia.RemoteMonoDebugger.Example
{
    /// <summary>
    /// Does Visual Studio's part: reads the launch profiles, shows the debug property page,
    /// and asks the extension which profiles it handles. It does not launch: that needs a running Visual Studio.
    /// </summary>
    internal static class Program
    {
        private static async Task<int> Main(string[] args)
        {
            // Exactly two arguments are required; exit code 2 marks a usage error and 0 a
            // completed run.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: RemoteMonoDebugger.Example.exe <launchSettings.json> <project file>");
                return 2;
            }

            foreach (Rule rule in new RuleProvider().GetRules())
            {
                Console.WriteLine($"Debug property page: {rule.Name} ({rule.DisplayName})");
                // Only StringProperty entries are printed; other property kinds on a rule are
                // skipped.
                foreach (StringProperty property in rule.Properties.OfType<StringProperty>())
                    Console.WriteLine($"  {property.Name} ({property.DisplayName}), default \"{property.Default}\"");
            }

            // The full path serves both as the project location and, without its extension, as
            // ProjectName; for example, C:\src\HelloMono\HelloMono.csproj gives HelloMono.
            string projectPath = Path.GetFullPath(args[1]);
            var project = new ConfiguredProject(projectPath, new Dictionary<string, string>
            {
                ["ProjectName"] = Path.GetFileNameWithoutExtension(projectPath)
            });
            var provider = new DebugLaunchTargetsProvider(project, threadingService: null);

            foreach (LaunchSettingsProfile profile in ReadProfiles(args[0]))
            {
                // Targets are queried for every profile, handled or not; default is the zero
                // DebugLaunchOptions value.
                var targets = await provider.QueryDebugTargetsAsync(default, profile);
                Console.WriteLine($"Profile {profile.Name} ({profile.CommandName}): " +
                                  $"{(provider.SupportsProfile(profile) ? "handled" : "not handled")} by the extension, " +
                                  $"{targets.Count} debug targets of its own");
            }
            return 0;
        }

        private static IEnumerable<LaunchSettingsProfile> ReadProfiles(string launchSettingsPath)
        {
            // The root must hold a "profiles" object, and each of its properties is one named
            // profile.
            var profiles = (JObject)JObject.Parse(File.ReadAllText(launchSettingsPath))["profiles"];
            foreach (JProperty profile in profiles.Properties())
            {
                // Every key except commandName goes into OtherSettings; scalar JSON values are
                // unwrapped to their .NET value (a string stays a string, an integer becomes a
                // long), while nested objects and arrays stay as tokens.
                var settings = ((JObject)profile.Value).Properties()
                    .Where(p => p.Name != "commandName")
                    .ToDictionary(p => p.Name, p => p.Value is JValue value ? value.Value : p.Value);
                // A profile without a commandName key gets a null CommandName.
                yield return new LaunchSettingsProfile(profile.Name, (string)profile.Value["commandName"], settings);
            }
        }
    }
}
