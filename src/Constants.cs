/*
 * Holds the shared names for this debugger's launch-profile setting keys, display strings and
 * project capability filter, plus the default debug port and the output pane identifier.
 * LaunchProfile reads settings by these keys, and RuleProvider declares properties under the same
 * keys.
 */
using System;

namespace SolveVia.RemoteMonoDebugger
{
    internal static class Constants
    {
        public const string DebuggerName = "RemoteMonoDebugger";
        public const string DisplayName = "Remote Mono Debugger";
        public const string Capabilities = "(CSharp | VB) & Managed & LaunchProfiles";

        public const string RemoteUser = "RemoteUser";
        public const string IdentityFile = "IdentityFile";
        public const string RemoteMachine = "RemoteMachine";
        public const string RemoteDirectory = "RemoteDirectory";
        public const string Arguments = "Arguments";
        public const string DebugPort = "DebugPort";
        /// <summary>
        /// This port is used when a profile has no DebugPort entry or one that does not parse;
        /// LaunchProfile rejects values at or below 1024.
        /// </summary>
        public const ushort DefaultDebugPort = 55555;
        public const string UsernameEnvironmentVariable = "USERNAME";

        public static readonly Guid OutputPane = Guid.Parse("EA9794FD-0C1B-41C5-A9A9-B356ACAB23BA");
    }
}
