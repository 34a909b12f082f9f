// Stand-ins for IL2CPP's C++ toolchain: IL2CPP is not rebuilt, its output is taken as it lies in the staging area.
namespace Unity.IL2CPP.Api
{
    public class EnvironmentData
    {
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public class PlatformBuildLogic
    {
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic.WindowsDesktop
{
    public class WindowsDesktopBuildLogic : PlatformBuildLogic
    {
        public WindowsDesktopBuildLogic(Api.EnvironmentData data)
        {
        }
    }
}
