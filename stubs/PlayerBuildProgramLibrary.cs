// Stand-in for Unity's PlayerBuildProgramLibrary: the build settings and the files every player shares.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Bee.Core;
using NiceIO;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;

namespace PlayerBuildProgramLibrary.Data
{
    public enum ScriptingBackend { Mono, Il2Cpp, CoreCLR }

    public class PlayerBuildConfig
    {
        public string DestinationPath;
        public string StagingArea;
        public string PlayerPackage;
        public string ProductName;
        public string Architecture;
        public ScriptingBackend ScriptingBackend;
        public bool InstallIntoBuildsFolder;
        public bool GenerateIdeProject;
    }

    public class EditorConfig
    {
        public string EditorContentsPath;
        public string Il2CppDir;
        public Package[] Packages;
    }

    public class Package
    {
        public string Name;
    }

    public class Il2CppConfig
    {
        public string[] IDEProjectDefines;
    }
}

namespace PlayerBuildProgramLibrary
{
    public class InputData
    {
        public JsonNode Json;

        public T Get<T>() => Json[typeof(T).Name].Deserialize<T>(new JsonSerializerOptions { IncludeFields = true, Converters = { new JsonStringEnumConverter() } });
    }

    public class BuildProgramContext
    {
        public InputData InputData;
        public object Backend = new Backend();
    }

    public record Il2CppGeneratedCode(NPath[] Sources);
    public record Il2CppSymbolFiles(NPath[] Files);
    public record Il2CppCodegen(Il2CppGeneratedCode GeneratedCode, Il2CppSymbolFiles SymbolFiles);

    public abstract class PlayerBuildProgramBase
    {
        protected readonly BuildProgramContext m_Context;

        protected PlayerBuildProgramBase(string[] args)
        {
            m_Context = new BuildProgramContext { InputData = new InputData { Json = JsonNode.Parse(File.ReadAllText(args[0])) } };
            PlayerBuildConfig = m_Context.InputData.Get<PlayerBuildConfig>();
            EditorConfig = m_Context.InputData.Get<EditorConfig>();
            Il2CppConfig = m_Context.InputData.Get<Il2CppConfig>();
        }

        protected PlayerBuildConfig PlayerBuildConfig { get; }
        protected EditorConfig EditorConfig { get; }
        protected Il2CppConfig Il2CppConfig { get; }

        protected abstract NPath PlayerDataDir { get; }
        protected abstract NPath PlayerPluginsDir { get; }
        protected abstract NPath BurstPluginSourcePath { get; }
        protected abstract NPath PlayerLibDir { get; }
        protected abstract NPath BaseLibDir { get; }
        protected abstract string Il2CppPlatformName { get; }
        protected abstract NPath GeneratedCodeLibraryExtension { get; }
        protected abstract PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data);

        protected NPath DestinationPath => PlayerBuildConfig.DestinationPath;
        protected NPath Il2CppOutput => $"{PlayerBuildConfig.StagingArea}/Il2CppOutput";
        protected NPath LinkerOutput => $"{PlayerBuildConfig.StagingArea}/LinkerOutput";
        protected NPath CoreCLRSharedFolder => $"{PlayerBuildConfig.PlayerPackage}/CoreCLR";
        protected NPath PlayerBackupDir => $"{DestinationPath.Parent}/{PlayerBuildConfig.ProductName}_BackUpThisFolder_ButDontShipItWithYourGame";
        protected string PlayerIl2CppDataDir => "il2cpp_data";

        public virtual IEnumerable<NPath> SetupPlayerBuild()
        {
            var ret = new List<NPath>();
            ret.Add(FilesHelper.SetupCopyOfExistingFilesInDirectory(PlayerDataDir, $"{PlayerBuildConfig.StagingArea}/Data", file => !file.IsChildOf(BurstPluginSourcePath)));
            ret.Add(FilesHelper.SetupCopyOfExistingFilesInDirectory(PlayerPluginsDir, BurstPluginSourcePath));

            if (PlayerBuildConfig.ScriptingBackend != ScriptingBackend.Il2Cpp)
                ret.Add(FilesHelper.SetupCopyOfExistingFilesInDirectory($"{PlayerDataDir}/Managed", LinkerOutput));
            else if (!PlayerBuildConfig.GenerateIdeProject)
            {
                MakePlatformBuildLogic(new EnvironmentData());
                ret.Add(FilesHelper.SetupCopyFileTo(PlayerLibDir, $"{Il2CppOutput}/build/GameAssembly{GeneratedCodeLibraryExtension}"));
                ret.Add(FilesHelper.SetupCopyOfExistingFilesInDirectory($"{PlayerDataDir}/{PlayerIl2CppDataDir}", $"{Il2CppOutput}/data"));
            }

            return ret;
        }

        protected NPath SetupAppInfo() => TextFile.Setup($"{PlayerDataDir}/app.info", PlayerBuildConfig.ProductName);

        protected Il2CppCodegen SetupIl2CppIdeCommandLine(out string[] switches)
        {
            switches = new[]
            {
                $"--platform={Il2CppPlatformName}",
                $"--baselib-directory={BaseLibDir}",
                $"--usymtool-path={EditorConfig.EditorContentsPath}/Tools/usymtool.exe"
            };
            NPath symbols = $"{Il2CppOutput}/cpp/Symbols";
            var files = FilesHelper.FilesIn($"{Il2CppOutput}/cpp");
            return new Il2CppCodegen(new Il2CppGeneratedCode(files.Where(f => !f.IsChildOf(symbols)).ToArray()),
                new Il2CppSymbolFiles(files.Where(f => f.IsChildOf(symbols)).ToArray()));
        }

        protected IEnumerable<NPath> SetupCopyIl2CppContentsForIDEProject(string dir, params string[] folders)
            => folders.SelectMany(folder => FilesHelper.SetupCopyOfExistingFilesInDirectory($"{dir}IL2CPP/{folder}", $"{EditorConfig.Il2CppDir}/{folder}")).ToArray();
    }

    public static class FilesHelper
    {
        public static IEnumerable<NPath> SetupCopyOfExistingFilesInDirectory(NPath targetDir, NPath sourceDir, Func<NPath, bool> filter = null)
            => FilesIn(sourceDir).Where(file => filter == null || filter(file))
                .Select(file => SetupCopyFile(targetDir.Combine(file.RelativeTo(sourceDir)), file)).ToArray();

        public static IEnumerable<NPath> SetupCopyOfGeneratedFilesInDirectory(NPath targetDir, NPath sourceDir)
            => SetupCopyOfExistingFilesInDirectory(targetDir, sourceDir);

        public static NPath SetupCopyFile(NPath target, NPath source) => Bee.Tools.CopyTool.Instance().Setup(target, source);

        public static NPath SetupCopyFileTo(NPath targetDir, NPath source) => SetupCopyFile(targetDir.Combine(source.FileName), source);

        internal static NPath[] FilesIn(NPath dir) => dir.DirectoryExists()
            ? Directory.GetFiles(dir.ToString(), "*", SearchOption.AllDirectories).Order().Select(f => new NPath(f)).ToArray()
            : Array.Empty<NPath>();
    }
}
