// Stand-in for PlayerBuildProgramLibrary's VisualStudioProjectBuilder: plain MSBuild files for the player's solution.
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using NiceIO;

namespace PlayerBuildProgramLibrary
{
    public static class VisualStudioProjectBuilder
    {
        public static NPath SetupUnityCommonPropsFile(NPath dir, Dictionary<string, string> properties)
            => TextFile.Setup(dir.Combine("UnityCommon.props"),
                Project($"<PropertyGroup>\n{string.Concat(properties.Select(p => $"<{p.Key}>{p.Value}</{p.Key}>\n"))}</PropertyGroup>"));

        public static string MakeProjectItems(IEnumerable<NPath> files, NPath projectDir, bool relativePaths, string prefix)
            => string.Concat(files.Select(f => $"<{ItemType(f)} Include=\"{f.RelativeTo(projectDir)}\" />\n"));

        public static NPath SetupProjectFiltersFileContents(NPath vcxproj, IEnumerable<NPath> files, NPath dir)
        {
            var items = files.Select(f => (file: f, filter: f.Parent.RelativeTo(dir).ToString().Replace('/', '\\'))).ToArray();
            var filters = items.SelectMany(i => i.filter.Split('\\').Select((_, n) => string.Join("\\", i.filter.Split('\\').Take(n + 1)))).Distinct();
            return TextFile.Setup($"{vcxproj}.filters", Project(
                $"<ItemGroup>\n{string.Concat(filters.Select(f => $"<Filter Include=\"{f}\" />\n"))}</ItemGroup>\n<ItemGroup>\n"
                + string.Concat(items.Select(i => $"<{ItemType(i.file)} Include=\"{i.file.RelativeTo(vcxproj.Parent)}\"><Filter>{i.filter}</Filter></{ItemType(i.file)}>\n"))
                + "</ItemGroup>"));
        }

        public static string GetIl2CppProjectFileContent(Architecture[] architectures, string items, string[] defines, string[] switches, string outDir, string toolset)
        {
            var platforms = architectures.Select(a => a == Architecture.x86 ? "Win32" : a == Architecture.Arm64 ? "ARM64" : "x64");
            var configurations = from c in new[] { "Debug", "Release", "Master", "MasterWithLTCG" }
                from p in platforms
                select $"<ProjectConfiguration Include=\"{c}|{p}\"><Configuration>{c}</Configuration><Platform>{p}</Platform></ProjectConfiguration>\n";
            return Project($@"<ItemGroup>
{string.Concat(configurations)}</ItemGroup>
<Import Project=""$(VCTargetsPath)\Microsoft.Cpp.Default.props"" />
<PropertyGroup>
<ConfigurationType>Makefile</ConfigurationType>
<PlatformToolset>{toolset}</PlatformToolset>
<OutDir>{outDir}\</OutDir>
<NMakePreprocessorDefinitions>{string.Join(";", defines)}</NMakePreprocessorDefinitions>
<NMakeBuildCommandLine>""$(ProjectDir)IL2CPP\build\deploy\il2cpp.exe"" {string.Join(" ", switches)}</NMakeBuildCommandLine>
</PropertyGroup>
<Import Project=""$(VCTargetsPath)\Microsoft.Cpp.props"" />
<ItemGroup>
{items}</ItemGroup>
<Import Project=""$(VCTargetsPath)\Microsoft.Cpp.targets"" />");
        }

        static string ItemType(NPath file) => file.HasExtension("h") ? "ClInclude" : "ClCompile";

        static string Project(string body)
            => $"<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">\n{body}\n</Project>\n";
    }
}
