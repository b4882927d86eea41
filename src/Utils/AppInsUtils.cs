/*
 * Finds what is installed on this machine by reading uninstall entries from the registry and
 * shortcuts from the Start menus. It matches store app names to them, directly or through the
 * server's name mapping, to get uninstall commands, start-up paths, icons and version checks.
 * GetTheAppHasData sends the installed list to the server and keeps the last successful answer
 * keyed by the installed names and versions. The download list is saved to and read from a file
 * under a shared lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AppStore.NetWork;
using Microsoft.Win32;

namespace AppStore.Utils
{
    /// <summary>
    /// 本机已安装应用（注册表卸载项、开始菜单）
    /// </summary>
    internal class AppInsUtils
    {
        private static readonly string UNINSTALL_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        //下载列表保存文件
        private static readonly string FILE_DOWNLOAD_APPS_PATH = Files.FILE_DIR_PATH + "\\MiDownApps";

        /// <summary>
        /// Shared by the read and the write so a load never sees a file while it is being written.
        /// </summary>
        private static readonly object LockDownloadApps = new object();

        //名称映射：本地名称 => 商店名称
        public static List<AppInfoMap> TheAppInfoMaps;

        //开始菜单快捷方式，null 为还没有读取
        private static List<string> StartMenuList;

        //上次服务器返回的我的应用，及当时的已安装列表
        private static AppHasData LastAppHasData;
        /// <summary>
        /// Lines of "name=version" for the installed apps at the time LastAppHasData was fetched.
        /// </summary>
        private static string LastAppsKey;

        /// <summary>
        /// 从注册表卸载项读取已安装应用
        /// </summary>
        public static List<AppInfoRes> GetTheAppsFromRes(bool includeNoIco = true)
        {
            var results = new List<AppInfoRes>();
            // Taken once so the whole scan uses one menu list, even if RefreshTheStartMenuList
            // replaces it meanwhile.
            var menus = StartMenuList;
            foreach (var root in GetTheUninstallRoots())
            {
                using (root)
                using (var uninstall = root.OpenSubKey(UNINSTALL_KEY))
                {
                    if (uninstall == null)
                    {
                        continue;
                    }
                    foreach (var subName in uninstall.GetSubKeyNames())
                    {
                        using (var key = uninstall.OpenSubKey(subName))
                        {
                            var name = key?.GetValue("DisplayName") as string;
                            // The first entry with a display name wins, in the order 64-bit HKLM,
                            // 32-bit HKLM, HKCU, so an app listed in more than one view appears
                            // once.
                            if (string.IsNullOrWhiteSpace(name) || results.Any(r => r.packageName.Equals(name)))
                            {
                                continue;
                            }
                            var app = new AppInfoRes
                            {
                                packageName = name,
                                versionNo = key.GetValue("DisplayVersion") as string,
                                UninstallPath = key.GetValue("UninstallString") as string,
                                iconPath = key.GetValue("DisplayIcon") as string,
                                HasGetMenu = menus != null,
                                StartUp = menus?.FirstOrDefault(m => name.StartsWith(Path.GetFileNameWithoutExtension(m)))
                            };
                            // With includeNoIco false, entries without a DisplayIcon value are
                            // skipped.
                            if (includeNoIco || !string.IsNullOrEmpty(app.iconPath))
                            {
                                results.Add(app);
                            }
                        }
                    }
                }
            }
            return results;
        }

        //HKLM 的 64 位和 32 位视图，以及 HKCU
        private static List<RegistryKey> GetTheUninstallRoots()
        {
            var roots = new List<RegistryKey>();
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    // A view that cannot be opened is skipped, and the other roots are still read.
                    roots.Add(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view));
                }
                catch { }
            }
            roots.Add(Registry.CurrentUser);
            return roots;
        }

        /// <summary>
        /// 读取开始菜单（所有用户和当前用户）的快捷方式
        /// </summary>
        public static void RefreshTheStartMenuList()
        {
            // Built in a local list and assigned at the end, so readers see either the old list or
            // the complete new one.
            var list = new List<string>();
            foreach (var folder in new[] { Environment.SpecialFolder.CommonStartMenu, Environment.SpecialFolder.StartMenu })
            {
                try
                {
                    string path = Environment.GetFolderPath(folder);
                    if (Directory.Exists(path))
                    {
                        list.AddRange(Directory.GetFiles(path, "*.lnk", SearchOption.AllDirectories));
                    }
                }
                catch { }
            }
            StartMenuList = list;
        }

        public static void ResetAppThread()
        {
            new Thread(RefreshTheStartMenuList) { Name = "ResetApps", IsBackground = true }.Start();
        }

        /// <summary>
        /// 获取名称映射，getOnly 为 true 且已经有时直接返回
        /// </summary>
        public static List<AppInfoMap> GetNameMapping(bool getOnly)
        {
            // With getOnly, the server is only asked when no mapping has been loaded yet.
            if (getOnly && TheAppInfoMaps != null)
            {
                return TheAppInfoMaps;
            }
            // A failed server call keeps the previous mapping.
            TheAppInfoMaps = Apps.GetNameMapping() ?? TheAppInfoMaps;
            return TheAppInfoMaps;
        }

        /// <summary>
        /// 我的应用（含更新标记）；useCache 时已安装列表没变就用上次服务器的结果
        /// </summary>
        public static AppHasData GetTheAppHasData(bool useCache)
        {
            var installed = GetTheAppsFromRes();
            // For example two apps give "A=1.0\nB=2.3"; any install, removal or version change
            // changes the key.
            string appsKey = string.Join("\n", installed.Select(a => a.packageName + "=" + a.versionNo));
            var last = LastAppHasData;
            // useCache only reuses a result when the installed set is the same as when it was
            // fetched.
            if (useCache && last != null && appsKey.Equals(LastAppsKey))
            {
                return last;
            }
            var res = Apps.GetTheAppsByHas(installed);
            if (res == null)
            {
                // On server failure the last list is returned marked fromServer false, and the
                // cached result and key are left unchanged, so the next call asks the server
                // again.
                return new AppHasData
                {
                    myApps = last?.myApps ?? new List<AppInfo>(),
                    needUpCount = last?.needUpCount ?? 0,
                    fromServer = false
                };
            }
            LastAppHasData = new AppHasData
            {
                myApps = res.myApps ?? new List<AppInfo>(),
                needUpCount = res.needUpCount,
                fromServer = true
            };
            // Key and result are updated together, only after a successful answer.
            LastAppsKey = appsKey;
            return LastAppHasData;
        }

        private static AppInfoRes FindTheApp(string name)
        {
            var apps = GetTheAppsFromRes();
            var maps = TheAppInfoMaps;
            //安装名称和商店名称不同时，按名称映射的本地名称找
            return apps.FirstOrDefault(a => a.packageName.Trim().Equals(name))
                ?? apps.FirstOrDefault(a => maps != null && maps.Any(m => name.Equals(m.packageName) && a.packageName.Trim().Equals(m.localName)));
        }

        /// <summary>
        /// 卸载命令 {程序, 参数}，找不到返回 null
        /// </summary>
        public static string[] GetTheUninstallPath(string name)
        {
            // Null whenever the app cannot be found or has no uninstall string.
            string command = FindTheApp(name)?.UninstallPath?.Trim();
            if (string.IsNullOrEmpty(command))
            {
                return null;
            }
            if (command.StartsWith("\""))
            {
                int end = command.IndexOf('"', 1);
                if (end > 0)
                {
                    string args = command.Substring(end + 1).Trim();
                    return new[] { command.Substring(1, end - 1), args.Length == 0 ? null : args };
                }
            }
            //没有引号带参数的（含 msiexec.exe）在 .exe 后分开
            int exe = command.IndexOf(".exe ", StringComparison.OrdinalIgnoreCase);
            // Unquoted: "msiexec.exe /x abc" gives {"msiexec.exe", "/x abc"}; ".exe" is kept in
            // the program part. A quote with no closing quote also ends up here.
            if (exe > 0)
            {
                return new[] { command.Substring(0, exe + 4), command.Substring(exe + 5).Trim() };
            }
            // Without ".exe " the whole command is returned as the program with no arguments.
            return new[] { command, null };
        }

        //DisplayIcon 里的程序路径（去掉引号和图标序号）
        private static string GetTheIconFile(string iconPath)
        {
            if (string.IsNullOrEmpty(iconPath))
            {
                return null;
            }
            // For example "\"C:\\a\\b.exe\",0" becomes "C:\\a\\b.exe\",0" here, then
            // "C:\\a\\b.exe" once the index and the quote are cut off.
            string path = iconPath.Trim().Trim('"');
            int comma = path.LastIndexOf(',');
            // Only a comma after the first character is treated as the start of an icon index.
            if (comma > 0)
            {
                path = path.Substring(0, comma).Trim('"');
            }
            return path;
        }

        /// <summary>
        /// 启动路径：开始菜单快捷方式，否则图标所在程序，都没有返回 null
        /// </summary>
        public static string GetTheStartUpPath(string name)
        {
            var app = FindTheApp(name);
            if (app == null)
            {
                return null;
            }
            // The Start-menu shortcut comes first; the program named by DisplayIcon is the
            // fallback.
            return app.StartUp ?? GetTheIconFile(app.iconPath);
        }

        public static ImageSource GetIcon(string name)
        {
            try
            {
                string file = GetTheIconFile(FindTheApp(name)?.iconPath);
                // A missing app, icon value or file gives null, as does any error while reading
                // the icon.
                if (file == null || !File.Exists(file))
                {
                    return null;
                }
                using (var icon = Icon.ExtractAssociatedIcon(file))
                {
                    return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 不写卸载项的应用（如 Skype）：看开始菜单里有没有它的快捷方式
        /// </summary>
        public static bool CheckForSpeAppByInstall(string name)
        {
            // Re-reads the Start menus on the calling thread so shortcuts added by a recent
            // install are seen.
            RefreshTheStartMenuList();
            // Prefix match on the shortcut name: "Foo Setup.lnk" counts for the name "Foo".
            return StartMenuList.Any(m => Path.GetFileNameWithoutExtension(m).StartsWith(name));
        }

        public static bool CheckHasInstalled(string name)
        {
            string appName = name.Trim();
            // A prefix match is enough, so "Foo" also counts as installed when "Foo Bar" is.
            return GetTheAppsFromRes().Any(a => a.packageName.Equals(appName) || a.packageName.StartsWith(appName));
        }

        /// <summary>
        /// 已安装版本和要安装的版本相同或更新时返回 true
        /// </summary>
        public static bool CheckVersionNew(string installed, string wanted)
        {
            if (string.IsNullOrEmpty(installed))
            {
                return false;
            }
            if (string.IsNullOrEmpty(wanted))
            {
                return true;
            }
            string[] a = installed.Split('.');
            string[] b = wanted.Split('.');
            // Missing parts count as 0, so "2.0" and "2.0.0" are equal. For example "1.10.2"
            // against "1.9" is true because 10 > 9, and "2.0" against "2.0.1" is false.
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                long x = i < a.Length ? ParseVersionPart(a[i]) : 0;
                long y = i < b.Length ? ParseVersionPart(b[i]) : 0;
                if (x != y)
                {
                    return x > y;
                }
            }
            return true;
        }

        private static long ParseVersionPart(string part)
        {
            // Only the leading digits count: "2b" reads as 2 and "beta" as 0.
            string digits = new string(part.TakeWhile(char.IsDigit).ToArray());
            return digits.Length == 0 ? 0 : long.Parse(digits);
        }

        public static List<AppInfo> GetTheDownloadAppsFromCache()
        {
            List<AppInfo> results = null;
            lock (LockDownloadApps)
            {
                try
                {
                    if (File.Exists(FILE_DOWNLOAD_APPS_PATH))
                    {
                        // A missing, unreadable or unparsable file gives an empty list instead of
                        // an error.
                        results = (List<AppInfo>)NetWorks.JsonToObject(Strings.Decode(File.ReadAllText(FILE_DOWNLOAD_APPS_PATH)), new List<AppInfo>());
                    }
                }
                catch { }
            }
            return results ?? new List<AppInfo>();
        }

        public static void SaveTheDownloadApps(List<AppInfo> list)
        {
            if (list == null)
            {
                return;
            }
            lock (LockDownloadApps)
            {
                try
                {
                    Directory.CreateDirectory(Files.FILE_DIR_PATH);
                    // Serialises a copy of the list and creates the folder first, so the first
                    // save works on a new install; a failed write is only logged.
                    File.WriteAllText(FILE_DOWNLOAD_APPS_PATH, Strings.Encode(NetWorks.ObjectToJson(new List<AppInfo>(list))));
                }
                catch (Exception e)
                {
                    Files.Log("保存下载列表失败=====>" + e.Message);
                }
            }
        }
    }
}
