// The start, in place of the Unity Editor's build-program runner: WinPlayerBuildProgram <build.json>
using System;

public static class Program
{
    public static int Main(string[] args)
    {
        try
        {
            foreach (var path in new WinPlayerBuildProgram.WinPlayerBuildProgram(args).SetupPlayerBuild())
                Console.WriteLine(path);
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
            return 1;
        }
    }
}
