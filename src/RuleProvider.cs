/*
 * Declares the property-page schema for launch profiles whose command name is the debugger name.
 * The launch profile UI uses it to show and save Remote Machine, Remote User, Identity File,
 * Remote Directory, Debug Port and Arguments. The rule is built lazily, once per provider
 * instance, and returned as a single-item list. Its property names are the same Constants keys
 * that LaunchProfile reads from OtherSettings, so renaming a key on one side breaks the other.
 */
using Microsoft.Build.Framework.XamlTypes;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using System;
using System.Collections.Generic;

namespace SolveVia.RemoteMonoDebugger
{
    [Microsoft.VisualStudio.ProjectSystem.AppliesTo(Constants.Capabilities)]
    [ExportRuleObjectProvider("SolveVia.RemoteMonoDebugger.RuleProvider", "Project")]
    [Microsoft.VisualStudio.ProjectSystem.Order(0)]
    public class RuleProvider : IRuleObjectProvider
    {
        private static List<Rule> CreateRules()
        {
            Rule remoteMonoDebuggerRule = new Rule();
            // Every field and property is set between BeginInit and EndInit.
            remoteMonoDebuggerRule.BeginInit();

            remoteMonoDebuggerRule.Name = Constants.DebuggerName;  // "CommandName" property from 'launchSettingsSchema.json'
            remoteMonoDebuggerRule.Description = "For remotely deploying, running, and debugging Mono applications.";
            remoteMonoDebuggerRule.DisplayName = Constants.DisplayName;
            // The commandNameBasedDebugger template together with the CommandName metadata tie
            // this page to profiles with that command name.
            remoteMonoDebuggerRule.PageTemplate = "commandNameBasedDebugger";
            remoteMonoDebuggerRule.Metadata["CommandName"] = Constants.DebuggerName;
            remoteMonoDebuggerRule.Metadata["ImageMonikerGuid"] = Guid.Parse("AE27A6B0-E345-4288-96DF-5EAF394EE369");  // KnownMonikers.GenericSecurity
            remoteMonoDebuggerRule.Metadata["ImageMonikerId"] = 1173; // KnownMonikers.GenericSecurity

            // Values are stored in the launch profile itself and do not vary by build
            // configuration.
            remoteMonoDebuggerRule.DataSource = new DataSource
            {
                Persistence = "LaunchProfile",
                HasConfigurationCondition = false,
                ItemType = "LaunchProfile"
            };

            remoteMonoDebuggerRule.Properties.Add(new StringProperty
            {
                Name = Constants.RemoteMachine,
                DisplayName = "Remote Machine",
                Description = "The IP address or hostname of the remote target machine where the program to be debugged will be deployed an executed.",
                Default = string.Empty
            });
            // The default user is taken from the local USERNAME when the rule is created, and
            // falls back to empty when unset. LaunchProfile applies the same fallback again at
            // parse time.
            string defaultRemoteUser = Environment.GetEnvironmentVariable(Constants.UsernameEnvironmentVariable);
            if (string.IsNullOrWhiteSpace(defaultRemoteUser)) defaultRemoteUser = string.Empty;
            remoteMonoDebuggerRule.Properties.Add(new StringProperty
            {
                Name = Constants.RemoteUser,
                DisplayName = "Remote User",
                Description = "The remote user id for SSH authentication.  If blank it will default to the current user (i.e. %USERNAME%).",
                Default = defaultRemoteUser
            });
            // The file subtype marks the value as a file path. Blank leaves the identity choice to
            // ssh, because the provider then adds no -i argument.
            remoteMonoDebuggerRule.Properties.Add(new StringProperty
            {
                Name = Constants.IdentityFile,
                DisplayName = "Identity File",
                Description = "The identity file to use for SSH authentication.  See the `-i identity_file` argument OpenSSH's `ssh` program.  Leave blank to use the `ssh` defaults.",
                Default = string.Empty,
                Subtype = "file"
            });
            // A blank value makes LaunchProfile substitute the project name.
            remoteMonoDebuggerRule.Properties.Add(new StringProperty
            {
                Name = Constants.RemoteDirectory,
                DisplayName = "Remote Directory",
                Description = "The directory on the remote machine where the program files will be deployed to. If blank it will default to $HOME/$(ProjectName)/.",
                Default = string.Empty
            });
            // The port is stored as the string "55555" and parsed as a ushort by LaunchProfile,
            // which rejects values at or below 1024.
            remoteMonoDebuggerRule.Properties.Add(new StringProperty
            {
                Name = Constants.DebugPort,
                DisplayName = "Debug Port",
                Description = $"The network port on the remote machine that Mono debugger server should use. If blank, it will default to {Constants.DefaultDebugPort}.",
                Default = $"{Constants.DefaultDebugPort}"
            });
            remoteMonoDebuggerRule.Properties.Add(new StringProperty
            {
                Name = Constants.Arguments,
                DisplayName = "Arguments",
                Description = "Arguments to pass to the program being debugged.",
                Default = string.Empty
            });
            remoteMonoDebuggerRule.EndInit();

            return new List<Rule>() { remoteMonoDebuggerRule };
        }

        /// <summary>
        /// The rule list is built on the first GetRules call and reused afterwards. Lazy's default
        /// mode runs CreateRules only once even with concurrent callers.
        /// </summary>
        private readonly Lazy<List<Rule>> _rules = new Lazy<List<Rule>>(CreateRules);

        public IReadOnlyCollection<Rule> GetRules()
        {
            return _rules.Value;
        }
    }
}
