/*
 * Downloads one URL into a temp file named after the target path plus ".tmp", resuming from that
 * file's current length with an HTTP Range request, then passes the path to Files.ReMakeThePath
 * and calls the completion delegate. DownloadFile runs the work either on the caller's thread or
 * on a new background thread, and DownloadWithRetry repeats DownloadOnce after errors. Pause and
 * delete only set the volatile StopFlag, which the read loop checks after each chunk; StopByFlag
 * then reports the pause or removes the temp file. Progress and completion reach the caller only
 * through the two delegates, on the downloading thread.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace AppStore.Utils
{
    /// <summary>
    /// 文件下载任务：下载到 path + ".tmp"，支持断点续传，完成后改名为 path
    /// </summary>
    public class FileDownTask
    {
        public delegate void DownloadComplete(string tag, string filePath);

        //size：文件大小，或状态码 -98 出错重试中 -100 下载失败 -77 已暂停；precent：0-100；peace：速度 KB/s
        public delegate void DownloadProgress(string tag, long size, int precent, long peace);

        //出错后重试次数
        private const int RETRY_COUNT = 3;

        //进度回调间隔（毫秒）
        private const int PROGRESS_INTERVAL = 500;

        public string tag;
        private string Url;
        private string FilePath;
        /// <summary>
        /// Zero means the total is unknown, so percentages stay 0 and the completeness check is
        /// skipped; each response can overwrite it.
        /// </summary>
        private long FileSize = 0;
        private readonly DownloadComplete CompleteCallback;
        private readonly DownloadProgress ProgressCallback;

        private Thread DownThread;
        /// <summary>
        /// Set by DownloadFile and cleared only when the download method returns. After a pause it
        /// stays true until the thread leaves the read loop, while IsRun already reports false
        /// because StopFlag is set.
        /// </summary>
        private volatile bool Running = false;
        //0 下载 1 暂停 2 删除
        private volatile int StopFlag = 0;

        public FileDownTask(string tag, string url, string path, DownloadComplete complete, DownloadProgress progress)
        {
            this.tag = tag;
            Url = url;
            FilePath = path;
            CompleteCallback = complete;
            ProgressCallback = progress;
        }

        public string GetTheTaskTag()
        {
            return tag;
        }

        public bool IsRun()
        {
            return Running && StopFlag == 0;
        }

        public void ResetTheDownInfo(string url, string path)
        {
            Url = url;
            FilePath = path;
        }

        /// <summary>
        /// 大小已知（大于0）时记下并返回，否则向服务器取
        /// </summary>
        public long SetFileSizeIf(long size)
        {
            FileSize = size > 0 ? size : GetAppRealSize(Url);
            return FileSize;
        }

        /// <summary>
        /// 开始下载
        /// </summary>
        /// <param name="resume">true 从已有的 .tmp 续传，false 重新下载</param>
        /// <param name="inThread">true 在新的后台线程下载并立即返回，false 在当前线程下载完才返回</param>
        public void DownloadFile(bool resume, bool inThread)
        {
            if (IsRun())
            {
                return;
            }
            //等暂停或删除中的线程结束
            if (DownThread != null && DownThread != Thread.CurrentThread)
            {
                // Join keeps a new download from starting while the old thread may still be
                // writing the .tmp file. The current-thread check stops the thread from joining
                // itself.
                DownThread.Join();
            }
            // Clearing the flag first stops the new run from acting on an old pause or delete
            // request. Setting Running here, not in the worker, makes IsRun true as soon as this
            // method returns.
            StopFlag = 0;
            Running = true;
            if (!inThread)
            {
                DownloadReal(resume);
                return;
            }
            DownThread = new Thread(() => DownloadReal(resume)) { Name = "FileDownTask=>" + tag, IsBackground = true };
            DownThread.Start();
        }

        public void PauseDownload()
        {
            if (IsRun())
            {
                // This only records the request: the worker notices it after its next chunk write,
                // or after the one-second wait that follows an error, and then sends -77.
                StopFlag = 1;
            }
        }

        public void DeleteDownload()
        {
            //线程还没退出（包括刚暂停）时也让它删，文件已关闭时这里直接删掉
            if (Running)
            {
                // While the worker is alive, it deletes the .tmp itself after closing it. The
                // direct DeleteTemp below covers a thread that has already exited; its failure on
                // a still-open file is swallowed.
                StopFlag = 2;
            }
            DeleteTemp();
        }

        private void DeleteTemp()
        {
            try
            {
                File.Delete(FilePath + ".tmp");
            }
            catch { }
        }

        private void DownloadReal(bool resume)
        {
            try
            {
                DownloadWithRetry(resume);
            }
            finally
            {
                // In finally so Running drops even when an exception escapes; otherwise IsRun
                // could stay true and block every later DownloadFile call.
                Running = false;
            }
        }

        private void DownloadWithRetry(bool resume)
        {
            string tempPath = FilePath + ".tmp";
            if (!resume)
            {
                DeleteTemp();
            }
            int precent = 0;
            // Attempts run with retry 0 through RETRY_COUNT, so a transient error allows up to
            // four attempts before the -100 failure status.
            for (int retry = 0; ; retry++)
            {
                try
                {
                    precent = DownloadOnce(tempPath);
                    if (precent < 0)
                    {
                        return; //暂停或删除
                    }
                    // The read loop never reports 100, so this is the only 100 percent report,
                    // sent before the rename.
                    ProgressCallback(tag, FileSize, 100, 0);
                    if (!Files.ReMakeThePath(FilePath))
                    {
                        throw new IOException("重命名下载文件失败");
                    }
                    CompleteCallback(tag, FilePath);
                    return;
                }
                catch (Exception e)
                {
                    Files.Log("下载出错=====>" + tag + " " + e.Message);
                    // An HTTP error response below 500, such as 404 or 416, fails at once.
                    // Timeouts, connection errors, 5xx responses and the short-transfer
                    // IOException are retried from the current .tmp length.
                    bool notFound = e is WebException we && we.Response is HttpWebResponse res && (int)res.StatusCode < 500;
                    if (notFound || retry >= RETRY_COUNT)
                    {
                        ProgressCallback(tag, -100, -100, -100);
                        return;
                    }
                    ProgressCallback(tag, -98, -100, -100);
                    Thread.Sleep(1000);
                    // Checked after the one-second wait, so a pause or delete made during an error
                    // ends the task instead of starting another attempt. Example: 3 MB of a 10 MB
                    // file on disk reports 3 * 100 / 10 = 30 percent.
                    if (StopFlag != 0)
                    {
                        //出错的那次没有返回百分比，按已下载的部分算
                        StopByFlag(FileSize > 0 && File.Exists(tempPath) ? (int)(new FileInfo(tempPath).Length * 100 / FileSize) : precent);
                        return;
                    }
                }
            }
        }

        //下载一次，返回百分比；暂停或删除时返回 -1
        private int DownloadOnce(string tempPath)
        {
            long done = File.Exists(tempPath) ? new FileInfo(tempPath).Length : 0;
            if (done > 0 && FileSize > 0 && done >= FileSize)
            {
                return 100;
            }
            var request = (HttpWebRequest)WebRequest.Create(Url);
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            if (done > 0)
            {
                request.AddRange(done);
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            {
                // A server that ignores Range answers 200 with the whole file. The offset then
                // resets, and FileMode.Create truncates the temp file instead of appending a
                // second copy.
                if (response.StatusCode != HttpStatusCode.PartialContent)
                {
                    done = 0;
                }
                if (response.ContentLength > 0)
                {
                    // For a 206 reply, ContentLength counts only the remaining bytes: 4 MB on disk
                    // plus 6 MB sent gives FileSize 10 MB.
                    FileSize = done + response.ContentLength;
                }
                using (var file = new FileStream(tempPath, done > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    byte[] buffer = new byte[64 * 1024];
                    long lastTicks = DateTime.Now.Ticks;
                    long lastDone = done;
                    int precent = 0;
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        file.Write(buffer, 0, read);
                        done += read;
                        precent = FileSize > 0 ? (int)(done * 100 / FileSize) : 0;
                        if (StopFlag != 0)
                        {
                            file.Close();
                            StopByFlag(precent);
                            return -1;
                        }
                        long ms = (DateTime.Now.Ticks - lastTicks) / TimeSpan.TicksPerMillisecond;
                        // Speed is bytes since the last report in KB/s: 1,048,576 bytes in 500 ms
                        // gives 1048576 * 1000 / 1024 / 500 = 2048. ms is at least
                        // PROGRESS_INTERVAL here, so the division is never by zero.
                        if (ms >= PROGRESS_INTERVAL && precent < 100)
                        {
                            ProgressCallback(tag, FileSize, precent, (done - lastDone) * 1000 / 1024 / ms);
                            lastTicks = DateTime.Now.Ticks;
                            lastDone = done;
                        }
                    }
                }
            }
            // A stream that ends early without an error becomes an exception, so DownloadWithRetry
            // resumes from the new .tmp length.
            if (FileSize > 0 && done < FileSize)
            {
                throw new IOException("下载不完整");
            }
            FileSize = done;
            return 100;
        }

        private void StopByFlag(int precent)
        {
            // A delete request wins: the temp file is removed and no status is sent. A pause
            // reports -77 with the percent reached.
            if (StopFlag == 2)
            {
                DeleteTemp();
                return;
            }
            ProgressCallback(tag, -77, precent, 0);
        }

        //HEAD 请求（跟随跳转）
        private static HttpWebResponse GetHead(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "HEAD";
            request.Timeout = 10000;
            return (HttpWebResponse)request.GetResponse();
        }

        /// <summary>
        /// 跳转后的真实地址，服务器在 Content-Disposition 给出文件名时以它作为最后一段，失败返回 null
        /// </summary>
        public static string GetTheTargetRealName(string url)
        {
            try
            {
                using (var response = GetHead(url))
                {
                    string realUrl = response.ResponseUri.GetLeftPart(UriPartial.Path);
                    string disposition = response.Headers["Content-Disposition"];
                    int index = disposition == null ? -1 : disposition.IndexOf("filename=", StringComparison.OrdinalIgnoreCase);
                    if (index >= 0)
                    {
                        // Takes the text after "filename=" up to the next semicolon, strips spaces
                        // and quotes, and replaces the last path segment with it. Example:
                        // filename="a b.zip" on .../dl/get gives .../dl/a%20b.zip. Unescaping
                        // first keeps an already-encoded name from being encoded twice.
                        string name = disposition.Substring(index + 9).Split(';')[0].Trim().Trim('"');
                        realUrl = realUrl.Substring(0, realUrl.LastIndexOf('/') + 1) + Uri.EscapeDataString(Uri.UnescapeDataString(name));
                    }
                    return realUrl;
                }
            }
            catch (Exception e)
            {
                Files.Log("获取下载文件名出错=====>" + e.Message);
                return null;
            }
        }

        /// <summary>
        /// 文件类型（扩展名，不含点），取不到时为 exe
        /// </summary>
        public static string GetTheTargetRealType(string url)
        {
            // Example: a real name ending in setup.msi gives "msi"; a name without an extension
            // gives "exe".
            string ext = Path.GetExtension(Files.GetFileName(GetTheTargetRealName(url)));
            return string.IsNullOrEmpty(ext) ? "exe" : ext.Substring(1);
        }

        /// <summary>
        /// 服务器上的文件大小，取不到为 0
        /// </summary>
        public static long GetAppRealSize(string url)
        {
            try
            {
                using (var response = GetHead(url))
                {
                    return Math.Max(0, response.ContentLength);
                }
            }
            catch (Exception e)
            {
                Files.Log("获取文件大小出错=====>" + e.Message);
                return 0;
            }
        }
    }
}
