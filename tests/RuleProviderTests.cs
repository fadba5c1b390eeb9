/*
 * Checks that RuleProvider gives exactly one rule, the RemoteMonoDebugger debug page. It is shown
 * for profiles with that command name and stored in the launch profile itself, with six properties
 * in a fixed order.
 */
using System.Linq;
using Microsoft.Build.Framework.XamlTypes;
using Xunit;

namespace SolveVia.RemoteMonoDebugger.Tests
{
    public class RuleProviderTests
    {
        [Fact]
        public void GetRules_GivesTheDebugPropertyPageKeptInTheLaunchProfile()
        {
            Rule rule = Assert.Single(new RuleProvider().GetRules());

            Assert.Equal("RemoteMonoDebugger", rule.Name);
            Assert.Equal("commandNameBasedDebugger", rule.PageTemplate);
            Assert.Equal("RemoteMonoDebugger", rule.Metadata["CommandName"]);
            Assert.Equal("LaunchProfile", rule.DataSource.Persistence);
            Assert.Equal(new[] { "RemoteMachine", "RemoteUser", "IdentityFile", "RemoteDirectory", "DebugPort", "Arguments" },
                         rule.Properties.Select(p => p.Name));
            // The DebugPort default is the string "55555", the same port ParseAsync falls back to.
            Assert.Equal("55555", rule.Properties.OfType<StringProperty>().Single(p => p.Name == "DebugPort").Default);
        }
    }
}
