/*
 * Checks that the provider claims a profile by its command name. A RemoteMonoDebugger profile is
 * supported, a plain Project profile is not, and even a supported profile yields an empty target
 * list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Xunit;

namespace SolveVia.RemoteMonoDebugger.Tests
{
    public class DebugLaunchTargetsProviderTests
    {
        [Fact]
        public async Task Provider_HandlesOnlyRemoteMonoDebuggerProfilesAndGivesNoTargetsOfItsOwn()
        {
            // The path does not need to exist, since the configured project only stores it
            // alongside ProjectName.
            var project = new ConfiguredProject("/home/developer/HelloMono/HelloMono.csproj",
                                                new Dictionary<string, string> { ["ProjectName"] = "HelloMono" });
            var provider = new DebugLaunchTargetsProvider(project, threadingService: null);
            var remote = new LaunchSettingsProfile("Remote", "RemoteMonoDebugger",
                                                   new Dictionary<string, object> { ["RemoteMachine"] = "localhost" });
            var local = new LaunchSettingsProfile("HelloMono", "Project", new Dictionary<string, object>());

            Assert.True(provider.SupportsProfile(remote));
            Assert.False(provider.SupportsProfile(local));
            Assert.Empty(await provider.QueryDebugTargetsAsync(default, remote));
        }
    }
}
