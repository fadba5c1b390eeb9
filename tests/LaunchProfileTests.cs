/*
 * Tests how LaunchProfile.ParseAsync turns a profile's other settings and the project's evaluated
 * properties into typed values. Given values are trimmed and normalized, missing ones fall back to
 * defaults, and an invalid machine or port throws with a fixed message. Every case parses a
 * profile named Remote with the RemoteMonoDebugger command, against properties whose ProjectName
 * is HelloMono.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using Xunit;

namespace SolveVia.RemoteMonoDebugger.Tests
{
    public class LaunchProfileTests
    {
        private static readonly ProjectProperties Properties =
            new ProjectProperties(new Dictionary<string, string> { ["ProjectName"] = "HelloMono" });

        private static Task<LaunchProfile> ParseAsync(Dictionary<string, object> settings) =>
            LaunchProfile.ParseAsync(new LaunchSettingsProfile("Remote", "RemoteMonoDebugger", settings), Properties);

        [Fact]
        public async Task ParseAsync_TakesTheGivenSettings()
        {
            LaunchProfile profile = await ParseAsync(new Dictionary<string, object>
            {
                ["RemoteMachine"] = "localhost",
                ["RemoteUser"] = "  pi ",
                ["IdentityFile"] = "C:\\keys\\id_rsa",
                ["RemoteDirectory"] = "apps\\hello",
                ["DebugPort"] = "50000",
                ["Arguments"] = "--verbose",
            });

            // The user "  pi " is trimmed to pi, and the remote directory's backslashes become
            // forward slashes. The port string "50000" becomes the integer 50000, while the
            // identity file path keeps its backslashes.
            Assert.Equal("localhost", profile.RemoteMachine);
            Assert.Equal("pi", profile.RemoteUser);
            Assert.Equal("C:\\keys\\id_rsa", profile.IdentityFilePath);
            Assert.Equal("apps/hello", profile.RemoteDirectory);
            Assert.Equal(50000, profile.DebugPort);
            Assert.Equal("--verbose", profile.Arguments);
        }

        [Fact]
        public async Task ParseAsync_FallsBackToTheUserTheProjectNameAndTheDefaultPort()
        {
            // USERNAME is set for the whole process, so the fallback user is fixed and stays set
            // for later tests.
            Environment.SetEnvironmentVariable("USERNAME", "developer");

            LaunchProfile profile = await ParseAsync(new Dictionary<string, object> { ["RemoteMachine"] = "localhost" });

            Assert.Equal("developer", profile.RemoteUser);
            // With no RemoteDirectory, ProjectName is used; an absent IdentityFile or Arguments
            // becomes an empty string rather than null.
            Assert.Equal("HelloMono", profile.RemoteDirectory);
            Assert.Equal(55555, profile.DebugPort);
            Assert.Equal("", profile.IdentityFilePath);
            Assert.Equal("", profile.Arguments);
        }

        /// <summary>
        /// A null value leaves the key out entirely, so the first row tests a missing machine and
        /// the second a whitespace-only one; the third shows that 1024 itself is refused.
        /// </summary>
        [Theory]
        [InlineData(null, null, "`RemoteMachine` not found in profile settings.")]
        [InlineData(" ", null, "`RemoteMachine` must not be blank.")]
        [InlineData("localhost", "1024", "`DebugPort` value of 1024 is not a valid port number.  It must be greater than 1024.")]
        public async Task ParseAsync_RefusesAMissingOrBlankMachineAndAPortOf1024OrLess(string remoteMachine, string debugPort, string message)
        {
            var settings = new Dictionary<string, object>();
            if (remoteMachine != null)
                settings["RemoteMachine"] = remoteMachine;
            if (debugPort != null)
                settings["DebugPort"] = debugPort;

            // ThrowsAsync requires the thrown type to be exactly Exception, not a subclass.
            Exception ex = await Assert.ThrowsAsync<Exception>(() => ParseAsync(settings));

            Assert.Equal(message, ex.Message);
        }
    }
}
