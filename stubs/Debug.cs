// Stand-in for Visual Studio's project system (CPS): launch profiles and the debug launch
// contracts. In Visual Studio the project system reads the profiles from the project's
// Properties/launchSettings.json; here the example and the tests create them.
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;

namespace Microsoft.VisualStudio.ProjectSystem.Debug
{
    public interface ILaunchProfile
    {
        string CommandName { get; }

        IDictionary<string, object> OtherSettings { get; }
    }

    public interface IDebugProfileLaunchTargetsProvider
    {
        bool SupportsProfile(ILaunchProfile profile);

        Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile);

        Task OnBeforeLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile);

        Task OnAfterLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile);
    }

    /// <summary>One profile of a launchSettings.json: its name, its "commandName", and its other keys.</summary>
    public class LaunchSettingsProfile : ILaunchProfile
    {
        public LaunchSettingsProfile(string name, string commandName, IDictionary<string, object> otherSettings)
        {
            Name = name;
            CommandName = commandName;
            OtherSettings = otherSettings;
        }

        public string Name { get; }

        public string CommandName { get; }

        public IDictionary<string, object> OtherSettings { get; }
    }
}
