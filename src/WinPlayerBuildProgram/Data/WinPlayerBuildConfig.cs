/*
 * Windows player settings kept beside the shared PlayerBuildConfig in build.json.
 */
namespace WinPlayerBuildProgram.Data
{
    public class WinPlayerBuildConfig
    {
        public string VariationFolder;
        public bool CopyPdbFiles;
        public bool ServerPlayer;
    }
}
