/*
 * Maps each CSFolder value to a folder of the same name under the program's base directory,
 * creates it if missing, and returns the path with a trailing separator.
 */
using System;
using System.IO;

namespace CSR
{
    public enum CSFolder
    {
        Temp,
        Logs
    }

    public static class CSF
    {
        /// <summary>
        /// 程序目录下的文件夹, 以分隔符结尾; 不存在时创建
        /// </summary>
        public static string Get(CSFolder folder)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder.ToString());
            Directory.CreateDirectory(path);
            return path + Path.DirectorySeparatorChar;
        }
    }
}
