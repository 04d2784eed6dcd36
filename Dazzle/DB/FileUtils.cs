using System;
using System.IO;

namespace Dazzle.DB
{
    /// <summary>File and folder deletes that never throw: a failure is traced. Paths may hold %NAME% variables.</summary>
    public static class FileUtils
    {
        /// <summary>Deletes the folder and all it holds, when it is there.</summary>
        public static void SafeDeleteDirectory(string path)
        {
            path = Utils.ExpandEnvironmentVariables(path);
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                    Tracer.Misc.Trace("Deleted the folder {0}", path);
                }
            }
            catch (Exception e)
            {
                Tracer.Misc.Error(e, "Could not delete the folder {0}", path);
            }
        }

        public static void SafeDeleteFile(string path)
        {
            path = Utils.ExpandEnvironmentVariables(path);
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                    Tracer.Misc.Trace("Deleted the file {0}", path);
                }
            }
            catch (Exception e)
            {
                Tracer.Misc.Error(e, "Could not delete the file {0}", path);
            }
        }
    }
}
