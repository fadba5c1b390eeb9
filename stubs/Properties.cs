// Stand-in for Visual Studio's project system (CPS): project properties and the rule provider
// contract that a debug property page is exported through.
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Microsoft.Build.Framework.XamlTypes;

namespace Microsoft.VisualStudio.ProjectSystem.Properties
{
    public interface IProjectProperties
    {
        Task<string> GetEvaluatedPropertyValueAsync(string propertyName);
    }

    public interface IProjectPropertiesProvider
    {
        IProjectProperties GetCommonProperties();
    }

    public interface IRuleObjectProvider
    {
        IReadOnlyCollection<Rule> GetRules();
    }

    /// <summary>Exports an <see cref="IRuleObjectProvider"/> under a name, for a context such as "Project".</summary>
    public sealed class ExportRuleObjectProviderAttribute : ExportAttribute
    {
        public ExportRuleObjectProviderAttribute(string name, string context) : base(typeof(IRuleObjectProvider))
        {
            Name = name;
            Context = context;
        }

        public string Name { get; }

        public string Context { get; }
    }

    /// <summary>A project's evaluated properties by name; like MSBuild, an undefined property evaluates to "".</summary>
    public class ProjectProperties : IProjectProperties, IProjectPropertiesProvider
    {
        private readonly IDictionary<string, string> _properties;

        public ProjectProperties(IDictionary<string, string> properties) => _properties = properties;

        public IProjectProperties GetCommonProperties() => this;

        public Task<string> GetEvaluatedPropertyValueAsync(string propertyName) =>
            Task.FromResult(_properties.TryGetValue(propertyName, out string value) ? value : string.Empty);
    }
}
