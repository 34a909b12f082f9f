/*
 * Works out where a Windows desktop player build puts its data, plugins and native libraries, and
 * registers the build nodes that copy or generate those files. There are three output layouts,
 * chosen from the build config flags: install into the variation folder, generate a Visual Studio
 * solution, or place a player executable at DestinationPath. SetupPlayerBuild gathers the base
 * class steps, then resources, player binaries and the IDE project. Each step returns the NPath
 * nodes it set up. The constructor must run first, because it loads WinPlayerBuildConfig, which
 * VariationDir and several branches read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bee.Core;
using Bee.Tools;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;
using Unity.BuildSystem.NativeProgramSupport;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Bee.BuildLogic.WindowsDesktop;
using WinPlayerBuildProgram.Data;
using NiceIO;

namespace WinPlayerBuildProgram
{
    /// <summary>
    /// Windows desktop specialisation of the player build program; the overridden paths below
    /// decide where every copy step writes.
    /// </summary>
    public class WinPlayerBuildProgram : PlayerBuildProgramBase
    {
        /// <summary>
        /// The checks run in order, so InstallIntoBuildsFolder wins even when GenerateIdeProject is
        /// also set. In the default case, DestinationPath C:/Out/Game.exe gives C:/Out/Game_Data.
        /// </summary>
        protected override NPath PlayerDataDir
        {
            get
            {
                if (PlayerBuildConfig.InstallIntoBuildsFolder)
                    return $"{VariationDir}/DataSource";

                if (PlayerBuildConfig.GenerateIdeProject)
                    return $"{IdeProjectRootDirectory}/build/bin/{PlayerBuildConfig.ProductName}_Data";

                return $"{DestinationPath.Parent}/{DestinationPath.FileNameWithoutExtension}_Data";
            }
        }

        /// <summary>
        /// Follows whichever PlayerDataDir layout is in effect.
        /// </summary>
        protected override NPath PlayerPluginsDir => $"{PlayerDataDir}/Plugins";

        /// <summary>
        /// Burst plugins are taken from the staging area, not from the variation folder.
        /// </summary>
        protected override NPath BurstPluginSourcePath => PlayerBuildConfig.StagingArea + "/Data/Plugins";

        /// <summary>
        /// Native libraries sit beside the executable; in IDE mode this is the project root, the
        /// same directory IdeProjectRootDirectory returns.
        /// </summary>
        protected override NPath PlayerLibDir => DestinationPath.Parent;
        protected override NPath BaseLibDir => VariationDir;
        protected override string Il2CppPlatformName => "WindowsDesktop";
        /// <summary>
        /// Throws outside IDE mode, so read it only on paths guarded by GenerateIdeProject, as
        /// PlayerDataDir and SetupVisualStudioProject do.
        /// </summary>
        private NPath IdeProjectRootDirectory
        {
            get
            {
                if (!PlayerBuildConfig.GenerateIdeProject)
                    throw new InvalidOperationException("Not generating an IDE project");
                return DestinationPath.Parent;
            }
        }

        /// <summary>
        /// Supplies the WindowsDesktop IL2CPP build logic to the base class.
        /// </summary>
        protected override PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data) => new WindowsDesktopBuildLogic(data);

        WinPlayerBuildConfig WinPlayerBuildConfig { get; }
        /// <summary>
        /// Depends on WinPlayerBuildConfig, which the constructor assigns.
        /// </summary>
        private NPath VariationDir => WinPlayerBuildConfig.VariationFolder;

        /// <summary>
        /// Generated IL2CPP code is linked as a DLL on this platform.
        /// </summary>
        protected override NPath GeneratedCodeLibraryExtension { get; } = ".dll";

        /// <summary>
        /// Loads the Windows-specific config before the overwrite check, so later members can rely
        /// on it.
        /// </summary>
        public WinPlayerBuildProgram(string[] args) : base(args)
        {
            WinPlayerBuildConfig = m_Context.InputData.Get<WinPlayerBuildConfig>();

            try
            {
                WinPlayerPrerequisiteChecks.CheckSafeProjectOverwrite(PlayerBuildConfig);
            }
            catch (Exception e)
            {
                // Prints the message with an "error:" prefix, then rethrows with the original
                // stack, so the build still fails.
                Console.WriteLine("error:  " + e.Message);
                throw;
            }

            ((Backend)m_Context.Backend).AddExtensionToBeScannedByHashInsteadOfTimeStamp(".exe");
        }

        /// <summary>
        /// Base setup runs first, then app info, resources, player binaries and finally the Visual
        /// Studio project, which returns nothing unless GenerateIdeProject is set.
        /// </summary>
        public override IEnumerable<NPath> SetupPlayerBuild()
        {
            var setupActions = new List<NPath>();

            setupActions.Add(base.SetupPlayerBuild());
            setupActions.Add(base.SetupAppInfo());
            setupActions.Add(SetupResources());
            setupActions.Add(SetupPlayer());
            setupActions.Add(SetupVisualStudioProject());
            return setupActions;
        }

        /// <summary>
        /// Copies the variation's Data/Resources into the player data folder's Resources directory.
        /// The target is the first argument and the source the second, as in the other FilesHelper
        /// calls.
        /// </summary>
        private IEnumerable<NPath> SetupResources()
            => FilesHelper.SetupCopyOfExistingFilesInDirectory($"{PlayerDataDir}/Resources", $"{VariationDir}/Data/Resources");

        /// <summary>
        /// The IDE layout copies nothing here, the builds-folder layout copies only CoreCLR files,
        /// and the default layout copies the exe, native binaries and backend-specific extras.
        /// </summary>
        private IEnumerable<NPath> SetupPlayer()
        {
            // For Ide project we don't copy WindowsPlayer.exe. We import it as a code project.
            // We also don't need the other files (vc libs)
            var ret = new List<NPath>();

            if (PlayerBuildConfig.GenerateIdeProject)
                return ret;

            if (PlayerBuildConfig.InstallIntoBuildsFolder)
            {
                // The normal flow when generating an editor is that the editor copies over all unsigned executables from
                // Variations/foo to Data/PlaybackEngines/WindowsStandaloneSupport
                // But we're not running editor code when BICing, so that doesn't run.
                // That's why we just need to make sure we copy over unsigned executables here
                if(PlayerBuildConfig.ScriptingBackend == ScriptingBackend.CoreCLR)
                {
                    // Copies from the shared CoreCLR folder for the architecture into the
                    // variation's CoreCLR folder. For example, architecture x64 reads
                    // CoreCLRSharedFolder/x64/CoreCLR.
                    ret.Add(FilesHelper.SetupCopyOfExistingFilesInDirectory(VariationDir.Combine("CoreCLR"), CoreCLRSharedFolder.Combine(PlayerBuildConfig.Architecture + "/CoreCLR")));
                }

                return ret;
            }

            // The staged WindowsPlayer.exe is copied and renamed to DestinationPath, so the
            // executable takes the product's file name.
            ret.Add(FilesHelper.SetupCopyFile(DestinationPath, PlayerBuildConfig.StagingArea + "/WindowsPlayer.exe"));

            // Throws DirectoryNotFoundException if the variation folder was never built.
            ret.AddRange(SetupVariationNativeBinaries(PlayerLibDir, VariationDir));

            if(PlayerBuildConfig.ScriptingBackend == ScriptingBackend.CoreCLR)
            {
                // The same shared CoreCLR files go beside the player, in its CoreCLR subfolder.
                ret.Add(FilesHelper.SetupCopyOfExistingFilesInDirectory(PlayerLibDir.Combine("CoreCLR"), CoreCLRSharedFolder.Combine(PlayerBuildConfig.Architecture + "/CoreCLR")));
            }

            // Copy pdb files for Il2Cpp
            if(PlayerBuildConfig.ScriptingBackend == ScriptingBackend.Il2Cpp)
            {
                // GameAssembly.pdb always goes to the backup dir under IL2CPP; a copy next to the
                // player is made only when CopyPdbFiles is set.
                ret.Add(FilesHelper.SetupCopyFileTo(PlayerBackupDir, $"{Il2CppOutput}/build/GameAssembly.pdb"));
                if (WinPlayerBuildConfig.CopyPdbFiles)
                    ret.Add(FilesHelper.SetupCopyFileTo(PlayerLibDir, $"{Il2CppOutput}/build/GameAssembly.pdb"));
            }

            return ret;
        }

        /// <summary>
        /// Debug and Release both map to the development variation and Master to nondevelopment.
        /// For example, x64/Release with a server player on IL2CPP reads
        /// win64_server_development_il2cpp.
        /// </summary>
        private IEnumerable<NPath> SetupVisualStudioProject()
        {
            if (!PlayerBuildConfig.GenerateIdeProject)
                return Array.Empty<NPath>();

            // Variation folders that do not exist are filtered out before their binaries are
            // copied, so missing architectures are skipped instead of failing.
            var variationsBase = $"{PlayerBuildConfig.PlayerPackage}/Variations";
            // Lowercased so it matches variation folder names, e.g. Il2Cpp becomes "il2cpp".
            var backendStr = PlayerBuildConfig.ScriptingBackend.ToString().ToLowerInvariant();
            var playerExecType = WinPlayerBuildConfig.ServerPlayer ? "server" : "player";
            var variationDirectories = new List<(NPath folderName, NPath bin)>
            {
                ("x86/Debug", $"{variationsBase}/win32_{playerExecType}_development_{backendStr}"),
                ("x86/Release", $"{variationsBase}/win32_{playerExecType}_development_{backendStr}"),
                ("x86/Master", $"{variationsBase}/win32_{playerExecType}_nondevelopment_{backendStr}"),
                ("x64/Debug", $"{variationsBase}/win64_{playerExecType}_development_{backendStr}"),
                ("x64/Release", $"{variationsBase}/win64_{playerExecType}_development_{backendStr}"),
                ("x64/Master", $"{variationsBase}/win64_{playerExecType}_nondevelopment_{backendStr}"),
                ("arm64/Debug", $"{variationsBase}/win_arm64_{playerExecType}_development_{backendStr}"),
                ("arm64/Release", $"{variationsBase}/win_arm64_{playerExecType}_development_{backendStr}"),
                ("arm64/Master", $"{variationsBase}/win_arm64_{playerExecType}_nondevelopment_{backendStr}"),
            };
            // MasterWithLTCG configurations exist only for IL2CPP and reuse the nondevelopment
            // variations.
            if (PlayerBuildConfig.ScriptingBackend == ScriptingBackend.Il2Cpp)
                variationDirectories.AddRange(new (NPath folderName, NPath bin)[]
                {
                    ("x86/MasterWithLTCG", $"{variationsBase}/win32_{playerExecType}_nondevelopment_{backendStr}"),
                    ("x64/MasterWithLTCG", $"{variationsBase}/win64_{playerExecType}_nondevelopment_{backendStr}"),
                    ("arm64/MasterWithLTCG", $"{variationsBase}/win_arm64_{playerExecType}_nondevelopment_{backendStr}"),
                });

            // This could be configurable for arbitrary EditorTarget, but probably not needed.
            var sourceBase = $"{PlayerBuildConfig.PlayerPackage}/Source/WindowsPlayer";

            // The solution and the shared props file are named after ProductName; the props file
            // also records the lowercased backend.
            var ret = new List<NPath>
            {
                TextFile.Setup($"{IdeProjectRootDirectory}/{PlayerBuildConfig.ProductName}.sln",
                    WinPlayerVisualStudioProject.GetSolutionFileContents(PlayerBuildConfig.ProductName,
                        PlayerBuildConfig.ScriptingBackend == ScriptingBackend.Il2Cpp,
                        WinPlayerBuildConfig.ServerPlayer)),

                VisualStudioProjectBuilder.SetupUnityCommonPropsFile(IdeProjectRootDirectory, new Dictionary<string, string>
                {
                    {"ProjectName", PlayerBuildConfig.ProductName},
                    {"ScriptingBackend", backendStr}
                })
            };

            // Copy over the precompiled UnityPlayer dll, or stub code to build it.
            ret.Add(FilesHelper.SetupCopyOfExistingFilesInDirectory($"{IdeProjectRootDirectory}/UnityPlayerStub", $"{sourceBase}/UnityPlayerStub"));

            // WindowsPlayer sources are copied into a folder named after the product, leaving out
            // the project file and icon, which the next two steps handle.
            ret.Add(FilesHelper.SetupCopyOfExistingFilesInDirectory($"{IdeProjectRootDirectory}/{PlayerBuildConfig.ProductName}",
                $"{sourceBase}/WindowsPlayer", file => file.FileName != "WindowsPlayer.vcxproj" && file.FileName != "WindowsPlayer.ico"));

            // Copy over the WindowsPlayer project itself and rename.
            ret.Add(FilesHelper.SetupCopyFile($"{IdeProjectRootDirectory}/{PlayerBuildConfig.ProductName}/{PlayerBuildConfig.ProductName}.vcxproj",
                $"{sourceBase}/WindowsPlayer/WindowsPlayer.vcxproj"));
            // The icon comes from the staging area rather than from the source tree.
            ret.Add(FilesHelper.SetupCopyFile($"{IdeProjectRootDirectory}/{PlayerBuildConfig.ProductName}/WindowsPlayer.ico",
                    $"{PlayerBuildConfig.StagingArea}/WindowsPlayer.ico"));

            // Setup copy of native libs that are built by the player to the vs project
            ret.AddRange(variationDirectories
                .Where(e => e.bin.DirectoryExists())
                .SelectMany(v => SetupVariationNativeBinaries($"{IdeProjectRootDirectory}/build/bin/{v.folderName}", v.bin)));

            // Collects every file that becomes a compile item in the IL2CPP vcxproj and its
            // filters file.
            var generatedIl2CppCodeContent = new List<NPath>();
            if (PlayerBuildConfig.ScriptingBackend == ScriptingBackend.Il2Cpp)
            {
                // il2cpp codegen content
                var codegen = SetupIl2CppIdeCommandLine(out var il2CppCommandLineSwitches);
                var il2cppOutputSources =  codegen.GeneratedCode.Sources.ForAny();
                var il2CppProjectDir = $"{IdeProjectRootDirectory}/Il2CppOutputProject";
                // Rewrites the switch array in place to point at the usymtool.exe copied into the
                // project's IL2CPP folder below. It must run before the switches are written into
                // the vcxproj.
                RemapUsymtoolPathToProject(il2CppCommandLineSwitches);

                // Copies the named IL2CPP folders into the project directory; the result also
                // feeds the compile item list.
                var sourceFilesFromIl2Cpp = SetupCopyIl2CppContentsForIDEProject($"{il2CppProjectDir}/", "build", "external", "libil2cpp", "libmono");

                // Paths from Il2CppOutputProject/Source/.... need to be offset in the project file because of MSBuild constraints
                NPath MapPathToProject(NPath p) => $"{il2CppProjectDir}/Source/il2cppOutput/{p.RelativeTo($"{Il2CppOutput}/cpp")}";

                // Each generated file keeps its path relative to Il2CppOutput/cpp, so
                // Il2CppOutput/cpp/Foo.cpp becomes
                // Il2CppOutputProject/Source/il2cppOutput/Foo.cpp.
                var generatedCompileNodes = il2cppOutputSources.Select(p => CopyTool.Instance().Setup(MapPathToProject(p), p)).ToArray();
                // Symbol files use the same mapping but are not compile items.
                var generatedSymbolFileNodes = codegen.SymbolFiles.Files.Select(p => CopyTool.Instance().Setup(MapPathToProject(p), p)).ToArray();

                ret.AddRange(generatedSymbolFileNodes);
                // IL2CPP runtime data is still copied into the player data folder, as in a normal
                // build.
                var generatedResourceNodes = FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{PlayerDataDir}/{PlayerIl2CppDataDir}", $"{Il2CppOutput}/data");
                ret.AddRange(generatedResourceNodes);

                generatedIl2CppCodeContent.AddRange(generatedCompileNodes);
                // Extension is compared without a dot; only C, C++ and header files become project
                // items.
                generatedIl2CppCodeContent.AddRange(sourceFilesFromIl2Cpp.Where(file => new []{"cpp", "c", "h"}.Contains(file.Extension)));
                NPath vcxProjIl2Cpp = $"{IdeProjectRootDirectory}/Il2CppOutputProject/Il2CppOutputProject.vcxproj";
                // Item paths are made relative to the vcxproj's own folder.
                var il2CppProjectItems = VisualStudioProjectBuilder.MakeProjectItems(generatedIl2CppCodeContent, vcxProjIl2Cpp.Parent, true, "");

                // And now generate the projects themselves.
                ret.Add(sourceFilesFromIl2Cpp);
                // The copy nodes for generated sources are returned too, so they run as part of
                // the build.
                ret.AddRange(generatedCompileNodes);
                // The IL2CPP root file sits in the project's IL2CPP folder next to usymtool.exe.
                ret.Add(FilesHelper.SetupCopyFileTo($"{il2CppProjectDir}/IL2CPP",  $"{EditorConfig.Il2CppDir}/il2cpp_root"));
                ret.Add(FilesHelper.SetupCopyFileTo($"{il2CppProjectDir}/IL2CPP",  $"{EditorConfig.EditorContentsPath}/Tools/usymtool.exe"));

                var managedProjectContent = $"{IdeProjectRootDirectory}/{PlayerBuildConfig.ProductName}/Managed";
                // Linker output goes into the product project's Managed folder.
                ret.Add(FilesHelper.SetupCopyOfGeneratedFilesInDirectory(managedProjectContent, $"{LinkerOutput}"));

                ret.Add(VisualStudioProjectBuilder.SetupProjectFiltersFileContents(vcxProjIl2Cpp, generatedIl2CppCodeContent, il2CppProjectDir));
                // Targets x86, x64 and Arm64. It appends --dont-deploy-baselib to the remapped
                // switches and builds into build/bin/<platform>/<configuration>, matching the
                // folders used for the variation binaries.
                ret.Add(TextFile.Setup(vcxProjIl2Cpp,
                    VisualStudioProjectBuilder.GetIl2CppProjectFileContent(new[]{ Bee.Core.Architecture.x86, Bee.Core.Architecture.x64, Bee.Core.Architecture.Arm64 }, il2CppProjectItems, Il2CppConfig.IDEProjectDefines, il2CppCommandLineSwitches.Append("--dont-deploy-baselib").ToArray(), "$(SolutionDir)\\build\\bin\\$(PlatformShortName)\\$(Configuration)", "v140")));
            }

            return ret;
        }

        /// <summary>
        /// Only the first --usymtool-path= switch is replaced; if none is present the array is left
        /// as it is.
        /// </summary>
        private static void RemapUsymtoolPathToProject(string[] il2CppCommandLineSwitches)
        {
            for (var i = 0; i < il2CppCommandLineSwitches.Length; ++i)
            {
                if (il2CppCommandLineSwitches[i].StartsWith("--usymtool-path="))
                {
                    il2CppCommandLineSwitches[i] = "--usymtool-path=\"$(ProjectDir)/IL2CPP/usymtool.exe\"";
                    return;
                }
            }
        }

        /// <summary>
        /// Copies a variation's native output into targetBinDir; the player build and the IDE
        /// project both use it.
        /// </summary>
        private IEnumerable<NPath> SetupVariationNativeBinaries(NPath targetBinDir, NPath sourceVariationDir)
        {
            // Fails early with a message that names the missing variation.
            if (!sourceVariationDir.DirectoryExists())
                throw new DirectoryNotFoundException(
                    $"Could not find {sourceVariationDir} for building Windows Standalone player. Did you build this variation?");

            // Get ready to remove the nvidia dlls if the nvidia module isn't enabled.
            var nvidiaModuleEnabled = EditorConfig.Packages.Any(x => x.Name == "com.unity.modules.nvidia");

            // Files directly in the variation folder go through the checks below; nested files are
            // kept only under MonoBleedingEdge.
            var compiledFilesCopy = new List<NPath>(FilesHelper.SetupCopyOfExistingFilesInDirectory(targetBinDir, sourceVariationDir, file =>
            {
                if (file.Parent == sourceVariationDir)
                {
                    // The player executable is never copied from here: the normal build copies it
                    // separately, and IDE projects build it.
                    if (file.HasExtension("exe") && file.FileName.StartsWith("WindowsPlayer"))
                        return false;

                    // In IDE mode the player's own pdb is excluded, since the project produces its
                    // own.
                    if (file.HasExtension("pdb") && file.FileName.StartsWith("WindowsPlayer") && PlayerBuildConfig.GenerateIdeProject)
                        return false;

                    // Remove the nvidia dlls from the output in case the nvidia module isn't enabled.
                    if (file.HasExtension("lib") || file.HasExtension("exp") || file.HasExtension("ilk") || file.HasExtension("pdb") && !WinPlayerBuildConfig.CopyPdbFiles || !nvidiaModuleEnabled && (file.FileNameWithoutExtension == "NVUnityPlugin" || file.FileNameWithoutExtension == "nvngx_dlss"))
                        return false;

                    // Because && binds tighter than ||, the filter above always drops lib, exp and
                    // ilk files. It drops pdb files only when CopyPdbFiles is off, and the two
                    // NVIDIA libraries only when the NVIDIA module package is absent.
                    return true;
                }

                // Everything else nested below the variation folder is left out.
                return file.IsChildOf($"{sourceVariationDir}/MonoBleedingEdge");
            }));

            // In il2cpp ide projects, we need to copy over the baselib.dll.lib file
            if(PlayerBuildConfig.GenerateIdeProject && PlayerBuildConfig.ScriptingBackend == ScriptingBackend.Il2Cpp)
                compiledFilesCopy.Add(FilesHelper.SetupCopyFileTo(targetBinDir, $"{sourceVariationDir}/baselib.dll.lib"));

            // For IL2CPP IDE projects, baselib.dll.lib is added even though the filter drops other
            // .lib files.
            return compiledFilesCopy;
        }
    }
}
