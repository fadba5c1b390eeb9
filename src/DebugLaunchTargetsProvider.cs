/*
 * Deploys a project's build output to a remote machine over OpenSSH, starts it there under mono
 * with a debugger agent listening, and attaches the debug adapter host to it. OnBeforeLaunchAsync
 * parses the profile, copies the output with scp and stores the user prefix, identity arguments,
 * directory and profile in fields. OnAfterLaunchAsync reuses those fields, so it must run after
 * OnBeforeLaunchAsync. It starts ssh, writes a temporary launch JSON and runs the
 * DebugAdapterHost.Launch command. DTE debugger and command events then decide whether the session
 * started, and they kill the ssh process when debugging ends or fails. QueryDebugTargetsAsync
 * returns no targets, so the whole launch happens inside these hooks.
 */
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.ProjectSystem.VS;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Process = System.Diagnostics.Process;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using EnvDTE;
using EnvDTE80;
using System.Runtime.CompilerServices;

namespace SolveVia.RemoteMonoDebugger
{
    /// <summary>
    /// The provider applies only to projects matching the capabilities expression, and
    /// SupportsProfile narrows it further to profiles whose CommandName is the debugger name.
    /// </summary>
    [Export(typeof(IDebugProfileLaunchTargetsProvider))]
    [AppliesTo(Constants.Capabilities)]
    [Order(100)]
    public class DebugLaunchTargetsProvider : IDebugProfileLaunchTargetsProvider
    {
        private readonly ConfiguredProject _configuredProject;
        private readonly IProjectThreadingService _threadingService;
        private DTE2 _dte;
        private DebuggerEvents _debuggerEvents;
        private CommandEvents _commandEvents;
        /// <summary>
        /// This is the local ssh process hosting the remote program. The Exited handler nulls it,
        /// and ExitProgram acts on it only while it is non-null.
        /// </summary>
        private Process _program;
        private string _projectDirectory;
        private string _launchJsonPath;
        private string _targetName;
        private string _remoteDirectory;
        /// <summary>
        /// Holds either an empty string or -i "path" with a trailing space, so it can be spliced
        /// directly in front of the next argument.
        /// </summary>
        private string _identityFileArgs;
        /// <summary>
        /// OnEnter sets this flag when the debugger reaches run mode. AfterExecuteCommand reads it
        /// once the launch command completes, to tell a started session from a failed one.
        /// </summary>
        private bool _enteredRunMode;
        /// <summary>
        /// Holds either an empty string or the user followed by '@'. For example, user dev and
        /// machine host give the target dev@host.
        /// </summary>
        private string _remoteUserArgsWithAt;
        private LaunchProfile _launchProfile;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int SearchPathW(
            string lpPath,
            string lpFileName,
            string lpExtension,
            int nBufferLength,
            [Out] StringBuilder lpBuffer,
            out IntPtr lpFilePart
        );

        /// <summary>
        /// Searches the Win32 search path, which includes PATH, for the executable and returns its
        /// full path. It returns null for a blank name, for a name that is not found, or for a path
        /// that does not fit the 260-character buffer.
        /// </summary>
        public static string FindExecutablePath(string executableName)
        {
            if (string.IsNullOrWhiteSpace(executableName))
                return null;

            // A null extension makes SearchPathW use the name as given. For example, scp is
            // searched as scp.exe, while tool.cmd is searched unchanged.
            string ext = Path.HasExtension(executableName) ? null : ".exe";

            const int MAX = 260;
            var sb = new StringBuilder(MAX);

            int result = SearchPathW(
                null,
                executableName,
                ext,
                sb.Capacity,
                sb,
                out IntPtr filePart
            );

            // SearchPathW returns 0 on failure and the required size when the buffer is too small,
            // so only a result within capacity means sb holds the path.
            if (result > 0 && result <= sb.Capacity)
                return sb.ToString();

            return null;
        }

        /// <summary>
        /// Returns the directory of this assembly, taken from its CodeBase URI as a local path. The
        /// bundled mono-debug.exe adapter is located through it.
        /// </summary>
        public static string GetExtensionInstallationDirectory()
        {
            var uri = new Uri(typeof(DebugLaunchTargetsProvider).Assembly.CodeBase, UriKind.Absolute);
            return Path.GetDirectoryName(uri.LocalPath);
        }

        [ImportingConstructor]
        public DebugLaunchTargetsProvider(ConfiguredProject configuredProject, IProjectThreadingService threadingService)
        {
            _configuredProject = configuredProject;
            _threadingService = threadingService;
        }

        public async Task OnBeforeLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile)
        {
            // The DTE service and the output pane both need the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            // Get DTE Interface
            var dte = ServiceProvider.GlobalProvider.GetService(typeof(DTE)) as DTE2;
            if (dte == null)
                throw new Exception($"Unable to get `{nameof(DTE)}` service.");
            _dte = dte;

            IProjectProperties projectProperties = _configuredProject.Services.ProjectPropertiesProvider.GetCommonProperties();

            await OutputPane.ActivateAsync();
            await OutputPane.ClearAsync();

            // The profile is reset so a failed parse leaves no profile from an earlier launch. The
            // parse error is shown in the pane and rethrown, which aborts the launch.
            _launchProfile = null;
            try
            {
                _launchProfile = await LaunchProfile.ParseAsync(profile, projectProperties);
            }
            catch (Exception ex)
            {
                await OutputPane.WriteLineAsync(ex.Message);
                throw;
            }
            _projectDirectory = Path.GetDirectoryName(_configuredProject.UnconfiguredProject.FullPath);
            string outputPath = await projectProperties.GetEvaluatedPropertyValueAsync("OutputPath");
            // Backslashes become forward slashes for the scp source path. A relative OutputPath
            // resolves against the project directory, which is set as the working directory below.
            string outputDirectory = outputPath.Replace("\\", "/");
            _targetName = await projectProperties.GetEvaluatedPropertyValueAsync("TargetName");

            _remoteDirectory = _launchProfile.RemoteDirectory;
            _remoteUserArgsWithAt = string.IsNullOrWhiteSpace(_launchProfile.RemoteUser) ? "" : _launchProfile.RemoteUser + "@";

            string scpPath = FindExecutablePath("scp");
            string message;
            if (string.IsNullOrWhiteSpace(scpPath))
            {
                message = $"`scp` not found in PATH.";
                await OutputPane.WriteLineAsync(message);
                throw new Exception(message);
            }
            _identityFileArgs = string.Empty;
            if (!string.IsNullOrWhiteSpace(_launchProfile.IdentityFilePath))
                _identityFileArgs = $"-i \"{_launchProfile.IdentityFilePath}\" ";
            using (Process scpProcess = new Process())
            {
                scpProcess.StartInfo.FileName = scpPath;
                scpProcess.StartInfo.Arguments = $"-o PasswordAuthentication=no -r {_identityFileArgs}{outputDirectory}*" +
                                                 $" {_remoteUserArgsWithAt}{_launchProfile.RemoteMachine}:{_remoteDirectory}";
                scpProcess.StartInfo.UseShellExecute = false;
                scpProcess.StartInfo.CreateNoWindow = false;
                scpProcess.StartInfo.WorkingDirectory = _projectDirectory;
                message = $"{scpProcess.StartInfo.FileName} {scpProcess.StartInfo.Arguments}";
                await OutputPane.WriteLineAsync($"Running `{message}`");
                scpProcess.Start();
                // The continuation may resume off the UI thread. OutputPane.WriteLineAsync
                // switches back to the main thread by itself.
                await scpProcess.WaitForExitAsync().ConfigureAwait(false);
                // A non-zero scp exit throws, so no program is started when the copy fails.
                if (scpProcess.ExitCode != 0)
                {
                    string error = $"`{message}` failed.  Exit code: {scpProcess.ExitCode}";
                    await OutputPane.WriteLineAsync(error);
                    throw new Exception(error);
                }
            }
        }

        public async Task OnAfterLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            string sshPath = FindExecutablePath("ssh");
            if (string.IsNullOrWhiteSpace(sshPath))
            {
                string message = $"`ssh` not found in PATH.";
                await OutputPane.WriteLineAsync(message);
                throw new Exception(message);
            }

            // The process is kept in a field so ExitProgram can kill it from the debugger event
            // handlers.
            _program = new Process();
            _program.StartInfo.FileName = sshPath;
            _program.StartInfo.Arguments = $"-o PasswordAuthentication=no -t {_identityFileArgs}{_remoteUserArgsWithAt}{_launchProfile.RemoteMachine} " +
                                           $"\"cd {_remoteDirectory} &&" +
                                           $" DISPLAY=:0.0" +
                                           $" mono --debugger-agent=transport=dt_socket,server=y,address=0.0.0.0:{_launchProfile.DebugPort}" +
                                           $" {_targetName}.exe {_launchProfile.Arguments}\"";
            _program.StartInfo.UseShellExecute = false;
            _program.StartInfo.CreateNoWindow = false;
            // Without EnableRaisingEvents the Exited handler would never be raised.
            _program.EnableRaisingEvents = true;
            _program.Exited += (sender, e) =>
            {
                if (sender is Process program)
                {
                    OutputPane.WriteLineAsync($"Program has exited.  Exit code: {program.ExitCode}.");
                    try
                    {
                        // The field is cleared only if it still refers to this process, so a
                        // process stored there later is left intact.
                        System.Threading.Interlocked.CompareExchange(ref _program, null, program);
                        program.Close();
                        program.Dispose();
                    }
                    catch
                    {
                        // ignored
                    }
                }
            };
            try
            {
                string adapterPath = Path.Combine(GetExtensionInstallationDirectory(), "mono-debug.exe");
                _launchJsonPath = Path.GetTempFileName();
                // The launch JSON describes an attach request to the mono agent at the remote
                // machine and debug port. Backslashes in the adapter path are doubled for JSON, so
                // C:\x\mono-debug.exe is written as C:\\x\\mono-debug.exe.
                File.WriteAllText(_launchJsonPath,
$@"
{{
    ""$adapter"": ""{adapterPath.Replace("\\", "\\\\")}"",
    ""type"": ""mono"",
    ""request"": ""attach"",
    ""address"": ""{_launchProfile.RemoteMachine}"",
    ""port"": {_launchProfile.DebugPort}
}}
");

                await OutputPane.WriteLineAsync($"Running `{_program.StartInfo.FileName} {_program.StartInfo.Arguments}`");
                _program.Start();

                // The handlers are attached before the launch command runs, so the run-mode and
                // after-execute events it raises are seen. The event objects are held in fields
                // because DTE event sources stop firing once their wrappers are collected.
                _enteredRunMode = false;
                _debuggerEvents = _dte.Events.DebuggerEvents;
                _debuggerEvents.OnEnterRunMode += OnEnter;
                _debuggerEvents.OnEnterDesignMode += OnExit;
                _commandEvents = _dte.Events.get_CommandEvents();  // Guid and Id are empty to get all commands
                _commandEvents.AfterExecute += AfterExecuteCommand;

                await OutputPane.WriteLineAsync("Launching debugger.");
                _dte.ExecuteCommand("DebugAdapterHost.Launch", $"/LaunchJson:{_launchJsonPath}");
            }
            catch (Exception ex)
            {
                // Any failure kills the ssh process and detaches whichever handlers were attached
                // before the exception is rethrown.
                await OutputPane.WriteLineAsync(ex.Message ?? "");
                ExitProgram();
                if (_debuggerEvents != null)
                {
                    _debuggerEvents.OnEnterRunMode -= OnEnter;
                    _debuggerEvents.OnEnterDesignMode -= OnExit;
                }
                if (_commandEvents != null)
                    _commandEvents.AfterExecute -= AfterExecuteCommand;
                throw;
            }
            finally
            {
                // The temporary JSON file is removed whether the launch succeeded or threw.
                if (_launchJsonPath != null)
                    File.Delete(_launchJsonPath);
            }
        }


        /// <summary>
        /// Kills the ssh process and waits for it to end. Exceptions, for example from a process
        /// that has already exited, are ignored.
        /// </summary>
        private void ExitProgram()
        {
            if (_program != null)
            {
                try
                {
                    _program.Kill();
                    _program.WaitForExit();
                }
                catch
                {
                    // ignored
                }
            }
        }


        /// <summary>
        /// Entering design mode means the debug session has ended. The handler therefore kills the
        /// remote program's ssh process and unsubscribes itself.
        /// </summary>
        private void OnExit(dbgEventReason reason)
        {
            var _ = OutputPane.WriteLineAsync("Debugger has exited.");
            ExitProgram();

            ThreadHelper.ThrowIfNotOnUIThread();
            _debuggerEvents.OnEnterDesignMode -= OnExit;
        }

        /// <summary>
        /// Records run mode once and then stops listening for it.
        /// </summary>
        private void OnEnter(dbgEventReason reason)
        {
            _enteredRunMode = true;

            ThreadHelper.ThrowIfNotOnUIThread();
            _debuggerEvents.OnEnterRunMode -= OnEnter;
        }

        /// <summary>
        /// Receives every executed command and reacts only to DebugAdapterHost.Launch with a
        /// /LaunchJson: argument. If run mode was not reached by then, the launch counts as failed:
        /// the program is killed and both debugger handlers are removed. The command handler
        /// removes itself in either case, so it reacts once per launch.
        /// </summary>
        private void AfterExecuteCommand(string guid, int id, object customIn, object customOut)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            Command cmd = _dte.Commands.Item(guid, id);
            if (    cmd.Name == "DebugAdapterHost.Launch"
                 && customIn is not null && customIn.ToString().StartsWith("/LaunchJson:"))
            {
                if (!_enteredRunMode)
                {
                    var _ = OutputPane.WriteLineAsync("Debugger did not enter run mode.  Exiting.");
                    ExitProgram();
                    _debuggerEvents.OnEnterRunMode -= OnEnter;
                    _debuggerEvents.OnEnterDesignMode -= OnExit;
                }
                else
                {
                    var _ = OutputPane.WriteLineAsync("Debugger has started.");
                }
                _commandEvents.AfterExecute -= AfterExecuteCommand;
            }
        }


        /// <summary>
        /// Returns an empty list, because deployment, start and attach are all done in the before-
        /// and after-launch hooks.
        /// </summary>
        public async Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile)
        {
            await Task.CompletedTask;
            return Array.Empty<IDebugLaunchSettings>();
        }

        public bool SupportsProfile(ILaunchProfile profile) => profile.CommandName == Constants.DebuggerName;
    }
}
