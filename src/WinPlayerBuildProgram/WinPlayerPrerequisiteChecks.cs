/*
 * Stops a Windows player build before it writes into a folder that holds leftovers from a build
 * with another scripting backend or output kind. The check reads only the destination, backend,
 * product name and the IDE-project and Builds-folder flags from PlayerBuildConfig. It searches the
 * folder that holds the destination and throws InvalidOperationException naming the first leftover
 * it meets.
 */
using System;
using System.IO;
using NiceIO;
using PlayerBuildProgramLibrary.Data;

namespace WinPlayerBuildProgram
{
    public static class WinPlayerPrerequisiteChecks
    {
        // Refuses to build into a folder where an earlier build of other settings left files that this build would mix with.
        public static void CheckSafeProjectOverwrite(PlayerBuildConfig playerBuildConfig)
        {
            if (playerBuildConfig.InstallIntoBuildsFolder)
                return;

            NPath destinationPath = playerBuildConfig.DestinationPath;
            // The destination is the player executable, so its parent is the folder searched: for
            // C:/Out/Game.exe it is C:/Out.
            var destinationDir = destinationPath.Parent;
            // Mono and CoreCLR both count as not IL2CPP here, so either one refuses a
            // GameAssembly.dll or an Il2CppOutputProject folder.
            var il2Cpp = playerBuildConfig.ScriptingBackend == ScriptingBackend.Il2Cpp;
            string found = null;

            // An IDE-project build refuses a built executable or the other backend's files; a
            // plain build refuses a generated solution instead. The chain stops at the first
            // match, and MonoBleedingEdge is sought at any depth under build/bin, such as
            // build/bin/x64/Debug/MonoBleedingEdge.
            if (playerBuildConfig.GenerateIdeProject)
            {
                if (File.Exists(destinationPath.ToString()))
                    found = "A player executable";
                else if (il2Cpp && Directory.Exists($"{destinationDir}/build/bin")
                    && Directory.GetDirectories($"{destinationDir}/build/bin", "MonoBleedingEdge", SearchOption.AllDirectories).Length > 0)
                    found = "A Mono runtime in build/bin";
                else if (!il2Cpp && Directory.Exists($"{destinationDir}/Il2CppOutputProject"))
                    found = "An IL2CPP project (Il2CppOutputProject)";
            }
            else if (File.Exists($"{destinationDir}/{playerBuildConfig.ProductName}.sln") || File.Exists($"{destinationDir}/UnityCommon.props"))
                found = "A Visual Studio solution";
            else if (il2Cpp && Directory.Exists($"{destinationDir}/MonoBleedingEdge"))
                found = "A Mono runtime (MonoBleedingEdge)";
            else if (!il2Cpp && File.Exists($"{destinationDir}/GameAssembly.dll"))
                found = "An IL2CPP player (GameAssembly.dll)";

            if (found != null)
                throw new InvalidOperationException($"{found} was found in '{destinationDir}', which does not fit the current build settings. Please build into an empty directory.");
        }
    }
}
