/*
 * Routes all of the debugger's status and error messages to one Visual Studio output pane, and
 * registers an async package for the extension. The pane is found or created inside OutputPane's
 * static constructor. Every public method switches to the main thread before touching the pane.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Threading;

namespace SolveVia.RemoteMonoDebugger
{
    internal static class OutputPane
    {
        private static readonly IVsOutputWindowPane _pane;

        /// <summary>
        /// Static constructor that initializes the Output Pane.
        /// </summary>
        static OutputPane()
        {
            // The static constructor runs on the first access to OutputPane, so that access must
            // happen on the UI thread. The launch provider first calls OutputPane only after
            // switching to the main thread.
            ThreadHelper.ThrowIfNotOnUIThread();

            IVsOutputWindow output = (IVsOutputWindow)ServiceProvider.GlobalProvider.GetService(typeof(SVsOutputWindow));
            if (output is null)
                throw new Exception($"Unable to get `{nameof(IVsOutputWindow)}` service.");

            Guid customGuid = Constants.OutputPane;
            // An existing pane with this GUID is reused and a new one is created only when none
            // exists, so repeated launches write to the same pane.
            output.GetPane(ref customGuid, out _pane);
            if (_pane is null)
            {
                output.CreatePane(ref customGuid, Constants.DisplayName, fInitVisible: 1, fClearWithSolution: 0);
                output.GetPane(ref customGuid, out _pane);
            }
            _pane.Activate();
            _pane.Clear();
        }

        /// <summary>
        /// Writes the specified string to the Output Pane.
        /// </summary>
        /// <param name="message">The string to write.</param>
        public static async Task WriteLineAsync(string message)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // OutputString writes the text exactly as given, so the line break is appended here.
            _pane.OutputString(message + "\n");
        }

        public static async Task ActivateAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            _pane.Activate();
        }

        public static async Task ClearAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            _pane.Clear();
        }
    }

    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid(Package.PackageGuidString)]
    public sealed class Package : AsyncPackage
    {
        /// <summary>
        /// Package GUID string.
        /// </summary>
        public const string PackageGuidString = "27ff2f7c-c205-4b2f-8cb8-1d341c669e4e";

        /// <summary>
        /// Initialization only switches to the main thread and performs no other setup.
        /// </summary>
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
        }
    }
}
