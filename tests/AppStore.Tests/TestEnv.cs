/*
 * Init runs when the test module loads, before any test, and points APPDATA, TEMP and
 * XDG_DATA_HOME into a new temporary Root. It then starts a StoreServer on a free loopback port
 * and sets APPSTORE_URL to its address for the client code.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declaring the attribute in this namespace lets [ModuleInitializer] on Init take effect where
    /// the framework library lacks the type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace AppStore.Tests
{
    /// <summary>
    /// 测试环境：客户端的目录指到临时目录，服务器替身在本机空闲端口上启动，APPSTORE_URL 指向它。
    /// 在任何客户端类初始化之前运行。
    /// </summary>
    internal static class TestEnv
    {
        /// <summary>
        /// Shared by all tests, which read Url, LastRange, SmsCodes and Feedbacks from it.
        /// </summary>
        public static StoreServer.Server Server;

        public static string Root;

        [ModuleInitializer]
        internal static void Init()
        {
            Root = Path.Combine(Path.GetTempPath(), "AppStoreTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            // The variables are set before any client code reads them.
            Environment.SetEnvironmentVariable("APPDATA", Root);
            Environment.SetEnvironmentVariable("TEMP", Path.Combine(Root, "temp"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The listener only finds a free port; stopping it frees the port for the server to
            // bind.
            listener.Stop();
            // catalog.json is read from the test assembly's own directory.
            Server = new StoreServer.Server(port, Path.Combine(Path.GetDirectoryName(typeof(TestEnv).Assembly.Location), "catalog.json"));
            Server.Start();
            Environment.SetEnvironmentVariable("APPSTORE_URL", Server.Url);
        }
    }
}
