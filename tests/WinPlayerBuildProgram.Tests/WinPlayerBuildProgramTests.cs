/*
 * Runs the Windows player build program end to end against the sample build.json in the stubs
 * folder and checks the files it leaves. Sample gives each build a new temporary folder, copies
 * the sample settings there with chosen keys overwritten, and points the sample's stubs/ and out/
 * paths at the stubs folder and that temporary folder. Build runs SetupPlayerBuild and returns the
 * Game folder, which the tests list or probe. The prerequisite check is also called directly on
 * configs made in code.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using PlayerBuildProgramLibrary.Data;
using Xunit;

namespace WinPlayerBuildProgram.Tests
{
    public class WinPlayerBuildProgramTests
    {
        /// <summary>
        /// Five levels up from the usual bin/&lt;configuration&gt;/&lt;framework&gt; output lead
        /// past the test project and tests/ to the repository root.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));

        // Writes the sample's settings, changed, into a new temporary folder that takes what they name under out/.
        static string[] Sample(out string root, params (string key, JsonNode value)[] settings)
        {
            // A new folder per call keeps one build from meeting another's leftovers, which the
            // prerequisite check would refuse.
            root = Directory.CreateTempSubdirectory().FullName;
            var json = JsonNode.Parse(File.ReadAllText($"{Stubs}/sample/build.json"));
            foreach (var (key, value) in settings)
                json.AsObject().Single(section => section.Value.AsObject().ContainsKey(key)).Value[key] = value;
            // Only strings starting with stubs/ or out/ are rewritten, matched by their opening
            // quote, so overridden values are too: "out/Variation" becomes "<root>/Variation".
            File.WriteAllText($"{root}/build.json", json.ToJsonString().Replace("\"stubs/", $"\"{Stubs}/").Replace("\"out/", $"\"{root}/"));
            return new[] { $"{root}/build.json" };
        }

        static string Build(params (string key, JsonNode value)[] settings)
        {
            new WinPlayerBuildProgram(Sample(out var root, settings)).SetupPlayerBuild();
            return $"{root}/Game";
        }

        static string[] FilesUnder(string dir)
            => Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(dir, f)).Order(StringComparer.Ordinal).ToArray();

        [Fact]
        public void MonoPlayer()
        {
            var args = Sample(out var root);
            new WinPlayerBuildProgram(args).SetupPlayerBuild();
            // Building again into the folder it just filled passes the prerequisite check.
            new WinPlayerBuildProgram(args).SetupPlayerBuild();

            // A Mono player is expected to hold the managed assemblies and the Mono runtime, with
            // no GameAssembly files.
            Assert.Equal(new[]
            {
                "Game.exe", "Game_Data/Managed/Assembly-CSharp.dll", "Game_Data/Plugins/lib_burst_generated.dll",
                "Game_Data/Resources/unity_builtin_extra", "Game_Data/app.info", "Game_Data/level0",
                "MonoBleedingEdge/EmbedRuntime/mono-2.0-bdwgc.dll", "UnityPlayer.dll"
            }, FilesUnder($"{root}/Game"));
        }

        [Fact]
        public void Il2CppPlayerWithPdbsAndNvidiaModule()
        {
            // IL2CPP, pdb copying and the NVIDIA module package together are expected to add
            // GameAssembly.dll, pdbs beside the executable, one pdb in the backup folder and two
            // NVIDIA libraries, while Managed goes away.
            var game = Build(("ScriptingBackend", "Il2Cpp"), ("CopyPdbFiles", true),
                ("VariationFolder", "stubs/sample/PlayerPackage/Variations/win64_player_development_il2cpp"),
                ("Packages", JsonNode.Parse("[{\"Name\": \"com.unity.modules.nvidia\"}]")));

            // Ordinal order puts nvngx_dlss.dll after UnityPlayer.pdb, as lower-case letters
            // follow upper-case ones.
            Assert.Equal(new[]
            {
                "Game.exe", "GameAssembly.dll", "GameAssembly.pdb", "Game_BackUpThisFolder_ButDontShipItWithYourGame/GameAssembly.pdb",
                "Game_Data/Plugins/lib_burst_generated.dll", "Game_Data/app.info", "Game_Data/il2cpp_data/Metadata/global-metadata.dat",
                "Game_Data/level0", "NVUnityPlugin.dll", "UnityPlayer.dll", "UnityPlayer.pdb", "nvngx_dlss.dll"
            }, FilesUnder(game));
        }

        [Fact]
        public void CoreClrPlayer()
        {
            // For CoreCLR only the runtime library's presence is checked.
            Assert.True(File.Exists($"{Build(("ScriptingBackend", "CoreCLR"))}/CoreCLR/coreclr.dll"));
        }

        [Fact]
        public void InstallIntoBuildsFolder()
        {
            // With InstallIntoBuildsFolder the output goes to the variation folder instead:
            // out/Variation becomes root/Variation, with data under DataSource and the runtime
            // under CoreCLR, and no Game folder is made.
            var game = Build(("InstallIntoBuildsFolder", true), ("ScriptingBackend", "CoreCLR"), ("VariationFolder", "out/Variation"));
            Assert.True(File.Exists($"{game}/../Variation/DataSource/level0"));
            Assert.True(File.Exists($"{game}/../Variation/CoreCLR/coreclr.dll"));
            Assert.False(Directory.Exists(game));
        }

        [Fact]
        public void MissingVariationIsReported()
        {
            // A VariationFolder that does not exist must fail with DirectoryNotFoundException
            // whose message ends with the hint.
            var e = Assert.Throws<DirectoryNotFoundException>(() => Build(("VariationFolder", "out/missing")));
            Assert.EndsWith("Did you build this variation?", e.Message);
        }

        [Fact]
        public void PlayerBuildIntoAVisualStudioSolutionIsRefused()
        {
            var args = Sample(out var root);
            Directory.CreateDirectory($"{root}/Game");
            File.WriteAllText($"{root}/Game/Game.sln", "");

            // Game.sln in the Game folder matches the solution case of the check, and the refusal
            // comes from the constructor, before SetupPlayerBuild runs.
            var e = Assert.Throws<InvalidOperationException>(() => new WinPlayerBuildProgram(args));
            Assert.Contains("Please build into an empty directory", e.Message);
        }

        /// <summary>
        /// Each row gives a leftover file, the backend, the IDE flag and whether the check must
        /// refuse. MonoBleedingEdge at the top refuses IL2CPP but not Mono; the build/bin and
        /// Il2CppOutputProject rows need the IDE flag and refuse only the other backend.
        /// </summary>
        [Theory]
        [InlineData("MonoBleedingEdge/mono.dll", ScriptingBackend.Mono, false, false)]
        [InlineData("MonoBleedingEdge/mono.dll", ScriptingBackend.Il2Cpp, false, true)]
        [InlineData("GameAssembly.dll", ScriptingBackend.CoreCLR, false, true)]
        [InlineData("UnityCommon.props", ScriptingBackend.Il2Cpp, false, true)]
        [InlineData("Game.exe", ScriptingBackend.Mono, true, true)]
        [InlineData("build/bin/x64/Debug/MonoBleedingEdge/mono.dll", ScriptingBackend.Il2Cpp, true, true)]
        [InlineData("build/bin/x64/Debug/MonoBleedingEdge/mono.dll", ScriptingBackend.Mono, true, false)]
        [InlineData("Il2CppOutputProject/Game.cpp", ScriptingBackend.Mono, true, true)]
        [InlineData("Il2CppOutputProject/Game.cpp", ScriptingBackend.Il2Cpp, true, false)]
        public void PrerequisiteChecksRefuseOnlyWhatDoesNotFitTheSettings(string existing, ScriptingBackend backend, bool generateIdeProject, bool refused)
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.GetDirectoryName($"{dir}/{existing}"));
            File.WriteAllText($"{dir}/{existing}", "");
            // The destination is Game.exe in the temporary folder, so that folder is searched, and
            // ProductName makes Game.sln the solution looked for.
            var config = new PlayerBuildConfig { DestinationPath = $"{dir}/Game.exe", ProductName = "Game", ScriptingBackend = backend, GenerateIdeProject = generateIdeProject };

            // Record.Exception gives null when the call does not throw, which turns a refusal into
            // a bool to compare.
            Assert.Equal(refused, Record.Exception(() => WinPlayerPrerequisiteChecks.CheckSafeProjectOverwrite(config)) != null);
            // Nothing is checked when installing into the Builds folder.
            config.InstallIntoBuildsFolder = true;
            WinPlayerPrerequisiteChecks.CheckSafeProjectOverwrite(config);
        }

        [Fact]
        public void ServerPlayerMonoSolution()
        {
            // A Mono server solution is expected to put runtime files under build/bin/x64/Release,
            // source and icon in the player project folder, and no executable; the player's Master
            // row maps to MasterServer.
            var game = Build(("GenerateIdeProject", true), ("ServerPlayer", true));

            Assert.Equal(new[] { "UnityCrashHandler64.exe", "UnityPlayer.dll" }, FilesUnder($"{game}/build/bin/x64/Release"));
            Assert.Equal(new[] { "Game.vcxproj", "Main.cpp", "WindowsPlayer.ico" }, FilesUnder($"{game}/Game"));
            Assert.False(File.Exists($"{game}/Game.exe"));
            Assert.Contains("<ScriptingBackend>mono</ScriptingBackend>", File.ReadAllText($"{game}/UnityCommon.props"));
            var sln = File.ReadAllText($"{game}/Game.sln");
            Assert.Contains("\"UnityPlayerStub\", \"UnityPlayerStub\\UnityPlayerStub.vcxproj\"", sln);
            Assert.Contains(".Master|x86.Build.0 = MasterServer|Win32", sln);
            Assert.DoesNotContain("Il2CppOutputProject", sln);
        }

        [Fact]
        public void Il2CppSolution()
        {
            // An IL2CPP solution adds Il2CppOutputProject with its IL2CPP copy, generated sources,
            // symbols and the MasterWithLTCG configuration.
            var game = Build(("GenerateIdeProject", true), ("ScriptingBackend", "Il2Cpp"));

            Assert.All(new[]
            {
                "Game/Managed/Assembly-CSharp.dll", "build/bin/Game_Data/il2cpp_data/Metadata/global-metadata.dat", "build/bin/x64/MasterWithLTCG/baselib.dll.lib",
                "Il2CppOutputProject/Source/il2cppOutput/Symbols/LineNumberMappings.json", "Il2CppOutputProject/IL2CPP/usymtool.exe"
            }, file => Assert.True(File.Exists($"{game}/{file}"), file));
            var vcxproj = File.ReadAllText($"{game}/Il2CppOutputProject/Il2CppOutputProject.vcxproj");
            // The project's command line must point usymtool at the copy inside the project rather
            // than at the editor's.
            Assert.Contains("--usymtool-path=\"$(ProjectDir)/IL2CPP/usymtool.exe\" --dont-deploy-baselib", vcxproj);
            Assert.Contains("<ClInclude Include=\"IL2CPP/libil2cpp/il2cpp-api.h\" />", vcxproj);
            var sln = File.ReadAllText($"{game}/Game.sln");
            Assert.Contains("\"Il2CppOutputProject\", \"Il2CppOutputProject\\Il2CppOutputProject.vcxproj\"", sln);
            // MasterWithLTCG appears only when the solution includes IL2CPP.
            Assert.Contains(".MasterWithLTCG|x64.Build.0 = MasterWithLTCG|x64", sln);
        }
    }
}
