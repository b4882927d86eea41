/*
 * Holds the app's fixed settings: version and name strings, the server base addresses, the file
 * names of the store's web pages, and the download and web-cache folder names.
 */
using System;

namespace AppStore.Utils
{
    internal class PubDef
    {
        public static readonly string VERSION = "1.0.0";

        public static readonly string AppName = "应用商店";

        public static readonly string SoftName = "AppStore";

        public static readonly string SoftChannel = "pc";

        public static readonly int THESET = 1;

        //服务器地址，环境变量 APPSTORE_URL 可以改指到别的服务器（如本机的 stubs/StoreServer）
        public static readonly string BaseRealUrl = Environment.GetEnvironmentVariable("APPSTORE_URL") ?? "https://store.example";

        /// <summary>
        /// Both base addresses read the same APPSTORE_URL override, so setting it points the
        /// release and development addresses at one server.
        /// </summary>
        public static readonly string BaseDevUrl = Environment.GetEnvironmentVariable("APPSTORE_URL") ?? "https://dev.store.example";

        //网页
        public static readonly string BookPath = "book.html";

        public static readonly string PriPath = "privacy.html";

        public static readonly string DelPath = "delete.html";

        public static readonly string FaqPath = "faq.html";

        public static readonly string ConPath = "contact.html";

        public static readonly string HomePath = "home.html";

        public static readonly string DetailPath = "detail.html";

        //web缓存子目录
        public static readonly string PATH_WEB_DIR = "\\web";

        //默认下载目录（磁盘根目录下）
        public static readonly string PATH_DOWNLOAD = "AppStoreDownload";
    }
}
