/*
 * Turns a launch profile's free-form OtherSettings into typed values for remote deployment: user,
 * identity file, host, remote directory, program arguments and debug port. ParseAsync fills in
 * defaults and throws with a readable message for a missing or blank host or a low port. The
 * launch provider prints that message and rethrows it. The properties can only be set through the
 * private constructor.
 */
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using System;
using System.Threading.Tasks;

namespace SolveVia.RemoteMonoDebugger
{
    internal class LaunchProfile
    {
        private readonly ILaunchProfile _profile;

        public static async Task<LaunchProfile> ParseAsync(ILaunchProfile profile, IProjectProperties projectProperties)
        {
            // The user starts as the local USERNAME variable, and a non-blank profile value,
            // trimmed, replaces it. If both are missing the user is null, which the provider
            // treats as blank, so no user@ prefix is added.
            string remoteUserString = Environment.GetEnvironmentVariable(Constants.UsernameEnvironmentVariable);
            if (profile.OtherSettings.TryGetValue(Constants.RemoteUser, out object remoteUserObject))
            {
                string s = remoteUserObject.ToString();
                if (!string.IsNullOrWhiteSpace(s))
                    remoteUserString = s.Trim();
            }

            string identityFilePathString = string.Empty;
            if (profile.OtherSettings.TryGetValue(Constants.IdentityFile, out object identityFileObject))
            {
                string s = identityFileObject.ToString();
                if (!string.IsNullOrWhiteSpace(s))
                    identityFilePathString = s;
            }

            // The host is the only required setting: a missing key, a null value or whitespace all
            // throw.
            if (!profile.OtherSettings.TryGetValue(Constants.RemoteMachine, out object remoteMachineObject) || remoteMachineObject is null)
                throw new Exception($"`{Constants.RemoteMachine}` not found in profile settings.");
            string remoteMachineString = remoteMachineObject.ToString();
            if (string.IsNullOrWhiteSpace(remoteMachineString))
                throw new Exception($"`{Constants.RemoteMachine}` must not be blank.");

            // Note that the forward slash is intentional.  This needs to be compatible with
            // Unix paths on the remote machine.
            string remoteDirectoryString = ""; // $HOME
            // The return value is ignored because a missing key leaves the out value null, and the
            // null check below covers that case.
            profile.OtherSettings.TryGetValue(Constants.RemoteDirectory, out object remoteDirectoryObject);
            if (remoteDirectoryObject is not null)
            {
                string s = remoteDirectoryObject.ToString();
                if (!string.IsNullOrWhiteSpace(s))
                    remoteDirectoryString = s;
            }
            // A blank directory falls back to the project name, which is used as a path relative
            // to where scp and ssh start on the remote machine.
            if (string.IsNullOrWhiteSpace(remoteDirectoryString))
            {
                remoteDirectoryString = await projectProperties.GetEvaluatedPropertyValueAsync("ProjectName");
            }
            // Example: Apps\MyApp becomes Apps/MyApp.
            remoteDirectoryString = remoteDirectoryString.Replace("\\", "/");

            ushort debugPortNumber = Constants.DefaultDebugPort;
            // An unparsable value keeps the default. For example, "abc" or "70000", which exceeds
            // the ushort range, stays 55555 and passes, while "80" parses and then throws. The
            // check runs only when the key is present.
            if (profile.OtherSettings.TryGetValue(Constants.DebugPort, out object portObject))
            {
                if (ushort.TryParse(portObject.ToString(), out ushort p))
                    debugPortNumber = p;
                if (debugPortNumber <= 1024)
                    throw new Exception($"`{Constants.DebugPort}` value of {debugPortNumber} is not a valid port number.  It must be greater than 1024.");
            }

            string argumentsString = string.Empty;
            // The arguments are kept verbatim and later placed inside the quoted ssh remote
            // command.
            if (profile.OtherSettings.TryGetValue(Constants.Arguments, out object argumentsObject))
                argumentsString = argumentsObject.ToString();

            return new LaunchProfile(profile, remoteUserString, identityFilePathString, remoteMachineString, remoteDirectoryString, argumentsString, debugPortNumber);
        }

        private LaunchProfile(ILaunchProfile profile, string remoteUser, string identityFilePath, string remoteMachine, string remoteDirectory, string arguments, ushort debugPort)
        {
            _profile = profile;
            RemoteUser = remoteUser;
            IdentityFilePath = identityFilePath;
            RemoteMachine = remoteMachine;
            RemoteDirectory = remoteDirectory;
            Arguments = arguments;
            DebugPort = debugPort;
        }

        public string RemoteUser { get; private set; }
        public string RemoteMachine { get; private set; }
        public string RemoteDirectory { get; private set; }
        public string Arguments { get; private set; }
        public ushort DebugPort { get; private set; }
        public string IdentityFilePath { get; private set; }
    }
}
