/*
 * Builds the text of a Visual Studio solution for a Windows player made as an IDE project, and
 * writes nothing to disk. The player project comes first and depends on a UnityPlayerStub project
 * and, for IL2CPP only, on Il2CppOutputProject. Each project gets rows for every solution
 * configuration and platform, and only the player project is switched to server configurations for
 * a server player.
 */
using System.Linq;
using System.Text;

namespace WinPlayerBuildProgram
{
    public static class WinPlayerVisualStudioProject
    {
        /// <summary>
        /// Each Project line starts with this type GUID, the one Visual Studio gives C++ projects.
        /// </summary>
        private const string CppProjectType = "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}";

        // The solution of the projects that SetupVisualStudioProject lays out beside it, in the configurations it fills under build/bin.
        public static string GetSolutionFileContents(string productName, bool il2Cpp, bool serverPlayer)
        {
            // Fixed GUIDs give the same solution on every build; Take drops Il2CppOutputProject
            // when il2Cpp is false, leaving 2 projects.
            var projects = new[]
            {
                (name: productName, guid: "{3A1C4D2E-5B6F-4A7C-8D9E-0F1A2B3C4D5E}"),
                (name: "UnityPlayerStub", guid: "{4B2D5E3F-6C7A-4B8D-9E0F-1A2B3C4D5E6F}"),
                (name: "Il2CppOutputProject", guid: "{5C3E6F4A-7D8B-4C9E-8F1A-2B3C4D5E6F7A}")
            }.Take(il2Cpp ? 3 : 2).ToArray();
            // The player is always first, so its GUID marks the one project that gets the
            // dependency section and server configurations.
            var player = projects[0].guid;
            // MasterWithLTCG exists only with IL2CPP: 4 configurations by 3 platforms give 12
            // solution rows, otherwise 3 by 3 give 9.
            var configurations = new[] { "Debug", "Release", "Master", "MasterWithLTCG" }.Take(il2Cpp ? 4 : 3).ToArray();
            // Each pair holds the solution platform and the project platform it maps to, so x86 in
            // the solution builds Win32 projects.
            var platforms = new[] { ("x86", "Win32"), ("x64", "x64"), ("ARM64", "ARM64") };

            var sln = new StringBuilder("Microsoft Visual Studio Solution File, Format Version 12.00\r\n# Visual Studio Version 17\r\n");
            foreach (var (name, guid) in projects)
            {
                sln.Append($"Project(\"{CppProjectType}\") = \"{name}\", \"{name}\\{name}.vcxproj\", \"{guid}\"\r\n");
                // The player lists every other project as a dependency, so Visual Studio builds
                // them before it.
                if (guid == player)
                    sln.Append("\tProjectSection(ProjectDependencies) = postProject\r\n")
                        .Append(string.Concat(projects.Skip(1).Select(p => $"\t\t{p.guid} = {p.guid}\r\n")))
                        .Append("\tEndProjectSection\r\n");
                sln.Append("EndProject\r\n");
            }

            sln.Append("Global\r\n\tGlobalSection(SolutionConfigurationPlatforms) = preSolution\r\n");
            foreach (var configuration in configurations)
                foreach (var (platform, _) in platforms)
                    sln.Append($"\t\t{configuration}|{platform} = {configuration}|{platform}\r\n");

            sln.Append("\tEndGlobalSection\r\n\tGlobalSection(ProjectConfigurationPlatforms) = postSolution\r\n");
            // Each project gets 2 rows per configuration and platform, 18 for a Mono solution. For
            // the server name, Server goes after Master or at the end: Release becomes
            // ReleaseServer, MasterWithLTCG becomes MasterServerWithLTCG.
            foreach (var (_, guid) in projects)
                foreach (var configuration in configurations)
                    foreach (var (platform, projectPlatform) in platforms)
                    {
                        // A server player builds the player project's server configurations: DebugServer, ..., MasterServerWithLTCG.
                        var projectConfiguration = serverPlayer && guid == player
                            ? configuration.Insert(configuration.StartsWith("Master") ? "Master".Length : configuration.Length, "Server")
                            : configuration;
                        // ActiveCfg picks the project configuration for the solution one, and
                        // Build.0 marks it to be built.
                        foreach (var key in new[] { "ActiveCfg", "Build.0" })
                            sln.Append($"\t\t{guid}.{configuration}|{platform}.{key} = {projectConfiguration}|{projectPlatform}\r\n");
                    }

            return sln.Append("\tEndGlobalSection\r\nEndGlobal\r\n").ToString();
        }
    }
}
