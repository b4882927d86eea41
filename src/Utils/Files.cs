/*
 * Keeps the app's on-disk layout: it derives temp, data, log, download, image, tab and web-cache
 * paths from environment folders, creates them at startup, and removes them on reset or uninstall.
 * CreateDefaultPath must run before CreateAppDir, because CreateAppDir may move the saved download
 * setting to FILE_NEW_DOWNLOAD_PATH, and only CreateDefaultPath fills that in. CreateAppDir
 * empties the temp folder, deletes month-old logs, recreates the folders, trims logs older than
 * ten days and then writes a banner. The rest saves the download and tab lists as JSON, hashes
 * files, appends to dated log files, and passes start-up hints between runs through marker files
 * in the log folder.
 */
using AppStore.NetWork;
using Microsoft.VisualBasic.Devices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace AppStore.Utils
{
    internal class Files
    {
        /// <summary>
        /// Full default download folder, null until CreateDefaultPath sets it to the drive root of
        /// the temp folder followed by FILE_NEW_DOWNLOAD_DIR.
        /// </summary>
        public static string FILE_NEW_DOWNLOAD_PATH;
        //系统文件夹权限
        private static readonly string PATH_System = Environment.GetFolderPath(Environment.SpecialFolder.System);

        //程序文件权限
        private static readonly string PATH_ProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        //系统windows权限
        private static readonly string PATH_Windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        //x86文件权限
        private static readonly string PATH_ProgramFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        //主临时文件
        public static readonly string FILE_TEMP_PATH = Environment.GetEnvironmentVariable("TEMP") + "/PelsaNex";

        //程序文件目录
        public static readonly string FILE_DIR_PATH = Environment.GetEnvironmentVariable("APPDATA") + "/PelsaNex";

        //表示目录
        public static readonly string FILE_LOCAL_PATH = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/AppStore";

        //日志目录
        private static readonly string FILE_LOG_DIR_PATH = FILE_DIR_PATH + "\\log";

        //下载目录
        public static readonly string FILE_DOWNLOAD_DIR_PATH = FILE_DIR_PATH + "\\download";

        /// <summary>
        /// Relative folder that CreateDefaultPath appends to a drive root; it is mutable, so
        /// changing it before that call changes the default download folder.
        /// </summary>
        public static string FILE_NEW_DOWNLOAD_DIR = PubDef.PATH_DOWNLOAD;

        //图片目录
        public static readonly string FILE_IMG_DIR_PATH = FILE_DIR_PATH + "\\img";

        //下载信息保存目录
        public static readonly string FILE_DOWNLOAD_SAVE_PATH = FILE_DIR_PATH + "\\MiDownsave";

        //tab信息临时保存目录
        public static readonly string FILE_TAB_SAVE_PATH = FILE_DIR_PATH + "\\tabs";

        //tab信息临时保存文件
        public static readonly string FILE_TAB_SAVE_PATH_INFO = FILE_TAB_SAVE_PATH + "\\info";

        //web缓存目录
        public static readonly string WEB_CACHE_PATH = FILE_DIR_PATH + "\\WebCache";
        /// <summary>
        /// Web cache folder for this run, set by CreateDefaultPath.
        /// </summary>
        public static string PATH_WEB;
        public static string oldWebCache;

        //地图目录
        public static readonly string FILE_DIR_MAP = FILE_DIR_PATH + "/maps";
        public static int MAIN_HAS_RUN_COUNT = 0;

        /// <summary>
        /// Removes the local settings folder recursively; there is no existence check or catch, so
        /// the folder must exist or the call throws to the caller.
        /// </summary>
        public static void DeleteSettings()
        {
            Directory.Delete(FILE_LOCAL_PATH, true);
        }

        public static void CreateDefaultPath()
        {
            // GetDirectoryRoot keeps only the drive root, e.g. a temp folder on C: gives "C:\", so
            // the default download folder sits at the top of that drive.
            string morepath = Directory.GetDirectoryRoot(FILE_TEMP_PATH);
            FILE_NEW_DOWNLOAD_PATH = morepath + FILE_NEW_DOWNLOAD_DIR;

            var current = Process.GetCurrentProcess();
            // Joins the version, today's month and day as four digits, and the Windows session id,
            // so each day and each session gets its own cache folder.
            PATH_WEB = WEB_CACHE_PATH + PubDef.PATH_WEB_DIR + PubDef.VERSION + DateTime.Now.ToString("MMdd") + current.SessionId.ToString();
        }

        public static void CreateAppDir()
        {
            // Runs first so the temp folder is emptied before being recreated below, and logs
            // older than 30 days are gone before ClearLogsIf applies its 10-day rule.
            ClearTempAndLogs();
            if (!Directory.Exists(FILE_TEMP_PATH))
            {
                Directory.CreateDirectory(FILE_TEMP_PATH);
            }
            if (!Directory.Exists(FILE_DIR_PATH))
            {
                Directory.CreateDirectory(FILE_DIR_PATH);
            }
            if (!Directory.Exists(FILE_LOG_DIR_PATH))
            {
                Directory.CreateDirectory(FILE_LOG_DIR_PATH);
            }

            if (!Directory.Exists(FILE_DOWNLOAD_DIR_PATH))
            {
                Directory.CreateDirectory(FILE_DOWNLOAD_DIR_PATH);
            }
            if (!Directory.Exists(FILE_IMG_DIR_PATH))
            {
                Directory.CreateDirectory(FILE_IMG_DIR_PATH);
            }
            // One-time migration: a saved path still equal to the old data-folder download
            // directory is moved to the new default, and HasChangeDir = 1 keeps it from running
            // again even if the user later picks that folder.
            if (SettingUtils.TheSettings.DownloadPath.Equals(FILE_DOWNLOAD_DIR_PATH))
            {
                if (SettingUtils.TheSettings.HasChangeDir == 0)
                {
                    SettingUtils.TheSettings.HasChangeDir = 1;
                    SettingUtils.TheSettings.DownloadPath = FILE_NEW_DOWNLOAD_PATH;
                }
            }
            if (!Directory.Exists(WEB_CACHE_PATH))
            {
                Directory.CreateDirectory(WEB_CACHE_PATH);
            }
            // Runs after the migration so that whichever path ends up in the settings is the one
            // that exists.
            if (!Directory.Exists(SettingUtils.TheSettings.DownloadPath))
            {
                Directory.CreateDirectory(SettingUtils.TheSettings.DownloadPath);
            }
            // Depends on the log folder created above, because Directory.GetFiles throws on a
            // missing folder.
            ClearLogsIf();
            LogTitle();
        }

        /// <summary>
        /// Returns null when a file can be created and deleted in path, and otherwise a message for
        /// the user. A bare drive root such as "D:\" is refused, and so is anything under the
        /// system, Windows or Program Files folders; the prefix test ignores case.
        /// </summary>
        public static string CheckDownloadPath(string path)
        {
            if (Path.GetPathRoot(path).Equals(path))
            {
                return "无权访问该文件夹，请调整文件夹访问权限";
            }
            if (path.StartsWith(PATH_System, StringComparison.OrdinalIgnoreCase)
             || path.StartsWith(PATH_Windows, StringComparison.OrdinalIgnoreCase)
             || path.StartsWith(PATH_ProgramFiles, StringComparison.OrdinalIgnoreCase)
             || path.StartsWith(PATH_ProgramFilesX86, StringComparison.OrdinalIgnoreCase))
            {
                return "无权访问该文件夹，请调整文件夹访问权限";
            }

            try
            {
                // The tick count makes a clash with an existing file unlikely, since File.Create
                // would overwrite such a file and the next step would delete it.
                string testFilePath = path + "\\t" + DateTime.Now.Ticks;

                File.Create(testFilePath).Close();

                File.Delete(testFilePath);

                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return "无权访问该文件夹，请调整文件夹访问权限";
            }
            catch (IOException e)
            {
                // DirectoryNotFoundException derives from IOException, so a folder that does not
                // exist ends up here with the system's message.
                return e.Message;
            }
        }

        /// <summary>
        /// Appends to the day's log file, named yyyyMMdd.txt. While a WPF application is running,
        /// the write is queued on its dispatcher, so writes from any thread run one at a time, in
        /// order, on the UI thread; with no application it writes directly. Errors are ignored.
        /// </summary>
        public static void Savelogs(string contents)
        {
            if (Application.Current == null)
            {
                try
                {
                    File.AppendAllText(FILE_LOG_DIR_PATH + "/" + DateTime.Now.ToString("yyyyMMdd") + ".txt", contents);
                }
                catch { }
                return;
            }
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate ()
            {
                try
                {
                    File.AppendAllText(FILE_LOG_DIR_PATH + "/" + DateTime.Now.ToString("yyyyMMdd") + ".txt", contents);
                }
                catch { }
            }));
        }

        /// <summary>
        /// Writes directly on the calling thread and adds a line break, so its text can land before
        /// earlier Savelogs calls that are still waiting in the dispatcher queue.
        /// </summary>
        public static void SavelogsR(string contents)
        {
            try
            {
                File.AppendAllText(FILE_LOG_DIR_PATH + "/" + DateTime.Now.ToString("yyyyMMdd") + ".txt", contents + "\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Ignores null or empty text; otherwise it echoes the text to the console and appends it
        /// as one line to the day's log.
        /// </summary>
        public static void Log(string contents)
        {
            if (string.IsNullOrEmpty(contents))
            {
                return;
            }
            try
            {
                Console.WriteLine(contents);
                Savelogs(contents + "\r\n");
            }
            catch { }
        }
        public static void LogTitle()
        {
            var cct = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Written directly while the lines below are queued, so with a running dispatcher this
            // rule line still comes out first.
            SavelogsR("===============================================\r\n");
            // Tags the banner REAL or DBUG from NetWorks.IS_REAL.
            Savelogs("==                                            " + ResUtils.GetVersion() + ((NetWorks.IS_REAL == true) ? "REAL" : "DBUG") + "                                             ==\r\n");
            Savelogs("==                                     " + cct + "                                     ==\r\n");
            Savelogs("===============================================\r\n");
        }

        /// <summary>
        /// Deletes every file in the log folder created more than 10 days ago, including the mimax
        /// and miclas markers, since they share the folder. A failed delete is not caught and
        /// reaches the caller.
        /// </summary>
        private static void ClearLogsIf()
        {
            string[] savedNames = Directory.GetFiles(FILE_LOG_DIR_PATH);
            if (savedNames == null || savedNames.Length == 0)
            {
                return;
            }
            for (int i = 0, len = savedNames.Length; i < len; i++)
            {
                var dc = File.GetCreationTime(savedNames[i]);
                // Counts whole seconds since creation against 864000: a file created 10 days and 1
                // second ago gives 864001 and is deleted.
                if ((DateTime.Now.Ticks - dc.Ticks) / TimeSpan.TicksPerSecond > 10 * 24 * 3600)
                {
                    File.Delete(savedNames[i]);
                }
            }
        }

        //清空压缩和app文件
        public static void ClearTheAppDirs()
        {
            // Removes the temp folder and the whole data folder, which holds the logs, downloads,
            // images and saved lists; a failure is printed and the next folder is still tried.
            if (Directory.Exists(FILE_TEMP_PATH))
            {
                try
                {
                    Directory.Delete(FILE_TEMP_PATH, true);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            if (Directory.Exists(FILE_DIR_PATH))
            {
                try
                {
                    Directory.Delete(FILE_DIR_PATH, true);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }

        /// <summary>
        /// Same as ClearTheAppDirs but also removes the local settings folder, and it ignores
        /// errors without printing them.
        /// </summary>
        public static void ClearFilesByUninstall()
        {
            if (Directory.Exists(FILE_TEMP_PATH))
            {
                try
                {
                    Directory.Delete(FILE_TEMP_PATH, true);
                }
                catch { }
            }
            if (Directory.Exists(FILE_DIR_PATH))
            {
                try
                {
                    Directory.Delete(FILE_DIR_PATH, true);
                }
                catch { }
            }
            if (Directory.Exists(FILE_LOCAL_PATH))
            {
                try
                {
                    Directory.Delete(FILE_LOCAL_PATH, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Deletes the whole temp folder but only the log files created more than 30 days ago
        /// (2592000 seconds). The catch sits outside the loop, so one failing file skips the rest
        /// of the log pass.
        /// </summary>
        public static void ClearTempAndLogs()
        {
            if (Directory.Exists(FILE_TEMP_PATH))
            {
                try
                {
                    Directory.Delete(FILE_TEMP_PATH, true);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            if (Directory.Exists(FILE_LOG_DIR_PATH))
            {
                try
                {
                    var logNames = Directory.GetFiles(FILE_LOG_DIR_PATH);
                    foreach (var itm in logNames)
                    {
                        var dc = File.GetCreationTime(itm);
                        if ((DateTime.Now.Ticks - dc.Ticks) / TimeSpan.TicksPerSecond > 30 * 24 * 3600)
                        {
                            File.Delete(itm);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
        }

        /// <summary>
        /// Deletes listed files last written more than 7 days ago and returns the entries that were
        /// kept. For example, a file written 8 days ago has AddDays(7) one day in the past, so it
        /// is deleted. Entries with an empty path, and entries whose check or delete throws, are
        /// left out of the result.
        /// </summary>
        public static List<FileCache> DeleteTheExeFilesByTime(List<FileCache> files)
        {
            List<FileCache> results = new List<FileCache>();
            foreach (var itm in files)
            {
                try
                {
                    if (string.IsNullOrEmpty(itm.Path))
                    {
                        continue;
                    }
                    if (File.GetLastWriteTime(itm.Path).AddDays(7) < DateTime.Now)
                    {
                        File.Delete(itm.Path);
                        continue;
                    }
                    results.Add(itm);
                }
                catch { }
            }
            return results;
        }

        /// <summary>
        /// Splits on both slash kinds and returns the last piece, e.g. "a/b\c.exe" gives "c.exe";
        /// null, or a path ending in a separator, gives an empty string.
        /// </summary>
        public static string GetFileName(string path)
        {
            if (path == null)
            {
                return string.Empty;
            }
            char[] splitList = new char[] { '\\', '/' };
            string[] pathTem = path.Split(splitList);
            return pathTem[pathTem.Length - 1];
        }

        public static bool Exists(string path)
        {
            return File.Exists(path);
        }

        public static bool CheckIsGif(string fileName)
        {
            return fileName.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Keeps the text after the last '/' of url and places it directly in the data folder, e.g.
        /// ".../img/a.gif" gives the data folder + "/a.gif".
        /// </summary>
        public static String GetGifPath(String url)
        {
            String[] spl = url.Split('/');
            String path = FILE_DIR_PATH + "/" + spl[spl.Length - 1];
            return path;
        }

        /// <summary>
        /// Renders the canvas at its ActualWidth and ActualHeight, truncated to whole pixels, at 96
        /// DPI and writes it as PNG to path, replacing any existing file. Returns false if
        /// rendering, encoding or writing fails.
        /// </summary>
        public static Boolean CreatePNG(Canvas canvas, string path)
        {
            Boolean ret = true;
            FileStream stm = null;
            BitmapEncoder encoder = null;
            try
            {
                stm = new FileStream(path, FileMode.Create);
                RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap((int)canvas.ActualWidth, (int)canvas.ActualHeight, 96d, 96d, PixelFormats.Pbgra32);
                renderTargetBitmap.Render(canvas);
                encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
            }
            catch
            {
                ret = false;
            }
            finally
            {
                // The save runs in finally so the stream is closed whether or not rendering threw;
                // an error while saving or closing also turns the result to false.
                try
                {
                    if (encoder != null)
                    {
                        encoder.Save(stm);
                    }
                    if (stm != null)
                    {
                        stm.Close();
                        stm.Dispose();
                    }
                }
                catch
                {
                    ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Puts the finished file filePath + ".tmp" in place of filePath by deleting any existing
        /// target and then renaming. RenameFile takes only the new name, not a path, which is why
        /// GetFileName is used. Returns false if either step fails.
        /// </summary>
        public static Boolean ReMakeThePath(string filePath)
        {
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch
                {
                    return false;
                }
            }
            var com = new Computer();
            try
            {
                com.FileSystem.RenameFile(filePath + ".tmp", GetFileName(filePath));
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates or extends the mimax marker; only its existence matters, and GetTheFlagAndClear
        /// reports it as 2.
        /// </summary>
        public static void SetTheFlag()
        {
            try
            {
                File.AppendAllText(FILE_LOG_DIR_PATH + "/mimax", "\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Creates or extends the miclas marker, which GetTheFlagAndClear reports as 1 and which
        /// wins over mimax.
        /// </summary>
        public static void SetTheClearFlag()
        {
            try
            {
                File.AppendAllText(FILE_LOG_DIR_PATH + "/miclas", "\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Removes both markers without reporting which of them existed.
        /// </summary>
        public static void ClearFlags()
        {
            string valuePath = FILE_LOG_DIR_PATH + "/mimax";
            string clearPath = FILE_LOG_DIR_PATH + "/miclas";
            if (File.Exists(clearPath))
            {
                try
                {
                    File.Delete(clearPath);
                }
                catch { }
            }
            if (File.Exists(valuePath))
            {
                try
                {
                    File.Delete(valuePath);
                }
                catch { }
            }
        }

        /// <summary>
        /// If miclas exists, both markers are removed and the result is 1; otherwise, if mimax
        /// exists, it is removed and the result is 2; otherwise the result is 0. Delete errors are
        /// ignored, so a marker that cannot be deleted gives the same answer next time.
        /// </summary>
        public static int GetTheFlagAndClear()//0 无 1 清除 2 最大化
        {
            string valuePath = FILE_LOG_DIR_PATH + "/mimax";
            string clearPath = FILE_LOG_DIR_PATH + "/miclas";
            if (File.Exists(clearPath))
            {
                try
                {
                    File.Delete(clearPath);
                }
                catch { }
                if (File.Exists(valuePath))
                {
                    try
                    {
                        File.Delete(valuePath);
                    }
                    catch { }
                }
                return 1;
            }
            if (File.Exists(valuePath))
            {
                try
                {
                    File.Delete(valuePath);
                }
                catch { }
                return 2;
            }
            return 0;
        }

        /// <summary>
        /// Writes the tab list as plain JSON, creating the folders first; unlike the download list
        /// it is not passed through Strings.Encode, and write errors reach the caller.
        /// </summary>
        public static void SaveTheTabInfo(List<PageInfo> list)
        {
            if (!Directory.Exists(FILE_DIR_PATH))
            {
                Directory.CreateDirectory(FILE_DIR_PATH);
            }
            if (!Directory.Exists(FILE_TAB_SAVE_PATH))
            {
                Directory.CreateDirectory(FILE_TAB_SAVE_PATH);
            }
            string jsonStr = NetWorks.ObjectToJson(list);
            File.WriteAllText(FILE_TAB_SAVE_PATH_INFO, jsonStr);
        }

        /// <summary>
        /// Reads the list written by SaveTheDownloadFiles and undoes its Strings.Encode before
        /// parsing. A missing file, a read or decode error, or JSON that does not parse all give an
        /// empty list, never null.
        /// </summary>
        public static List<FileCache> GetTheDownloadFilesFromCache()
        {
            List<FileCache> results = new List<FileCache>();
            try
            {
                // FILE_DOWNLOAD_SAVE_PATH is read and written as a single file here, not as a
                // folder.
                if (!File.Exists(FILE_DOWNLOAD_SAVE_PATH))
                {
                    return results;
                }
                var jsonObj = File.ReadAllText(FILE_DOWNLOAD_SAVE_PATH);
                var r = Strings.Decode(jsonObj);
                results = (List<FileCache>)NetWorks.JsonToObject(r, results);
            }
            catch { }
            if (results == null)
            {
                results = new List<FileCache>();
            }
            return results;
        }

        //多个线程都会保存，同一时间只写一次
        private static readonly object LockDownloadFiles = new object();

        /// <summary>
        /// A null list is ignored. The copy is taken inside the lock and serialized from there,
        /// then encoded and written over the previous file; write errors reach the caller.
        /// </summary>
        public static void SaveTheDownloadFiles(List<FileCache> list)
        {
            if (list == null)
            {
                return;
            }
            lock (LockDownloadFiles)
            {
                if (!Directory.Exists(FILE_DIR_PATH))
                {
                    Directory.CreateDirectory(FILE_DIR_PATH);
                }
                string jsonStr = Strings.Encode(NetWorks.ObjectToJson(new List<FileCache>(list)));
                File.WriteAllText(FILE_DOWNLOAD_SAVE_PATH, jsonStr);
            }
        }

        /// <summary>
        /// Opens the file read-only while allowing other readers, hashes its whole content with the
        /// default algorithm from HashAlgorithm.Create, and records its length. The hash text is
        /// BitConverter's upper-case hex with dashes; any error is printed and the method returns
        /// null.
        /// </summary>
        public static FileCache GetTheFileCache(string path, string version)
        {

            try
            {
                var hash = System.Security.Cryptography.HashAlgorithm.Create();
                using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    string result = BitConverter.ToString(hash.ComputeHash(fileStream));
                    // Length comes from the file itself, not the stream position, so reading it
                    // after hashing gives the full size.
                    var fileLength = fileStream.Length;
                    fileStream.Close();
                    return new FileCache()
                    {
                        Path = path,
                        Hash = result,
                        Size = fileLength,
                        Version = version
                    };
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            return null;
        }

        /// <summary>
        /// Same fallback rules as the download list, so the result is never null, but this file is
        /// read as plain JSON with no decode step.
        /// </summary>
        public static List<PageInfo> GetTheTabInfoFromCache()
        {
            List<PageInfo> results = new List<PageInfo>();
            try
            {
                if (!File.Exists(FILE_TAB_SAVE_PATH_INFO))
                {
                    return results;
                }
                var jsonObj = File.ReadAllText(FILE_TAB_SAVE_PATH_INFO);
                results = (List<PageInfo>)NetWorks.JsonToObject(jsonObj, results);
            }
            catch { }
            if (results == null)
            {
                results = new List<PageInfo>();
            }
            return results;
        }
        /// <summary>
        /// Returns null when the folder already exists or was created, and otherwise the error
        /// message.
        /// </summary>
        public static string CheckOrCreateDir(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }
    }

    /// <summary>
    /// One tracked file as stored in the download list: its path, length in bytes, hash text from
    /// GetTheFileCache, and the version passed in with it.
    /// </summary>
    public class FileCache
    {
        public string Path { get; set; }

        public long Size { get; set; }

        public string Hash { get; set; }

        public string Version { get; set; }
    }
}
