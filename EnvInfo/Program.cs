using System;

namespace EnvInfo
{
    /// <summary>
    /// EnvInfo.exe &lt;output folder&gt; [config.xml]: collects the diagnostics as CSV files into the folder
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: EnvInfo.exe <output folder> [config.xml]");
                return 1;
            }

            new CtxEnvInfo(args[0], args.Length > 1 ? args[1] : null).Collect();
            return 0;
        }
    }
}
