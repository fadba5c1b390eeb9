// Stand-in for Visual Studio's project system (CPS): the Visual Studio side types that the
// debug launch targets provider takes. Visual Studio hands them in; nothing here calls their members.
namespace Microsoft.VisualStudio.ProjectSystem.VS
{
    public interface IProjectThreadingService
    {
    }
}

namespace Microsoft.VisualStudio.ProjectSystem.VS.Debug
{
    public enum DebugLaunchOptions
    {
    }

    public interface IDebugLaunchSettings
    {
    }
}
