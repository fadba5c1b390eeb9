// Stand-in for Visual Studio's project system (CPS): the attributes and the configured project
// that the extension uses. In Visual Studio the project system creates the configured project;
// here the example and the tests create it from a project file's path and its evaluated properties.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.ProjectSystem.Properties;

namespace Microsoft.VisualStudio.ProjectSystem
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class AppliesToAttribute : Attribute
    {
        public AppliesToAttribute(string appliesTo) => AppliesTo = appliesTo;

        public string AppliesTo { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class OrderAttribute : Attribute
    {
        public OrderAttribute(int orderPrecedence) => OrderPrecedence = orderPrecedence;

        public int OrderPrecedence { get; }
    }

    public class UnconfiguredProject
    {
        public UnconfiguredProject(string fullPath) => FullPath = fullPath;

        public string FullPath { get; }
    }

    public class ConfiguredProjectServices
    {
        public ConfiguredProjectServices(IProjectPropertiesProvider projectPropertiesProvider) => ProjectPropertiesProvider = projectPropertiesProvider;

        public IProjectPropertiesProvider ProjectPropertiesProvider { get; }
    }

    public class ConfiguredProject
    {
        public ConfiguredProject(string fullPath, IDictionary<string, string> properties)
        {
            UnconfiguredProject = new UnconfiguredProject(fullPath);
            Services = new ConfiguredProjectServices(new ProjectProperties(properties));
        }

        public UnconfiguredProject UnconfiguredProject { get; }

        public ConfiguredProjectServices Services { get; }
    }
}
