/*
 * Helpers for per-user files and simple system queries. CreateUserRoleFilePath builds paths under
 * the roaming application data folder and creates the folder as a side effect. TxtFileOverwrite
 * replaces a file's contents. The rest tidy download file names, read free disk space, and check
 * whether a file can be opened exclusively.
 */
using DLLErrorSetup.Common;
using DLLErrorSetup.Models;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DLLErrorSetup.Until
{
    public  class Utils
    {
        /// <summary>
        /// The directory is created even when fileName is empty; in that case "" is returned
        /// instead of a path.
        /// </summary>
        public static string CreateUserRoleFilePath(string fileName, string directoryName)//创建配置文件
        {
            string rootPath = CreateFileDirectoryIfNeed(directoryName);
            if (string.IsNullOrEmpty(fileName))
            {
                return "";
            }
            return Path.Combine(rootPath, fileName);
        }
        /// <summary>
        /// A null or empty directoryName yields the application data root itself.
        /// </summary>
        public static string CreateFileDirectoryIfNeed(string directoryName)
        {
            string manyFolderDir = GetRootFolder();
            if (!string.IsNullOrEmpty(directoryName))
            {
                manyFolderDir = Path.Combine(manyFolderDir, directoryName);
            }
            try
            {
                System.IO.Directory.CreateDirectory(manyFolderDir);
                return manyFolderDir;
            }
            catch (Exception ex)
            {
                // The path is returned even when creation fails, so callers only find out when
                // they later use it.
                return manyFolderDir;
            }



        }
        public static string GetRootFolder()
        {
            var rootFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return rootFolder;
        }
        /// <summary>
        /// FileMode.Create truncates an existing file or creates a new one.
        /// </summary>
        public static void TxtFileOverwrite(string filePath, string txtContent)//TXT添加覆盖原文件内容
        {
            using (FileStream fs = new FileStream(filePath,FileMode.Create))    //定义一个FileStream对象fs
            {
                // Encoding.Default uses the system's ANSI code page, while the readers in
                // AccountConfig and InstallVersion decode as UTF-8. The two agree for ASCII
                // content such as "a".
                byte[] data = Encoding.Default.GetBytes(txtContent);    //定义一个字节数组用于将要输入文件中的字符串转换成字节序列
                fs.Write(data, 0, data.Length);    //开始写入
                fs.Flush();    //清空缓冲区
            }
        }
        /// <summary>
        /// Example: "Setup (2).exe" loses its space to become "Setup(2).exe", then its bracketed
        /// group to become "Setup.exe". Full-width brackets are converted first so that they are
        /// removed too.
        /// </summary>
        public static string GetDownExeName(string downExeName)
        {
            try
            {
                string newFileName = downExeName.Replace(" ", "");
                newFileName = newFileName.Replace("（", "(").Replace("）", ")");
                // Matches "(" followed by any run of characters other than "(" and then ")". An
                // inner pair inside nested brackets is therefore removed first.
                newFileName = Regex.Replace(newFileName.Replace("（", "(").Replace("）", ")"), @"\([^\(]*\)", "");
                return newFileName;
            }
            catch (Exception ex)
            {
                return downExeName;
            }
        }

        /// <summary>
        /// Takes a bare drive letter such as "C" and returns free space in whole megabytes, or 0
        /// when no drive name matches. The comparison is case-sensitive against names like "C:\".
        /// </summary>
        public static long GetHardDiskFreeSpace(string str_HardDiskName)
        {
            long freeSpace = 0;
            str_HardDiskName = str_HardDiskName + @":\";
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo drive in drives)
            {
                if(drive.Name == str_HardDiskName)
                {
                    // Integer division truncates; 1,572,864 free bytes give 1.
                    freeSpace = drive.TotalFreeSpace / (1024 * 1024);
                }
            }
            return freeSpace;
        }
        /// <summary>
        /// Any failure to open counts as occupied, including a missing file or denied access.
        /// </summary>
        public static bool IsOccupied(string filePath)
        {
            FileStream stream = null;

            try
            {
                // FileShare.None fails if any other handle is open on the file.
                stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None);
                // File opened successfully, not occupied
                return false;
            }
            catch
            {
                // Opening failed, file treated as occupied
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
        }
    }
}
