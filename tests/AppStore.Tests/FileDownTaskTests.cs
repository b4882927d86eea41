/*
 * Runs FileDownTask downloads against the local server and waits for them to end. Each task
 * reports through two callbacks: completion records the final path, and progress records the last
 * size value. In that size value, -98 counts as a retry and -100 ends the download as a failure.
 * Both endings set the Finished event, so a test waits once and then tells success from failure by
 * CompletedPath and LastSize. Partial data is kept in the target path plus ".tmp".
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using AppStore.Utils;
using Xunit;

namespace AppStore.Tests
{
    public class FileDownTaskTests
    {
        private readonly string PackageUrl = TestEnv.Server.Url + "/as/file/app/3/app3_1.0.5.cmd";

        /// <summary>
        /// Set by either callback, so WaitOne returns on success and on failure alike.
        /// </summary>
        private readonly ManualResetEvent Finished = new ManualResetEvent(false);
        private string CompletedPath;
        private long LastSize;
        private int RetryCount;

        private FileDownTask NewTask(string url, string path)
        {
            // The callbacks may run on another thread. Their fields are read only after
            // Finished.WaitOne returns.
            return new FileDownTask("app", url, path, (tag, file) => { CompletedPath = file; Finished.Set(); }, (tag, size, precent, peace) =>
            {
                LastSize = size;
                // Each -98 report counts as one retry. The unreachable-server test expects exactly
                // three.
                RetryCount += size == -98 ? 1 : 0;
                if (size == -100)
                {
                    Finished.Set();
                }
            });
        }

        private static string NewPath(string name)
        {
            // A unique directory per call keeps the tests' files and their ".tmp" files apart.
            string dir = Path.Combine(TestEnv.Root, "down" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        [Fact]
        public void WholeDownloadEndsInCompleteWithTheServersBytes()
        {
            string path = NewPath("app3.cmd");
            var task = NewTask(PackageUrl, path);
            // Asks the server for the file size; a known package must report more than zero bytes.
            Assert.True(task.SetFileSizeIf(0) > 0);

            // The call returns before the transfer ends, hence the wait on Finished.
            task.DownloadFile(true, true);

            Assert.True(Finished.WaitOne(10000));
            Assert.Equal(path, CompletedPath);
            Assert.Equal(new WebClient().DownloadData(PackageUrl), File.ReadAllBytes(path));
            // After completion the ".tmp" file is gone, leaving only the final file.
            Assert.False(File.Exists(path + ".tmp"));
        }

        [Fact]
        public void PausedDownloadResumesWithRange()
        {
            byte[] expected = new WebClient().DownloadData(PackageUrl);
            string path = NewPath("app3.cmd");
            //暂停时留下的前半部分
            File.WriteAllBytes(path + ".tmp", expected.Take(100).ToArray());

            // The existing 100-byte ".tmp" makes the task ask only for the rest, "bytes=100-"
            // meaning offset 100 to the end. The result must equal the whole file.
            NewTask(PackageUrl, path).DownloadFile(true, true);

            Assert.True(Finished.WaitOne(10000));
            Assert.Equal("bytes=100-", TestEnv.Server.LastRange);
            Assert.Equal(expected, File.ReadAllBytes(path));
        }

        [Fact]
        public void MissingFileEndsInFailure()
        {
            string path = NewPath("none.cmd");

            NewTask(TestEnv.Server.Url + "/as/file/app/99/none.cmd", path).DownloadFile(true, true);

            Assert.True(Finished.WaitOne(10000));
            Assert.Equal(-100, LastSize);
            Assert.Null(CompletedPath);
            // A missing file on the server leaves no final file behind.
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void UnreachableServerIsRetriedThenFails()
        {
            // Binding to port 0 takes a free port and stopping the listener leaves nothing there,
            // so connections are refused.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            NewTask("http://127.0.0.1:" + port + "/app.cmd", NewPath("app.cmd")).DownloadFile(true, true);

            // The longer timeout leaves room for the retries before the final -100.
            Assert.True(Finished.WaitOne(20000));
            Assert.Equal(3, RetryCount);
            Assert.Equal(-100, LastSize);
        }

        [Fact]
        public void DeleteRemovesTheTempFile()
        {
            string path = NewPath("app3.cmd");
            File.WriteAllText(path + ".tmp", "part");

            // Only the ".tmp" file exists here, and DeleteDownload must remove it.
            NewTask(PackageUrl, path).DeleteDownload();

            Assert.False(File.Exists(path + ".tmp"));
        }
    }
}
