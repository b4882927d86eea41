/*
 * Runs the download list: it queues app downloads so that at most three hold a slot and the rest
 * wait, drives one FileDownTask per app, starts the downloaded installer, and watches for the app
 * to show up as installed. Requests from DealWebBtnClick and InitTheCard go through
 * CheckAndSetDownloadList or StartLastDownload into DownloadingAppList or WaitingAppList;
 * GetAppInfoAndStartTask then fills in missing details and StartDownloadTask creates or reuses the
 * task. Tasks report back through DownloadProgress and DownloadComplete; completion frees the
 * slot, promotes the first waiting app and hands the file to an installer thread. lockTaskList
 * guards the queues, the task list and the thread lists, while ProcessDic is its own lock for
 * callback throttling. InitTheCard must run first, because almost every method reads
 * DownloadAppList, which stays null until it is loaded.
 */
using AppStore.NetWork;
using AppStore.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AppStore.Control
{
    /// <summary>
    /// DownloadCard.xaml 的交互逻辑
    /// </summary>
    public partial class DownloadCard : UserControl
    {
        /// <summary>
        /// Bound to DownAppListBox; AppListInfo.ResetShowAppList rebuilds its contents from
        /// DownloadAppList on every refresh.
        /// </summary>
        private BindingList<AppListInfo> DownloadShowAppList = new BindingList<AppListInfo>();
        /// <summary>
        /// Every app shown in the card, loaded from the cache by InitTheCard's worker thread. An
        /// entry is removed when its download completes or the user deletes it, and the list is
        /// saved after changes through UpdateSaves.
        /// </summary>
        private List<AppInfo> DownloadAppList;
        /// <summary>
        /// Apps whose installer thread is registered. RemoveInstallThread swaps in an edited copy
        /// instead of changing the list in place, so a reference taken earlier through
        /// GetInstallApps keeps its old contents.
        /// </summary>
        private List<AppInfo> InstallingAppList = new List<AppInfo>();
        /// <summary>
        /// FIFO queue of apps beyond the three download slots; DelTheTaskAndStartNextByLock
        /// promotes index 0 when a slot frees.
        /// </summary>
        private readonly List<AppInfo> WaitingAppList = new List<AppInfo>();
        /// <summary>
        /// Apps holding a download slot; the Count &lt; 3 checks in StartLastDownload and
        /// CheckAndSetDownloadList cap it at three.
        /// </summary>
        private readonly List<AppInfo> DownloadingAppList = new List<AppInfo>();
        /// <summary>
        /// One task per app, matched by its tag (the app name). A paused task is reused through
        /// ResetTheDownInfo on resume, and nothing here removes tasks from the list.
        /// </summary>
        private readonly List<FileDownTask> FileDownAllTaskList = new List<FileDownTask>();

        public delegate void DownloadCountUp(int count);
        /// <summary>
        /// Callback signature for state changes: app name, state code, percent and whether the
        /// entry was cancelled.
        /// </summary>
        public delegate void DownloadUpdate(string name, int state, int precent, bool canceled);

        /// <summary>
        /// Cache of downloaded files with path, size, hash and version; CheckFileCache compares
        /// against it, and AddDownFileIf caps it at 1000 entries by dropping the oldest.
        /// </summary>
        public List<FileCache> DownloadFiles;
        /// <summary>
        /// Invoked in list order by UpdateCallback after throttling.
        /// </summary>
        public List<DownloadUpdate> DownloadUpdateCallBackList = new List<DownloadUpdate>();
        public DownloadCountUp DownloadCountUpCallback;
        /// <summary>
        /// Last percent reported per app while in state 1, used to suppress reports that do not
        /// gain a full point; the dictionary itself also serves as the lock for throttling.
        /// </summary>
        private Dictionary<string, int> ProcessDic = new Dictionary<string, int>();
        /// <summary>
        /// Threads named after their app, so RemoveInstallThread can find them by name.
        /// </summary>
        private List<Thread> CheckInsThreads = new List<Thread>();
        /// <summary>
        /// Installer threads, each named after its app name by DealDownloadComplete so
        /// RemoveInstallThread can match them.
        /// </summary>
        private List<Thread> InstallThreadList = new List<Thread>();

        /// <summary>
        /// 0 or 1, swapped atomically in DownloadProgress so that only one ordinary progress report
        /// is handled at a time.
        /// </summary>
        private int hasDealProcess = 0;
        /// <summary>
        /// Ticks of the last list rebuild; UpdateAppsShow uses it to limit progress-driven rebuilds
        /// to one per 1.5 s.
        /// </summary>
        private long LastUpDateTicks;
        /// <summary>
        /// Ticks of the last callback that got through; CheckNotShowTime uses it for the one-second
        /// limit.
        /// </summary>
        private long LastTalkDateTicks;
        /// <summary>
        /// Set by AbortAllInstallThread; once true, progress handling, callbacks and queue
        /// promotion all return early.
        /// </summary>
        private bool AppClosing = false;
        /// <summary>
        /// Name and ticks of the last accepted click; together they drive the debounce in
        /// CheckDoubleClick.
        /// </summary>
        private string LastDealApp = null;
        private long LastDealTick = 0;
        private int PreResumeCount = 0;

        /// <summary>
        /// Guards WaitingAppList, DownloadingAppList, FileDownAllTaskList, InstallThreadList,
        /// CheckInsThreads and InstallingAppList across the many worker threads.
        /// </summary>
        private object lockTaskList = new object();

        public DownloadCard()
        {
            InitializeComponent();
        }

        public void RefreshDownList()
        {
            
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                        new ThreadStart(delegate
                        {

                        })); ;
        }

        public void InitTheCard(DownloadCountUp cb)
        {
            // Clearing and binding happen on the calling (UI) thread; all cache loading is moved
            // to a background thread below.
            DownloadShowAppList.Clear();
            this.DownAppListBox.ItemsSource = DownloadShowAppList;
            new Thread(() =>
            {
                // Assigned before any UpdateAppsShow call can invoke it from the dispatcher.
                DownloadCountUpCallback = cb;
                DownloadAppList = AppInsUtils.GetTheDownloadAppsFromCache();
                DownloadFiles = Files.GetTheDownloadFilesFromCache();

                // Unless PackageDel is 2, old installer files are pruned through
                // Files.DeleteTheExeFilesByTime, and its returned list replaces the loaded cache.
                if (SettingUtils.TheSettings.PackageDel != 2)
                {
                    this.DownloadFiles = Files.DeleteTheExeFilesByTime(DownloadFiles);
                }
                // The loops below walk a copy because the threads they start can remove entries
                // from DownloadAppList, for example RemoveTaskApp when details cannot be fetched.
                List<AppInfo> apps = new List<AppInfo>();

                foreach (AppInfo app in DownloadAppList)
                {
                    apps.Add(app);
                }

                //启动下载
                foreach (AppInfo app in apps)
                {
                    if (app.State == 1 || app.State == 11)
                    {
                        StartLastDownload(app);
                    }
                }

                foreach (AppInfo app in apps)
                {
                    if (app.State == 6)
                    {
                        StartLastDownload(app);
                    }
                }

                // An unthrottled refresh shows the restored list and count.
                UpdateAppsShow(false);

            })
            { IsBackground = true }.Start();
        }

        public void AddTheCallBack(DownloadUpdate callback)
        {
            DownloadUpdateCallBackList.Add(callback);
        }

        /// <summary>
        /// process true marks a progress-driven refresh: it is skipped when less than 1.5 s has
        /// passed since the last rebuild or the card is hidden (rebuild at 0 s, skip at 1.2 s,
        /// rebuild at 1.6 s). false always refreshes unless the application is exiting.
        /// </summary>
        private void UpdateAppsShow(bool process)
        {

            if (process)
            {
                if (DateTime.Now.Ticks - LastUpDateTicks < 1500 * TimeSpan.TicksPerMillisecond || !this.IsVisible)
                {
                    return;
                }

            }

            // Nothing is rebuilt or dispatched once the application has set ExitFlag or is gone.
            if (Application.Current == null || ((App)Application.Current).ExitFlag)
            {
                return;
            }

            // The rebuild runs on the calling thread, which is often a worker; only the rebinding
            // and the count callback go to the dispatcher.
            AppListInfo.ResetShowAppList(DownloadShowAppList, DownloadAppList);

            LastUpDateTicks = DateTime.Now.Ticks;

            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                        new ThreadStart(delegate
                        {
                            this.DownAppListBox.ItemsSource = DownloadShowAppList;
                            DownloadCountUpCallback(DownloadAppList.Count);
                        }));
        }

        /// <summary>
        /// Linear search by appId; returns null if no entry matches.
        /// </summary>
        public AppInfo GetTheDownInfoIf(int id)
        {
            foreach (AppInfo app in DownloadAppList)
            {
                if (app.appId.Equals(id))
                {
                    return app;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true for a repeat click on the same name within the same whole second since the
        /// last accepted click. The integer division makes 0.9 s give 0 (ignored) and 1.2 s give 1
        /// (accepted). A rejected click does not move LastDealTick, and a different name is always
        /// accepted.
        /// </summary>
        private bool CheckDoubleClick(string name)
        {
            Console.WriteLine("CheckAndDoTask===>");
            //1秒防抖
            if (name.Equals(LastDealApp))
            {
                long time = (DateTime.Now.Ticks - LastDealTick) / TimeSpan.TicksPerSecond;
                Console.WriteLine("CheckAndDoTask===>" + (time.ToString()));

                if (time == 0L)
                {
                    return true;
                }
            }
            LastDealTick = DateTime.Now.Ticks;
            LastDealApp = name;
            return false;
        }

        /// <summary>
        /// The started or not result of StartDownloadTask is not passed on.
        /// </summary>
        public void CheckAndDoTask(AppInfo app)
        {
            StartDownloadTask(app);

        }

        #region DownLoad
        /// <summary>
        /// Asks the server for download info on every start. The returned URL replaces
        /// app.downloadUrl only when no local path is stored yet, so a resumed download keeps the
        /// URL its file came from. Returns true only when a task was actually started.
        /// </summary>
        private bool StartDownloadTask(AppInfo app)
        {
            AppDownloadRes res;
            Console.WriteLine("StartDownloadTask 1===>" + app.appName);

            res = Apps.GetTheAppDownInfo(app.appId);

            if (string.IsNullOrEmpty(app.DownLoadPath) && res != null && !string.IsNullOrEmpty(res.downloadUrl))
            {
                app.downloadUrl = res.downloadUrl;
            }
            Console.WriteLine("StartDownloadTask 2===>" + app.appName);
            bool started = CreateAndStartDownloadTask(app, res);
            Console.WriteLine("StartDownloadTask 3===>" + app.appName);
            // The exposure report goes to its own background thread so the network call does not
            // delay the caller.
            new Thread(() =>
            {
                Apps.AppExposure(app.appId);
            })
            { Name = "AppExposure=>" + app.appId.ToString(), IsBackground = true }.Start();

            return started;
        }

        private string CreateFilePath(AppInfo app)
        {

            string type = "exe";
            string[] arr = app.downloadUrl.Split('.');
            if (arr.Length > 1 && arr[arr.Length - 1].Length < 4)
            {
                type = arr[arr.Length - 1];
            }
            else
            {
                type = FileDownTask.GetTheTargetRealType(app.downloadUrl);
            }

            string version = app.versionNo.Replace(":", "");

            return SettingUtils.TheSettings.DownloadPath + "/" + app.appName + version + "." + type;
        }


        /// <summary>
        /// Takes the last '/' segment if it is longer than 5 chars, drops any query string, and
        /// keeps it only if its extension is under 4 chars. Otherwise it resolves the URL with
        /// FileDownTask.GetTheTargetRealName and retries. Example: ".../dl/setup.exe?x=1" gives
        /// "setup.exe" and DownloadPath + "/setup.exe", while ".../get/123" and ".../a.zip"
        /// (segment only 5 chars) both go to the resolve branch.
        /// </summary>
        private string GetFilePathFromUrl(string url, int count)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            string fileName = "";

            string[] urlParts = url.Split('/');
            if (urlParts.Length > 1 && urlParts[urlParts.Length - 1].Length > 5)
            {
                string[] strs;
                strs = urlParts[urlParts.Length - 1].Split('?');
                fileName = strs[0];
            }

            string[] nameParts = fileName.Split('.');
            if (nameParts.Length > 1 && nameParts[nameParts.Length - 1].Length < 4)
            {

            }
            else
            {
                fileName = "";
            }

            if (fileName.Length <= 5)
            {
                string httpurl = FileDownTask.GetTheTargetRealName(url);
                // The check comes after the lookup, so calls with count 0 to 5 each resolve once
                // and count 5 then returns null: at most six lookups.
                if (count >= 5)
                {
                    return null;
                }
                return GetFilePathFromUrl(httpurl, count = count + 1);
            }
            else
            {
                return SettingUtils.TheSettings.DownloadPath + "/"
                + fileName;
            }
        }

        /// <summary>
        /// A server-supplied fileName wins over the URL-derived name, though the URL is still
        /// parsed first, including any lookups. The result is null only when the URL yields nothing
        /// and the server sent no file name.
        /// </summary>
        private string GetDownloadFilePath(AppInfo app, AppDownloadRes res)
        {

            string pathPre = GetFilePathFromUrl(app.downloadUrl, 0);
            if (res != null && !string.IsNullOrEmpty(res.fileName))
            {
                pathPre = SettingUtils.TheSettings.DownloadPath + "/"
               + res.fileName;
            }

            return pathPre;

        }



        //0 直接安装 1重新下载 2文件无法读取
        private int CheckFileCache(string path, string version)
        {
            FileCache fileNew = Files.GetTheFileCache(path, version);
            if (fileNew == null)
            {
                return 2;
            }
            foreach (FileCache file in DownloadFiles)
            {
                if (string.IsNullOrEmpty(file.Path))
                {
                    continue;
                }
                if (file.Path.Equals(fileNew.Path))
                {
                    if (file.Size == fileNew.Size && file.Hash == fileNew.Hash &&
                        file.Version != null && file.Version.Equals(version))
                    {
                        return 0;
                    }
                    else
                    {
                        return 1;
                    }
                }
            }
            return 1;
        }

        /// <summary>
        /// First task whose tag equals the app name, or null.
        /// </summary>
        private FileDownTask GetTaskFromList(string appName)
        {
            foreach (FileDownTask task in FileDownAllTaskList)
            {
                if (task.GetTheTaskTag().Equals(appName))
                {
                    return task;
                }
            }
            return null;
        }

        private bool CheckNeedCreateTask(string appName)
        {
            foreach (FileDownTask task in FileDownAllTaskList)
            {
                if (task.GetTheTaskTag().Equals(appName))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Under lockTaskList it picks the target path, decides whether the file must be
        /// downloaded, and creates or reuses the task. The size probe and the download start happen
        /// after the lock is released. Returns true only when a download was started; false covers
        /// both errors and an already complete file.
        /// </summary>
        private bool CreateAndStartDownloadTask(AppInfo app, AppDownloadRes res)
        {

            bool needDown = true;
            bool isNewTask = false;

            FileDownTask task = null;

            lock (lockTaskList)
            {

                Console.WriteLine("CreateAndStartDownloadTask 1==>" + app.appName);
                // A path stored on the entry is reused, so a resumed download writes to the same
                // file and its temporary data.
                string pathPre = app.DownLoadPath;
                if (string.IsNullOrEmpty(pathPre))
                {
                    pathPre = GetDownloadFilePath(app, res);
                    if (pathPre == null)
                    {
                        // -100 in size, percent and peace makes DownloadProgress treat this as a
                        // failure, with error code 3, and free the slot through DealDownloadError.
                        if (Application.Current != null)
                            DownloadProgress(app.appName, -100, -100, -100);
                        return false;
                    }

                    Console.WriteLine("CreateAndStartDownloadTask 2==>" + app.appName);
                    // Only newly derived paths are normalized: "My%20App.exe" and "My App.exe"
                    // both become "My_App.exe".
                    pathPre = pathPre.Replace("%20", "_");
                    pathPre = pathPre.Replace(" ", "_");
                }

                // Result 1 from the cache check falls through, so an outdated or unknown file is
                // downloaded again to the same path.
                if (File.Exists(pathPre))
                {
                    int state = CheckFileCache(pathPre, app.versionNo);
                    if (state == 0)
                    {
                        needDown = false;
                    }
                    else if (state == 2)
                    {
                        MessageUtils.ShowMainBox("该应用安装程序正被占用或被其他程序阻止，无法启动安装");
                        //让出下载位置，显示为出错
                        DownloadProgress(app.appName, -100, -100, -100);
                        return false;
                    }
                }

                Console.WriteLine("CreateAndStartDownloadTask 3==>" + app.appName);

                app.State = 1;
                app.DownLoadPath = pathPre;

                // A verified file skips downloading: DownloadComplete frees the slot and starts
                // the installer. Returning false keeps callers from reporting a resumed download.
                if (!needDown)
                {
                    DownloadComplete(app.appName, pathPre);
                    return false;
                }

                Console.WriteLine("CreateAndStartDownloadTask 4==>" + app.appName);
                task = GetTaskFromList(app.appName);
                Console.WriteLine("CreateAndStartDownloadTask 5==>" + app.appName);

                // A new task is wired to this card's DownloadComplete and DownloadProgress. An
                // existing one, for example a paused task, only gets the current URL and path.
                if (task == null)
                {
                    isNewTask = true;
                    task = new FileDownTask(app.appName, app.downloadUrl, pathPre, new FileDownTask.DownloadComplete(DownloadComplete), new FileDownTask.DownloadProgress(DownloadProgress));

                    Console.WriteLine("CreateAndStartDownloadTask 6==>" + app.appName);

                    FileDownAllTaskList.Add(task);


                }
                else
                {
                    task.ResetTheDownInfo(app.downloadUrl, pathPre);
                }
                Console.WriteLine("CreateAndStartDownloadTask 7==>" + app.appName);
                CheckNeedCreateTask(app.appName);


                Console.WriteLine("CreateAndStartDownloadTask 8==>" + app.appName);

            }
            // Only new tasks probe the size; SetFileSizeIf gets the stored RealSize and its result
            // replaces it.
            if (isNewTask)
            {
                app.RealSize = task.SetFileSizeIf(app.RealSize);
                Console.WriteLine("SetFileSizeIf ==>" + app.appName + DateTime.Now.ToString("HH:mm:ss ffff"));
            }
            // Starts after the lock is released, so progress callbacks that take lockTaskList from
            // other threads are not held up by this call.
            task.DownloadFile(true, true);

            //设置状态

            app.State = 1;
            Console.WriteLine("CreateAndStartDownloadTask 4==>" + app.appName + DateTime.Now.ToString("HH:mm:ss ffff"));
            return true;
        }

        /// <summary>
        /// from 1 aborts a live installer thread with this name; from 0 aborts a live check thread
        /// with this name. In each list only the first thread with the name is removed, and Abort
        /// exceptions are swallowed. The install thread calls this with 0, so its own entry is
        /// dropped without being aborted.
        /// </summary>
        private void RemoveInstallThread(string name, int from)
        {
            //和 DealDownloadComplete 的添加互斥，否则换上的副本会丢掉新加的
            lock (lockTaskList)
            {
                List<Thread> newThreadList = new List<Thread>(InstallThreadList);

                //DealDownloadCompleteThread，杀自己没用
                foreach (Thread thd in newThreadList)
                {
                    if (thd.Name.Equals(name))
                    {
                        if (thd.IsAlive && from == 1)
                        {
                            try
                            {
                                thd.Abort();

                            }
                            catch
                            {

                            }


                        }
                        newThreadList.Remove(thd);
                        break;
                    }
                }
                // The edited copy replaces the list, in keeping with the copy-on-write use
                // described at InstallingAppList.
                InstallThreadList = newThreadList;

                //StartCheckThread
                newThreadList = new List<Thread>(CheckInsThreads);

                foreach (Thread thd in newThreadList)
                {
                    if (thd.Name.Equals(name))
                    {
                        if (thd.IsAlive && from == 0)
                        {
                            try
                            {
                                thd.Abort();

                            }
                            catch
                            {

                            }


                        }
                        newThreadList.Remove(thd);
                        break;
                    }
                }
                CheckInsThreads = newThreadList;


                // The first installing entry with this name is removed the same way, by swapping
                // in a copy.
                List<AppInfo> newInsAppList = new List<AppInfo>(InstallingAppList);
                foreach (AppInfo app in newInsAppList)
                {
                    if (app.appName.Equals(name))
                    {
                        newInsAppList.Remove(app);
                        break;
                    }
                }
                InstallingAppList = newInsAppList;
            }
        }

        /// <summary>
        /// AppClosing is set first so that progress handlers and queue promotion stop before
        /// installer threads are aborted. Only InstallThreadList is walked; check threads are not
        /// touched, and lockTaskList is not taken.
        /// </summary>
        public void AbortAllInstallThread()
        {
            AppClosing = true;
            List<Thread> newThreadList = new List<Thread>(InstallThreadList);
            foreach (Thread thd in newThreadList)
            {
                try
                {
                    thd.Abort();
                }
                catch
                {

                }
            }
            InstallThreadList.Clear();
        }

        /// <summary>
        /// The thread is named after the app so RemoveInstallThread can find it, and it runs in the
        /// background so it does not keep the process alive.
        /// </summary>
        private void DealDownloadComplete(AppInfo app, string filePath)
        {
            Thread thread = new Thread(() =>
            {
                DealDownloadCompleteThread(app, filePath, false);
            });
            thread.IsBackground = true;
            thread.Name = app.appName;
            //先登记再启动，线程很快结束时才能被移除
            lock (lockTaskList)
            {
                InstallThreadList.Add(thread);
                InstallingAppList.Add(app);
            }
            thread.Start();
        }

        /// <summary>
        /// Reports the download, launches the installer, waits for it, then checks whether the app
        /// is installed. If not, it follows any process the installer left running, for up to 15
        /// minutes, before reporting state 0. retry is true only on the single rerun after an
        /// InvalidOperationException.
        /// </summary>
        private void DealDownloadCompleteThread(AppInfo app, string filePath, bool retry = false)
        {

            UpdateAppsShow(false);

            // An app that was already installed marks this run as an update; ReportInstalled later
            // receives updateFlg == 1.
            bool has = AppInsUtils.CheckHasInstalled(app.appName);
            if (has)
            {
                app.updateFlg = 1;
            }

            new Thread(() =>
            {
                // Dropping the app's throttle entry makes the next state-1 report count as its
                // first.
                lock (ProcessDic)
                {
                    ProcessDic.Remove(app.appName);
                }
                Apps.ReportDownload(app.appId, has);
            })
            { IsBackground = true }.Start();
            UpdateSaves(true);


            try
            {
                // Snapshot taken before launch, so ProcessUrl.CheckProcessRe can compare later
                // process lists against what was already running.
                List<Process> listPre = System.Diagnostics.Process.GetProcesses().ToList();
                string type = Path.GetExtension(filePath);
                Process process = null;
                // A file without an extension cannot be launched; the entry is reset to state 0
                // and the thread unregisters itself.
                if (string.IsNullOrEmpty(type))
                {
                    UpdateCallback(app.appName, 0, 0, true);
                    RemoveInstallThread(app.appName, 0);
                    return;
                }


                // .msi files are opened by path; everything else is started with the "runas" verb,
                // which asks Windows to run it elevated.
                if (type.ToLower().Equals(".msi"))
                {
                    process = System.Diagnostics.Process.Start(filePath);
                }
                else
                {
                    ProcessStartInfo p = new ProcessStartInfo(filePath);
                    p.Verb = "runas";
                    process = System.Diagnostics.Process.Start(p);
                }

                // The main window stops being topmost, on the UI thread, so the installer window
                // can come to the front.
                if (Application.Current != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new ThreadStart(delegate
                {
                    if (Application.Current.MainWindow != null)
                    {
                        ((MainWindow)Application.Current.MainWindow).Topmost = false;
                    }
                }));
                }

                // Forced state 3 at 100% is sent before blocking on the installer.
                UpdateCallback(app.appName, 100, 3, true);
                process.WaitForExit();


                // CheckAppReal already reports state 4 and the install on success, so only the
                // failure path needs handling here.
                if (!CheckAppReal(app, filePath))
                {

                    long tickCheckNow = DateTime.Now.Ticks;
                    Process processRe = ProcessUrl.CheckProcessRe(listPre);

                    if (processRe == null)
                    {
                        UpdateCallback(app.appName, 100, 0, true);
                    }
                    else
                    {
                        bool installed = false;
                        while (processRe != null)
                        {

                            // 900000 ms is 15 minutes, counted from the first check; the loop then
                            // stops and reports state 0.
                            if ((DateTime.Now.Ticks - tickCheckNow) / TimeSpan.TicksPerMillisecond > 900000)
                            {
                                break;
                            }
                            // The list is taken before waiting, so the next CheckProcessRe looks
                            // for processes started while processRe ran, such as a setup launched
                            // by a stub installer.
                            List<Process> listNow = System.Diagnostics.Process.GetProcesses().ToList();
                            Console.WriteLine("CheckAppNotUnistall processPre11 1Count==>" + listNow.Count);
                            try
                            {
                                processRe.WaitForExit();
                            }
                            catch
                            {

                            }
                            Console.WriteLine("CheckAppNotUnistall processPre11 2Count==>" + listNow.Count);
                            if (CheckAppReal(app, filePath))
                            {
                                installed = true;
                                break;
                            }
                            processRe = ProcessUrl.CheckProcessRe(listNow);
                            Console.WriteLine("CheckAppNotUnistall processPre11 3Count==>" + listNow.Count);
                        }

                        if (!installed)
                        {
                            UpdateCallback(app.appName, 100, 0, true);
                        }
                    }
                }


            }
            catch (ThreadAbortException ex)
            {
                Console.WriteLine(ex.ToString());
            }
            catch (InvalidOperationException)
            {
                if (retry)
                {
                    UpdateCallback(app.appName, 0, 0, true);
                }
                else
                {
                    DealDownloadCompleteThread(app, filePath, true);
                }


            }
            catch (Exception)
            {
                UpdateCallback(app.appName, 0, 0, true);
            }

            // Unregisters the thread and the app from the installing lists on every normal exit
            // from the try.
            RemoveInstallThread(app.appName, 0);


        }


        private void DealWhenInstallDone()
        {
        }

        /// <summary>
        /// Replaces any cache entry for the same path with a fresh one (size, hash, version). At
        /// exactly 1000 entries the oldest, index 0, is dropped first. A path with no file on disk,
        /// or an unreadable file, adds nothing.
        /// </summary>
        private void AddDownFileIf(string filePath, string version)
        {

            if (!File.Exists(filePath))
            {
                return;
            }

            foreach (FileCache file in DownloadFiles)
            {
                if (string.IsNullOrEmpty(file.Path))
                {
                    continue;
                }
                if (file.Path.Equals(filePath))
                {
                    // Removing inside the foreach is only valid because the loop breaks right
                    // after.
                    DownloadFiles.Remove(file);
                    break;
                }
            }

            FileCache fileNew = Files.GetTheFileCache(filePath, version);
            if (fileNew != null)
            {
                if (DownloadFiles.Count == 1000) DownloadFiles.RemoveAt(0);
                DownloadFiles.Add(fileNew);
            }

        }

        /// <summary>
        /// Removes the first cache entry with this exact path; a null or empty path, or a path with
        /// no file on disk, changes nothing.
        /// </summary>
        private void RemoveDownFileIf(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return;
            }
            foreach (FileCache file in DownloadFiles)
            {
                if (string.IsNullOrEmpty(file.Path))
                {
                    continue;
                }
                if (file.Path.Equals(filePath))
                {
                    DownloadFiles.Remove(file);
                    break;
                }
            }
        }

        private bool DelTheTaskAndStartNext(string tag, int reason)
        //0 暂停 1删除 2出错 3完成
        {
            lock (lockTaskList)
            {
                return DelTheTaskAndStartNextByLock(tag, reason);
            }

        }

        /// <summary>
        /// The caller must hold lockTaskList. The tag is removed from both queues, and its task is
        /// paused (reason 0) or deleted (reason 1); for 2 and 3 the task is left as it is. Only an
        /// app that held a slot promotes the first waiting one. Example: slots A, B, C and waiting
        /// D, E; A completes, D takes the slot and E moves to the front. Returns whether a slot was
        /// freed.
        /// </summary>
        private bool DelTheTaskAndStartNextByLock(string tag, int reason)
        {
            Console.WriteLine("DelTheTaskAndStartNextByLock ==>" + tag + " === reason " + reason);
            Console.WriteLine("DelTheTaskAndStartNextByLock FileWaitingList==>" + WaitingAppList.Count);
            // During shutdown the queues are left untouched and nothing new is started.
            if (AppClosing)
            {
                return false;
            }
            bool needStart = false;
            AppInfo appNext = null;
            foreach (AppInfo app in DownloadingAppList)
            {
                if (app.appName.Equals(tag))
                {
                    DownloadingAppList.Remove(app);
                    needStart = true;
                    break;
                }
            }
            foreach (AppInfo app in WaitingAppList)
            {
                if (app.appName.Equals(tag))
                {
                    WaitingAppList.Remove(app);
                    break;
                }
            }

            foreach (FileDownTask task in FileDownAllTaskList)
            {
                if (task.tag.Equals(tag))
                {
                    if (reason == 0)
                    {
                        task.PauseDownload();
                    }
                    else if (reason == 1)
                    {
                        task.DeleteDownload();
                    }
                    break;
                }
            }

            if (needStart && WaitingAppList.Count > 0)
            {
                appNext = WaitingAppList[0];
                WaitingAppList.Remove(appNext);
                DownloadingAppList.Add(appNext);

                // Size -99 marks the promoted entry as state 11; CheckTaskHasClosed lets it
                // through because the app was just added to DownloadingAppList.
                DownloadProgress(appNext.appName, -99, 0, -100);
                // Details are fetched and the download started on a new thread, so this call
                // returns while the lock is still held.
                GetAppInfoAndStartTask(appNext.appId, appNext.appName, true);
            }
            return needStart;

        }

        /// <summary>
        /// The slot is freed first, so the next queued download starts while this installer runs. A
        /// known app is removed from the list, its file is cached with the app's version, and the
        /// installer thread starts. For an unknown tag the file is only cached, with version "0".
        /// </summary>
        public void DownloadComplete(string tag, string filePath)
        {
            DelTheTaskAndStartNext(tag, 3);

            for (int i = 0; i < DownloadAppList.Count; i++)
            {
                AppInfo app = DownloadAppList[i];
                if (app.appName.Equals(tag))
                {
                    AddDownFileIf(filePath, app.versionNo);
                    DownloadAppList.Remove(app);
                    DealDownloadComplete(app, filePath);
                    return;
                }
            }

            AddDownFileIf(filePath, "0");


        }

        /// <summary>
        /// One specific app name is checked through AppInsUtils.CheckForSpeAppByInstall. Every
        /// other app needs an installed package whose name equals, or starts with, the trimmed app
        /// name ("Foo" matches "Foo Pro") and for which CheckVersionNew(installed version, wanted
        /// version) is true. A null or empty installed list gives false.
        /// </summary>
        private bool CheckAppInstalled(AppInfo app)
        {
            if (app.appName.Equals("Skype"))
            {
                return AppInsUtils.CheckForSpeAppByInstall(app.appName);
            }
            List<AppInfoRes> appInsList = AppInsUtils.GetTheAppsFromRes();
            if (appInsList == null || appInsList.Count == 0)
            {
                return false;
            }

            foreach (AppInfoRes appIns in appInsList)
            {
                if (appIns.packageName.Equals(app.appName.Trim()) || appIns.packageName.StartsWith(app.appName.Trim()))
                {
                    if (AppInsUtils.CheckVersionNew(appIns.versionNo, app.versionNo))
                    {
                        return true;
                    }
                }
            }
            return false;

        }

        /// <summary>
        /// On success it refreshes the start menu list, sends forced state 4 at 100%, reports the
        /// install with the update flag, and starts deleting the installer when PackageDel is 0.
        /// </summary>
        private bool CheckAppReal(AppInfo app, string filePath)
        {
            bool installed = CheckAppInstalled(app);
            if (installed)
            {
                AppInsUtils.RefreshTheStartMenuList();
                UpdateCallback(app.appName, 100, 4, true);
                Apps.ReportInstalled(app.appId, app.updateFlg == 1);
                if (SettingUtils.TheSettings.PackageDel == 0)
                {
                    StartDelFileThread(filePath);
                }


            }


            return installed;

        }

        /// <summary>
        /// Loops until File.Delete succeeds or the application is gone. After a failure it waits up
        /// to ten seconds in one-second steps, returning early if the application closes.
        /// File.Delete does not throw for a missing file, so an already deleted path ends the loop
        /// on the first pass.
        /// </summary>
        private void StartDelFileThread(string filePath)
        {
            new Thread(() =>
            {

                bool existFlag = true;
                while (existFlag && Application.Current != null)
                {
                    try
                    {
                        existFlag = System.IO.File.Exists(filePath);
                        System.IO.File.Delete(filePath);
                        existFlag = false;
                        RemoveDownFileIf(filePath);
                    }
                    catch
                    {
                        //可能未关闭进程
                        for (int i = 0; i < 10; i++)
                        {
                            try
                            {
                                System.Threading.Thread.Sleep(1000);
                            }
                            catch
                            {

                            }
                            if (Application.Current == null)
                            {
                                return;
                            }
                        }
                    }
                }

            })
            { IsBackground = true, Name = "删除安装文件" }.Start();
        }

        private void StartCheckThread(AppInfo app, string filePath)
        {
            Thread checkThread = new Thread(() =>
            {
                long ticks = DateTime.Now.Ticks;
                while ((DateTime.Now.Ticks - ticks) / TimeSpan.TicksPerMillisecond < 5000 && Application.Current != null)
                {
                    if (Application.Current == null)
                    {
                        return;
                    }
                    if (CheckAppReal(app, filePath))
                    {
                        return;
                    }
                    try
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                    catch
                    {

                    }

                }

                UpdateCallback(app.appName, 100, 0, true);
            });
            checkThread.Name = app.appName;
            checkThread.IsBackground = true;
            CheckInsThreads.Add(checkThread);
            checkThread.Start();

        }

        /// <summary>
        /// Reason 2 frees the slot without touching the task; the entry is then marked state 2 so
        /// it shows as stopped.
        /// </summary>
        private void DealDownloadError(string tag)
        {
            DelTheTaskAndStartNext(tag, 2);
            for (int i = 0; i < DownloadAppList.Count; i++)
            {
                AppInfo app = DownloadAppList[i];
                if (app.appName.Equals(tag))
                {
                    app.State = 2;
                    break;
                }
            }
        }

        /// <summary>
        /// Decides whether a report belongs to a task that is no longer running; only size -99 and
        /// positive sizes are checked, and other status codes pass. An app still in a slot passes.
        /// An app listed with state 2 gets a cancelled state-2 callback and its task paused. An app
        /// no longer listed gets its task deleted and a state-0 callback. Copies are walked because
        /// other threads change these lists.
        /// </summary>
        private bool CheckTaskHasClosed(string tag, long size)
        {
            if (size == -99 || size > 0)
            {
                foreach (AppInfo app in new List<AppInfo>(DownloadingAppList))
                {
                    if (app.appName.Equals(tag))
                    {
                        return false;
                    }
                }
                foreach (AppInfo app in DownloadAppList)
                {
                    if (app.appName.Equals(tag))
                    {
                        Console.WriteLine("DownloadAppList app =====" + app.appName + "===== STATE " + app.State);
                        if (app.State == 2)
                        {
                            UpdateCallback(tag, app.upPercent, 2, true, true);
                            foreach (FileDownTask task in new List<FileDownTask>(this.FileDownAllTaskList))
                            {
                                Console.WriteLine("FileDownAllTaskList task =====" + task.tag);
                                if (task.tag.Equals(tag))
                                {
                                    task.PauseDownload();
                                    break;
                                }
                            }
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }

                foreach (FileDownTask task in new List<FileDownTask>(this.FileDownAllTaskList))
                {
                    Console.WriteLine("FileDownAllTaskList task =====" + task.tag);
                    if (task.tag.Equals(tag))
                    {
                        task.DeleteDownload();
                        UpdateCallback(tag, 0, 0, true, true);
                        break;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// size is either bytes, when positive, or a status code: -100 failed, -99 slot granted,
        /// -98, -77 paused, -55 waiting. peace is speed, with -100 marking a status report, which
        /// forces the callback and bypasses the refresh throttle.
        /// </summary>
        public void DownloadProgress(string tag, long size, int precent, long peace)
        {
            if (size < 0)
                Console.WriteLine("DownloadProgress 1 =====" + tag + "===== size " + size);
            if (AppClosing)
            {
                return;
            }
            if (CheckTaskHasClosed(tag, size))
            {
                return;
            }


            //检查和置位一步完成；出异常也要复位，否则之后的进度都被跳过
            if (Interlocked.Exchange(ref hasDealProcess, 1) == 1 && size > 0)
            {
                return;
            }

            try
            {
                // Only -100 with a negative percent runs the error path that frees the slot; -100
                // with a non-negative percent just marks the entry as failed below.
                if (size == -100 && precent < 0)
                {
                    DealDownloadError(tag);
                }

                // A status report's -100 speed becomes 0, so the entry shows "0.00M/s" instead of
                // a negative value.
                int precentNow = UpdateDownloadData(tag, size, precent, (peace == -100 ? 0 : peace));

                // Ordinary progress below 100% is throttled; completion and status reports refresh
                // at once.
                UpdateAppsShow(precentNow != 100 && peace != -100);

                // A negative percent, which happens when the tag is not in DownloadAppList and the
                // code's own negative percent comes back, sends no callback.
                if (precentNow >= 0)
                {
                    int state = 1;
                    // -100 and -77 map to 2, -55 to 6, and every other size, including -99 and
                    // -98, to 1. state % 10 leaves all three values unchanged.
                    if (size == -100)
                    {
                        state = 2;
                    }
                    else if (size == -55)
                    {
                        state = 6;
                    }
                    else if (size == -77)
                    {
                        state = 2;
                    }
                    UpdateCallback(tag, precentNow, state % 10, peace == -100);
                }

                if (!AppClosing)
                {
                    // The list and file cache are written after every handled report unless
                    // shutdown has begun.
                    UpdateSaves(precentNow == 100 || size == -100);
                }
            }
            finally
            {
                hasDealProcess = 0;
            }

        }

        /// <summary>
        /// Applies a status code or progress to the matching entry's state, error code and speed
        /// text, and returns the entry's upPercent, which status codes leave unchanged. For an
        /// unknown tag the given percent is returned. Example: percent 57 and peace 2048 give
        /// upPercent 57 and "2.00M/s"; percent 130 is clamped to 100.
        /// </summary>
        private int UpdateDownloadData(string tag, long size, int precent, long peace)
        {
            for (int i = 0; i < DownloadAppList.Count; i++)
            {
                AppInfo app = DownloadAppList[i];
                if (app.appName.Equals(tag))
                {
                    if (size == -55)
                    {
                        //已经暂停获取下载地址失败
                        app.State = 6;
                        app.ErrCode = 0;
                        app.PeaceStr = "等待中...";

                    }
                    else if (size == -100)//已经暂停下载失败
                    {
                        app.State = 2;
                        // Error code 3 when percent is -100, as sent by
                        // CreateAndStartDownloadTask, and 4 for any other failure.
                        app.ErrCode = precent == -100 ? 3 : 4;
                        app.PeaceStr = "0M/s";
                    }
                    else if (size == -99)
                    {
                        app.State = 11;
                        app.ErrCode = 0;
                        app.PeaceStr = "0M/s";
                    }
                    else if (size == -98)
                    {
                        app.State = 1;
                        app.ErrCode = 1;
                        app.PeaceStr = "0M/s";
                    }
                    else if (size == -77)
                    {
                        app.State = 2;
                        app.ErrCode = 0;
                        app.PeaceStr = "暂停中";
                    }
                    else
                    {
                        app.ErrCode = 0;
                        app.State = 1;
                        if (precent >= 100)
                        {
                            precent = 100;
                        }
                        app.upPercent = precent;

                        string sp = string.Format("{0:F2}", (double)peace / 1024);

                        app.PeaceStr = (sp) + "M/s";
                    }
                    return app.upPercent;
                }
            }
            return precent;
        }

        /// <summary>
        /// Both caches are written every time.
        /// </summary>
        private void UpdateSaves(bool force)
        {
            AppInsUtils.SaveTheDownloadApps(DownloadAppList);
            Files.SaveTheDownloadFiles(DownloadFiles);
        }

        /// <summary>
        /// Returns true to suppress a callback; the caller must hold ProcessDic. Outside 100% and
        /// forced reports, only one callback per second gets through. In state 1 the first report
        /// for a tag passes (the previous value is taken as -100), and later ones need a gain of at
        /// least one point. Example: after 40, a 40 is dropped and a 41 passes once a second has
        /// gone by.
        /// </summary>
        private bool CheckNotShowTime(string tag, int process, int state, bool force, bool canceled)
        {

            #region 控制return
            //除了100%，1秒更新一次
            if (process != 100 && DateTime.Now.Ticks - LastTalkDateTicks < 1000 * TimeSpan.TicksPerMillisecond && !force)
            {
                return true;
            }

            if (state == 1)
            {
                int preProgress = 0;
                try
                {
                    // A missing key throws here; the catch records the current percent, and Add's
                    // own duplicate-key exception is ignored.
                    preProgress = ProcessDic[tag];
                }
                catch
                {
                    try
                    {
                        ProcessDic.Add(tag, process);
                    }
                    catch
                    {

                    }
                    preProgress = -100;
                }
                //根据百分比控制，不是100%的情况
                if (process != 100 && process - preProgress < 1 && !force)
                {
                    return true;
                }
                ProcessDic[tag] = process;
            }
            else
            {
                // Any state other than 1 forgets the tag's last percent, so its next state-1
                // report counts as the first.
                try
                {
                    ProcessDic.Remove(tag);
                }
                catch
                {

                }

            }
            #endregion
            LastTalkDateTicks = DateTime.Now.Ticks;
            return false;

        }

        /// <summary>
        /// Throttling runs under the ProcessDic lock; the callbacks are then called outside it, on
        /// whatever thread reported, often a worker thread. Nothing is sent once AppClosing is set.
        /// </summary>
        private void UpdateCallback(string tag, int process, int state, bool force, bool canceled)
        {
            if (AppClosing)
            {
                return;
            }
            //ProcessDic 和 LastTalkDateTicks 多个线程都会改
            lock (ProcessDic)
            {
                if (CheckNotShowTime(tag, process, state, force, canceled))
                {
                    return;
                }
            }

            for (int i = 0; i < DownloadUpdateCallBackList.Count; i++)
            {
                DownloadUpdateCallBackList[i](tag, state, process, canceled);
            }
        }

        private void UpdateCallback(string tag, int process, int state, bool force)
        {
            UpdateCallback(tag, process, state, force, false);

        }

        private void ResumeTheDownload(string name)
        {
            AppInfo downApp = null;
            int preProgress = 0;
            bool start = false;
            foreach (AppInfo app in DownloadAppList)
            {
                if (app.appName.Equals(name))
                {
                    downApp = app;
                    preProgress = app.upPercent;
                    break;
                }
            }
            if (downApp != null)
            {
                start = StartDownloadTask(downApp);
            }
            if (start)
            {
                UpdateCallback(name, preProgress, 1, true);
                UpdateSaves(true);
            }
        }

        /// <summary>
        /// Frees the slot and pauses the task (reason 0), marks the entry state 2, then sends a
        /// forced state-2 callback with the last percent, or 100 when the name is not listed.
        /// </summary>
        private void PauseTheDownload(string name)
        {
            DelTheTaskAndStartNext(name, 0);

            int preProgress = 100;
            for (int i = 0; i < DownloadAppList.Count; i++)
            {
                if (DownloadAppList[i].appName.Equals(name))
                {
                    preProgress = DownloadAppList[i].upPercent;
                    DownloadAppList[i].State = 2;
                    DownloadAppList[i].PeaceStr = "暂停中";
                    break;
                }
            }

            UpdateAppsShow(false);

            UpdateCallback(name, preProgress, 2, true);
            UpdateSaves(true);
        }

        /// <summary>
        /// The image Tag holds the app name; appId 0 is passed, so an entry created by this click
        /// has no appId set. The work runs on a background thread because it takes locks and may
        /// make network calls.
        /// </summary>
        private void PlayIcon_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            string filename = (string)((System.Windows.Controls.Image)sender).Tag;
            new Thread(() =>
            {
                DealWebBtnClick(0, filename, true);
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Unlike play and close, pausing runs directly on the UI thread.
        /// </summary>
        private void PauseIcon_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            string name = (string)((System.Windows.Controls.Image)sender).Tag;
            PauseTheDownload(name);

        }

        /// <summary>
        /// On a background thread: reason 1 frees the slot and deletes the task, then the partial
        /// "&lt;path&gt;.tmp" file is removed (errors ignored) and the entry leaves the list. A
        /// forced, cancelled state-0 callback and a save follow.
        /// </summary>
        private void RemoveTaskApp(string name)
        {
            new Thread(() =>
            {
                bool processKill = false;



                DelTheTaskAndStartNext(name, 1);

                foreach (AppInfo app in DownloadAppList)
                {
                    if (app.appName.Equals(name))
                    {

                        if (!processKill)
                        {
                            string pathTemp = app.DownLoadPath + ".tmp";

                            try
                            {
                                System.IO.File.Delete(pathTemp);
                            }
                            catch
                            {

                            }
                        }

                        DownloadAppList.Remove(app);
                        break;

                    }
                }

                UpdateAppsShow(false);

                UpdateCallback(name, 0, 0, true, true);
                UpdateSaves(true);
            })
            { IsBackground = true }.Start();




        }

        private void CloaseIcon_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            string name = (string)((System.Windows.Controls.Image)sender).Tag;
            RemoveTaskApp(name);
        }



        /// <summary>
        /// Files.CheckOrCreateDir returns an empty string when the folder exists or was created,
        /// and an error message otherwise.
        /// </summary>
        private void DownloadPathBtn_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            string path = SettingUtils.TheSettings.DownloadPath;
            string result = Files.CheckOrCreateDir(path);
            if (string.IsNullOrEmpty(result))
            {
                // Starting a folder path opens it in the shell.
                Process.Start(path);
            }
            else
            {
                MessageUtils.ShowMainBox(result);
            }
        }

        /// <summary>
        /// Returns the live list; since RemoveInstallThread swaps in copies, a caller holding it
        /// keeps an older snapshot.
        /// </summary>
        public List<AppInfo> GetInstallApps()
        {
            return InstallingAppList;
        }

        /// <summary>
        /// Returns the live list, which worker threads keep changing.
        /// </summary>
        public List<AppInfo> GetDownloadApps()
        {
            return DownloadAppList;
        }

        /// <summary>
        /// Marking the event handled stops clicks inside the item grid from reaching parent
        /// elements.
        /// </summary>
        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
        /// <summary>
        /// Entry point for a toggle click. After the debounce, CheckAndSetDownloadList chooses the
        /// action and marks it in State: 12 pause, 11 start in a slot, 6 wait. The marker is shown
        /// at once through a status report, and the slow part runs on a background thread. A null
        /// result means the click is ignored.
        /// </summary>
        public void DealWebBtnClick(int appId, string name, bool pauseEnable = true)
        {
            Console.WriteLine("DealWebBtnClick 1===>" + name);

            if (CheckDoubleClick(name))
            {
                return;
            }

            AppInfo appInfoPre = CheckAndSetDownloadList(appId, name, pauseEnable);
            if (appInfoPre == null)
            {
                Console.WriteLine("DealWebBtnClick == " + name + " == appInfoPre == null");
                return;
            }
            int preState = appInfoPre.State;


            Console.WriteLine("DealWebBtnClick == " + name + " == State " + preState);

            if (preState == 6)
            {
                // -55 shows the entry as waiting (state 6).
                DownloadProgress(name, -55, 0, -100);

            }
            else if (preState == 1 || preState == 11)
            {
                // -99 marks the entry state 11 with error code 0 before details are fetched.
                DownloadProgress(name, -99, 0, -100);
            }


            new Thread(() =>
            {
                Console.WriteLine("StartDownloadApp===>" + name + ";" + appId);
                if (preState == 12)
                {
                    PauseTheDownload(name);
                    return;
                }

                if (preState == 6)
                {
                    return;
                }

                if (preState == 11)
                {
                    GetAppInfoAndStartTask(appInfoPre.appId, appInfoPre.appName, true);
                }
            })
            { Name = "StartDownloadApp=>" + appId.ToString(), IsBackground = true }.Start();

        }

        /// <summary>
        /// Claims a slot when fewer than three are taken, otherwise queues with state 6;
        /// lockTaskList is not taken here. Only a slot holder starts fetching and downloading.
        /// </summary>
        private void StartLastDownload(AppInfo appNext)
        {
            if (DownloadingAppList.Count < 3)
            {
                appNext.State = 11;
                DownloadingAppList.Add(appNext);
            }
            else
            {
                appNext.State = 6;
                WaitingAppList.Add(appNext);
            }
            if (appNext.State == 11)
            {
                GetAppInfoAndStartTask(appNext.appId, appNext.appName, true) ;
            }
            
        }

        //开始下载操作
        private void GetAppInfoAndStartTask(int appId, string name, bool start)
        {
            new Thread(() =>
            {
                bool needGetInfo = true;
                AppInfo appSelf = null;
                foreach (AppInfo app in DownloadAppList)
                {
                    if (app.appName.Equals(name))
                    {
                        appSelf = app;

                        needGetInfo = string.IsNullOrEmpty(app.iconImg)
                        || string.IsNullOrEmpty(app.sizeStr)
                        || string.IsNullOrEmpty(app.downloadUrl);
                        break;
                    }
                }
                if (needGetInfo)
                {
                    AppInfo appPre = Apps.GetTheAppDetail(appId);

                    if (appPre == null)
                    {
                        MessageUtils.ShowMainBox("未获取到应用信息");
                        RemoveTaskApp(name);

                        return;
                    }
                    else
                    {
                        Console.WriteLine("StartDownloadApp===>" + appPre.appName);
                    }

                    foreach (AppInfo app in DownloadAppList)
                    {
                        if (app.appName.Equals(name))
                        {
                            app.iconImg = appPre.iconImg;
                            app.downloadUrl = appPre.downloadUrl;
                            app.versionNo = appPre.versionNo;
                            app.updateFlg = appPre.updateFlg;
                            app.sizeStr = appPre.sizeStr;

                            app.appSubtitle = appPre.appSubtitle;
                            appSelf = app;
                            break;
                        }
                    }
                }

                UpdateAppsShow(false);

                if (start && appSelf != null)
                {
                    CheckAndDoTask(appSelf);
                }

            })
            { IsBackground = true }.Start();
        }



        /// <summary>
        /// Under lockTaskList, an existing entry in state above 10 returns null, as a start is
        /// already pending. State 1 becomes 12, a pause request, or null without pauseEnable.
        /// States 0 and 2 are queued again, and any other listed state comes back unchanged. Queue
        /// members are marked 11, 6 or 5. A new name gets an entry. Example: with three slots taken
        /// a new app gets state 6 and goes to the end of WaitingAppList.
        /// </summary>
        public AppInfo CheckAndSetDownloadList(int appId, string appName, bool pauseEnable)
        {
            Console.WriteLine("CheckAndSetDownloadList == " + appName);

            lock (lockTaskList)
            {

                AppInfo appCheckOk = null;


                foreach (AppInfo app in this.DownloadAppList)
                {
                    if (app.appName.Equals(appName))
                    {
                        if (app.State > 10)
                        {
                            return null;
                        }
                        if (app.State == 1)
                        {

                            if (pauseEnable)
                            {
                                app.State = 12;
                                return app;
                            }
                            return null;
                        }
                        if (app.State == 2 || app.State == 0)
                        {
                            appCheckOk = app;
                            break;
                        }
                        else
                        {
                            return app;
                        }
                    }
                }

                foreach (AppInfo app in DownloadingAppList)
                {
                    if (app.appName.Equals(appName))
                    {
                        app.State = 11;
                        return app;
                    }
                }

                foreach (AppInfo app in WaitingAppList)
                {
                    if (app.appName.Equals(appName))
                    {
                        app.State = 6;
                        return app;
                    }
                }

                foreach (AppInfo app in InstallingAppList)
                {
                    if (app.appName.Equals(appName))
                    {
                        app.State = 5;
                        return app;
                    }
                }

                //创建


                if (appCheckOk == null)
                {
                    appCheckOk = new AppInfo();

                    if (appId != 0)
                    {
                        appCheckOk.appId = appId;
                    }

                    appCheckOk.appName = appName;

                    DownloadAppList.Add(appCheckOk);
                    // Details are fetched without starting; the start is left to the caller, which
                    // sees state 11.
                    GetAppInfoAndStartTask(appId, appName, false);

                }

                //开始下载
                if (DownloadingAppList.Count < 3)
                {
                    appCheckOk.State = 11;
                    DownloadingAppList.Add(appCheckOk);
                    return appCheckOk;
                }
                else
                {
                    appCheckOk.State = 6;
                    WaitingAppList.Add(appCheckOk);
                }

                return appCheckOk;


            }

        }
        #endregion



        /// <summary>
        /// Pauses every task without taking lockTaskList; queues and entry states are left
        /// unchanged.
        /// </summary>
        public void CloseAllTask()
        {
            foreach (FileDownTask task in this.FileDownAllTaskList)
            {
                task.PauseDownload();
            }
        }

        /// <summary>
        /// True only when some app holds a slot and the visible list is non-empty.
        /// </summary>
        public bool IsHadDownloadTask()
        {
            if (DownloadingAppList.Count > 0 && this.DownloadShowAppList.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A failed icon load is replaced by AppInsUtils.GetIcon for the app name stored in the
        /// image Tag.
        /// </summary>
        private void Image_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            string name = (string)((System.Windows.Controls.Image)sender).Tag;
            ((System.Windows.Controls.Image)sender).Source = AppInsUtils.GetIcon(name);
        }
    }
}
