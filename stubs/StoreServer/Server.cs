// 替身：代替应用商店的服务器（不属于本项目）。HttpListener 只绑定 127.0.0.1，
// 按客户端代码用到的每个路径作答，答案由请求和 catalog.json 算出：商店接口、安装包（带 Range）、
// 登录（内存里的用户表，验证码打印在控制台）、意见反馈、头像上传、商店网页。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace StoreServer
{
    public class Server
    {
        private const string APP_SECRET = "YOUR_APP_SECRET";
        private const string API = "/as-service/as1.0/app/";
        private static readonly byte[] FEEDBACK_KEY = Encoding.UTF8.GetBytes("PelsaNexAppStore");

        private readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private readonly HttpListener Listener = new HttpListener();
        private readonly Dictionary<string, object> Catalog;
        private readonly object Lock = new object();

        public string Url { get; }

        //手机号 => 验证码
        public Dictionary<string, string> SmsCodes { get; } = new Dictionary<string, string>();
        //手机号 => 用户
        public Dictionary<string, Dictionary<string, object>> Users { get; } = new Dictionary<string, Dictionary<string, object>>();
        //codeToken => 手机号
        private readonly Dictionary<string, string> CodeTokens = new Dictionary<string, string>();
        //解密后的意见反馈 {content, mobile}
        public List<string[]> Feedbacks { get; } = new List<string[]>();
        //上传的文件
        private readonly Dictionary<string, byte[]> Uploads = new Dictionary<string, byte[]>();
        //统计：路径 => appId => 次数
        public Dictionary<string, Dictionary<int, int>> Counts { get; } = new Dictionary<string, Dictionary<int, int>>();
        //最近一次安装包请求的 Range 头
        public string LastRange { get; private set; }

        public Server(int port, string catalogPath)
        {
            Catalog = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(catalogPath, Encoding.UTF8));
            Url = "http://127.0.0.1:" + port;
            Listener.Prefixes.Add(Url + "/");
        }

        public void Start()
        {
            Listener.Start();
            new Thread(() =>
            {
                while (Listener.IsListening)
                {
                    try
                    {
                        var context = Listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                    catch (HttpListenerException) { }
                    catch (ObjectDisposedException) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            Listener.Stop();
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            var server = new Server(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.json"));
            server.Start();
            Console.WriteLine("商店服务器替身：" + server.Url + "（客户端设置 APPSTORE_URL=" + server.Url + "）");
            Thread.Sleep(Timeout.Infinite);
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string path = string.Join("/", request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
                path = "/" + path;
                if (path.StartsWith("/as/file/app/") || path.StartsWith("/as/file/client/") || path.StartsWith("/as/file/upload/") || path.StartsWith("/as/file/icon/"))
                {
                    ServeFile(path, request, response);
                    return;
                }
                if (path.StartsWith("/as/web/h5/"))
                {
                    Write(response, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Page(path.Substring(11), request.QueryString["appId"])));
                    return;
                }
                byte[] body;
                using (var ms = new MemoryStream())
                {
                    request.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                object answer;
                if (!CheckSign(request))
                {
                    answer = Answer(-2, "签名错误", null);
                }
                else if (path == "/as-service/as1.0/third/file/upload")
                {
                    answer = Upload(request, body);
                }
                else if (path.StartsWith(API.TrimEnd('/') + "/"))
                {
                    string json = Encoding.UTF8.GetString(body);
                    answer = Api(path.Substring(API.Length), json.Length == 0 ? null : Json.DeserializeObject(json));
                }
                else
                {
                    response.StatusCode = 404;
                    response.Close();
                    return;
                }
                Write(response, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Json.Serialize(answer)));
            }
            catch (Exception e)
            {
                Console.WriteLine("请求出错：" + request.Url + " " + e.Message);
                try
                {
                    response.StatusCode = 500;
                    response.Close();
                }
                catch { }
            }
        }

        private static void Write(HttpListenerResponse response, string type, byte[] bytes)
        {
            response.ContentType = type;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private static Dictionary<string, object> Answer(int code, string msg, object data)
        {
            return new Dictionary<string, object> { { "code", code }, { "msg", msg }, { "data", data } };
        }

        private static string Md5(string str)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(str)).Select(b => b.ToString("x2")));
            }
        }

        //与客户端 NetWorks.SetTheHeader 相同的签名
        private static bool CheckSign(HttpListenerRequest request)
        {
            string sign = APP_SECRET + "h-access-id" + request.Headers["h-access-id"] + "h-time" + request.Headers["h-time"]
                + "h-info" + request.Headers["h-info"] + APP_SECRET;
            return Md5(sign).Equals(request.Headers["h-sign"]);
        }

        #region 商店接口
        private List<Dictionary<string, object>> Apps => ((object[])Catalog["apps"]).Cast<Dictionary<string, object>>().ToList();

        private static string Str(object req, string key)
        {
            return req is Dictionary<string, object> d && d.TryGetValue(key, out var v) && v != null ? Convert.ToString(v) : null;
        }

        private static int Int(object req, string key)
        {
            int.TryParse(Str(req, key), out int value);
            return value;
        }

        private Dictionary<string, object> FindApp(int appId)
        {
            return Apps.FirstOrDefault(a => (int)a["appId"] == appId);
        }

        private string PackageName(Dictionary<string, object> app)
        {
            return "app" + app["appId"] + "_" + app["versionNo"] + ".cmd";
        }

        private Dictionary<string, object> AppInfo(Dictionary<string, object> app, int updateFlg)
        {
            return new Dictionary<string, object>
            {
                { "appId", app["appId"] },
                { "appName", app["appName"] },
                { "versionNo", app["versionNo"] },
                { "sizeStr", app["sizeStr"] },
                { "appSubtitle", app["appSubtitle"] },
                { "iconImg", Url + "/as/file/icon/" + app["appId"] + ".png" },
                { "downloadUrl", Url + "/as/file/app/" + app["appId"] + "/" + PackageName(app) },
                { "updateFlg", updateFlg }
            };
        }

        //a 比 b 新返回 true
        private static bool Newer(string a, string b)
        {
            var x = (a ?? "").Split('.');
            var y = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int.TryParse(i < x.Length ? x[i] : "0", out int p);
                int.TryParse(i < y.Length ? y[i] : "0", out int q);
                if (p != q)
                {
                    return p > q;
                }
            }
            return false;
        }

        private void Count(string path, int appId)
        {
            if (!Counts.ContainsKey(path))
            {
                Counts[path] = new Dictionary<int, int>();
            }
            Counts[path].TryGetValue(appId, out int count);
            Counts[path][appId] = count + 1;
        }

        private object Api(string path, object req)
        {
            lock (Lock)
            {
                switch (path)
                {
                    case "app/search":
                        {
                            string name = Str(req, "appName") ?? "";
                            int size = Math.Max(1, Int(req, "pageSize"));
                            int page = Math.Max(1, Int(req, "pageNum"));
                            var list = Apps.Where(a => ((string)a["appName"]).Contains(name)).Skip((page - 1) * size).Take(size)
                                .Select(a => AppInfo(a, 0)).ToList();
                            return Answer(0, "ok", new Dictionary<string, object> { { "list", list } });
                        }
                    case "app/detail":
                        {
                            var app = FindApp(Int(req, "appId"));
                            return app == null ? Answer(1, "应用不存在", null) : Answer(0, "ok", AppInfo(app, 0));
                        }
                    case "app/getAppDownload":
                        {
                            var app = FindApp(Int(req, "appId"));
                            return app == null ? Answer(1, "应用不存在", null) : Answer(0, "ok", new Dictionary<string, object>
                            {
                                { "downloadUrl", AppInfo(app, 0)["downloadUrl"] },
                                { "fileName", PackageName(app) }
                            });
                        }
                    case "app/myApps":
                        return Answer(0, "ok", MyApps(req as object[] ?? new object[0]));
                    case "app/uploadApps":
                        return Answer(0, "ok", null);
                    case "app/nameMapping":
                        return Answer(0, "ok", Catalog["mappings"]);
                    case "sts/appDownload":
                    case "sts/appInstall":
                    case "sts/appExposure":
                        Count(path, Int(req, "appId"));
                        return Answer(0, "ok", null);
                    case "softVersion/checkUpgrade":
                        {
                            var client = (Dictionary<string, object>)Catalog["client"];
                            if (!Newer((string)client["versionName"], Str(req, "versionName")))
                            {
                                return Answer(0, "ok", null);
                            }
                            var info = new Dictionary<string, object>(client);
                            info["downloadUrl"] = Url + "/as/file/client/AppStoreSetup" + client["versionName"] + ".cmd";
                            return Answer(0, "ok", info);
                        }
                    case "config/getConfig":
                        {
                            var configs = (Dictionary<string, object>)Catalog["configs"];
                            string no = Str(req, "configNo") ?? "";
                            return configs.ContainsKey(no)
                                ? Answer(0, "ok", new Dictionary<string, object> { { "configNo", no }, { "configValue", configs[no] } })
                                : Answer(1, "配置不存在", null);
                        }
                    case "feedback/encInsert":
                        Feedbacks.Add(new[] { Decrypt(Str(req, "content")), Decrypt(Str(req, "mobile")) });
                        return Answer(0, "ok", null);
                    default:
                        return path.StartsWith("user/") ? UserApi(path.Substring(5), req) : Answer(1, "接口不存在", null);
                }
            }
        }

        //已安装列表 [{packageName, versionNo}] => 商店里有的应用，商店版本更新时 updateFlg = 1
        private Dictionary<string, object> MyApps(object[] installed)
        {
            var mappings = ((object[])Catalog["mappings"]).Cast<Dictionary<string, object>>().ToList();
            var myApps = new List<Dictionary<string, object>>();
            foreach (var item in installed)
            {
                string name = Str(item, "packageName");
                string storeName = (string)mappings.FirstOrDefault(m => name == (string)m["localName"])?["packageName"] ?? name;
                var app = Apps.FirstOrDefault(a => (string)a["appName"] == storeName);
                if (app != null && !myApps.Any(m => m["appId"].Equals(app["appId"])))
                {
                    myApps.Add(AppInfo(app, Newer((string)app["versionNo"], Str(item, "versionNo")) ? 1 : 0));
                }
            }
            return new Dictionary<string, object>
            {
                { "myApps", myApps },
                { "needUpCount", myApps.Count(a => (int)a["updateFlg"] == 1) }
            };
        }
        #endregion

        #region 登录（替身：内存用户表）
        private static Dictionary<string, object> UserInfo(Dictionary<string, object> user)
        {
            return new Dictionary<string, object>
            {
                { "mobile", user["mobile"] }, { "nickName", user["nickName"] }, { "headImg", user["headImg"] }, { "userToken", user["userToken"] }
            };
        }

        private bool CodeOk(string mobile, string code)
        {
            return mobile != null && code != null && SmsCodes.TryGetValue(mobile, out var sent) && sent == code;
        }

        private Dictionary<string, object> NewUser(string mobile, string password)
        {
            var user = new Dictionary<string, object>
            {
                { "mobile", mobile }, { "password", password }, { "nickName", null }, { "headImg", null }, { "userToken", Guid.NewGuid().ToString("N") }
            };
            Users[mobile] = user;
            return user;
        }

        private object UserApi(string path, object req)
        {
            string mobile = Str(req, "mobile");
            string code = Str(req, "code");
            Users.TryGetValue(mobile ?? "", out var user);
            switch (path)
            {
                case "sendSms":
                    if (string.IsNullOrEmpty(mobile))
                    {
                        return Answer(1, "请输入手机号", null);
                    }
                    if (Int(req, "checkReg") == 1 && user == null)
                    {
                        return Answer(1, "该手机号未注册", null);
                    }
                    SmsCodes[mobile] = new Random().Next(100000, 1000000).ToString();
                    Console.WriteLine("验证码 " + mobile + " => " + SmsCodes[mobile]);
                    return Answer(0, "ok", "ok");
                case "register":
                    if (!CodeOk(mobile, code))
                    {
                        return Answer(1, "验证码错误", null);
                    }
                    if (user != null)
                    {
                        return Answer(1, "该手机号已注册", null);
                    }
                    return Answer(0, "ok", UserInfo(NewUser(mobile, Str(req, "password"))));
                case "codeLogin":
                case "adolCodeLogin":
                case "briveriaStoreCodeLogin":
                    if (!CodeOk(mobile, code))
                    {
                        return Answer(1, "验证码错误", null);
                    }
                    return Answer(0, "ok", UserInfo(user ?? NewUser(mobile, null)));
                case "pwdLogin":
                    if (user == null || user["password"] == null || !user["password"].Equals(Str(req, "password")))
                    {
                        return Answer(1, "手机号或密码错误", null);
                    }
                    return Answer(0, "ok", UserInfo(user));
                case "logout":
                    return Answer(0, "ok", "ok");
                case "forgetPwd":
                    if (user == null || !CodeOk(mobile, code))
                    {
                        return Answer(1, "验证码错误", null);
                    }
                    user["password"] = Str(req, "password");
                    return Answer(0, "ok", "ok");
                case "verifyCode":
                    {
                        if (!CodeOk(mobile, code))
                        {
                            return Answer(1, "验证码错误", null);
                        }
                        string token = Guid.NewGuid().ToString("N");
                        CodeTokens[token] = mobile;
                        return Answer(0, "ok", new Dictionary<string, object> { { "codeToken", token } });
                    }
                case "updateMobile":
                    {
                        if (!CodeTokens.TryGetValue(Str(req, "codeToken") ?? "", out var old) || !Users.ContainsKey(old) || !CodeOk(mobile, code))
                        {
                            return Answer(1, "验证码错误", null);
                        }
                        var moved = Users[old];
                        Users.Remove(old);
                        moved["mobile"] = mobile;
                        Users[mobile] = moved;
                        return Answer(0, "ok", "ok");
                    }
                case "updatePwd":
                    {
                        //验证码发到哪个手机号就改哪个用户的密码
                        string owner = SmsCodes.FirstOrDefault(s => s.Value == code && Users.ContainsKey(s.Key)).Key;
                        if (code == null || owner == null)
                        {
                            return Answer(1, "验证码错误", null);
                        }
                        Users[owner]["password"] = Str(req, "password");
                        return Answer(0, "ok", "ok");
                    }
                case "update":
                    {
                        var byToken = Users.Values.FirstOrDefault(u => u["userToken"].Equals(Str(req, "userToken")));
                        if (byToken == null)
                        {
                            return Answer(1, "请先登录", null);
                        }
                        byToken["nickName"] = Str(req, "nickName") ?? byToken["nickName"];
                        byToken["headImg"] = Str(req, "headImg") ?? byToken["headImg"];
                        return Answer(0, "ok", "ok");
                    }
                case "delete":
                    if (!CodeTokens.TryGetValue(Str(req, "codeToken") ?? "", out var deleted))
                    {
                        return Answer(1, "验证失败", null);
                    }
                    Users.Remove(deleted);
                    return Answer(0, "ok", "ok");
                default:
                    return Answer(1, "接口不存在", null);
            }
        }
        #endregion

        //意见反馈：与客户端 Strings.AESEncryptedString 相同的密钥解密
        private static string Decrypt(string base64)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = FEEDBACK_KEY;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                byte[] bytes = Convert.FromBase64String(base64);
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        //WebClient.UploadFileAsync 的 multipart 内容
        private object Upload(HttpListenerRequest request, byte[] body)
        {
            string type = request.ContentType ?? "";
            int at = type.IndexOf("boundary=", StringComparison.Ordinal);
            if (at < 0)
            {
                return Answer(1, "没有文件", null);
            }
            var latin = Encoding.GetEncoding(28591);
            string text = latin.GetString(body);
            string boundary = "--" + type.Substring(at + 9).Trim('"');
            int start = text.IndexOf("\r\n\r\n", text.IndexOf(boundary, StringComparison.Ordinal), StringComparison.Ordinal) + 4;
            int end = text.IndexOf("\r\n" + boundary, start, StringComparison.Ordinal);
            byte[] file = latin.GetBytes(text.Substring(start, end - start));
            string ext = request.QueryString["extension"];
            string name = Guid.NewGuid().ToString("N") + (string.IsNullOrEmpty(ext) ? ".png" : "." + ext.TrimStart('.'));
            lock (Lock)
            {
                Uploads[name] = file;
            }
            return Answer(0, "ok", new Dictionary<string, object>
            {
                { "name", name }, { "sizeStr", (file.Length / 1024.0).ToString("F1") + "K" }, { "url", Url + "/as/file/upload/" + name }
            });
        }

        #region 文件
        //安装脚本：在 HKCU 写卸载项（名称、版本、图标、卸载命令）并建开始菜单快捷方式
        private static string Installer(string id, string name, string version)
        {
            return "@echo off\r\nchcp 65001 >nul\r\n"
                + "set \"DIR=%LOCALAPPDATA%\\AppStoreDemo\\" + id + "\"\r\n"
                + "set \"KEY=HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\AppStoreDemo" + id + "\"\r\n"
                + "set \"LNK=%APPDATA%\\Microsoft\\Windows\\Start Menu\\Programs\\" + name + ".lnk\"\r\n"
                + "mkdir \"%DIR%\" 2>nul\r\n"
                + "copy /y \"%SystemRoot%\\System32\\notepad.exe\" \"%DIR%\\app.exe\" >nul\r\n"
                + "(echo @echo off& echo chcp 65001 ^>nul& echo reg delete \"%KEY%\" /f& echo del \"%LNK%\") > \"%DIR%\\uninstall.cmd\"\r\n"
                + "reg add \"%KEY%\" /v DisplayName /d \"" + name + "\" /f >nul\r\n"
                + "reg add \"%KEY%\" /v DisplayVersion /d \"" + version + "\" /f >nul\r\n"
                + "reg add \"%KEY%\" /v DisplayIcon /d \"%DIR%\\app.exe\" /f >nul\r\n"
                + "reg add \"%KEY%\" /v UninstallString /d \"\\\"%DIR%\\uninstall.cmd\\\"\" /f >nul\r\n"
                + "powershell -NoProfile -Command \"$s=(New-Object -ComObject WScript.Shell).CreateShortcut($env:LNK);$s.TargetPath=$env:DIR+'\\app.exe';$s.Save()\"\r\n";
        }

        //空白占位图标（1x1 PNG）
        private static readonly byte[] BlankPng = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8/5+hHgAHggJ/PchI7wAAAABJRU5ErkJggg==");

        private void ServeFile(string path, HttpListenerRequest request, HttpListenerResponse response)
        {
            byte[] bytes = null;
            string[] parts = path.Split('/');
            string file = parts[parts.Length - 1];
            if (path.StartsWith("/as/file/app/"))
            {
                var app = int.TryParse(parts[4], out int id) ? FindApp(id) : null;
                if (app != null && PackageName(app) == file)
                {
                    bytes = Encoding.UTF8.GetBytes(Installer(id.ToString(), (string)app["appName"], (string)app["versionNo"]));
                }
            }
            else if (path.StartsWith("/as/file/client/"))
            {
                var client = (Dictionary<string, object>)Catalog["client"];
                if (file == "AppStoreSetup" + client["versionName"] + ".cmd")
                {
                    bytes = Encoding.UTF8.GetBytes(Installer("Client", "应用商店", (string)client["versionName"]));
                }
            }
            else if (path.StartsWith("/as/file/icon/"))
            {
                bytes = BlankPng;
            }
            else
            {
                lock (Lock)
                {
                    Uploads.TryGetValue(file, out bytes);
                }
            }
            if (bytes == null)
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }
            long from = 0;
            string range = request.Headers["Range"];
            if (path.StartsWith("/as/file/app/"))
            {
                LastRange = range;
            }
            if (range != null && range.StartsWith("bytes=") && long.TryParse(range.Substring(6).TrimEnd('-'), out from) && from < bytes.Length)
            {
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + from + "-" + (bytes.Length - 1) + "/" + bytes.Length);
            }
            else
            {
                from = 0;
            }
            response.AddHeader("Accept-Ranges", "bytes");
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = bytes.Length - from;
            if (request.HttpMethod != "HEAD")
            {
                response.OutputStream.Write(bytes, (int)from, (int)(bytes.Length - from));
            }
            response.Close();
        }
        #endregion

        #region 网页
        private string Page(string name, string appId)
        {
            switch (name)
            {
                case "home.html":
                    return Html("应用商店", string.Concat(Apps.Select(AppBlock)));
                case "detail.html":
                    {
                        var app = FindApp(int.TryParse(appId, out int id) ? id : 0);
                        return Html("应用详情", app == null ? "<p>应用不存在</p>" : AppBlock(app));
                    }
                case "book.html":
                    return Html("用户协议", "<p>使用本应用商店即表示您同意按本协议使用下载、安装、更新和卸载服务。</p>");
                case "privacy.html":
                    return Html("隐私政策", "<p>我们只收集提供服务所需的设备信息和您主动提供的账号信息。</p>");
                case "asusup.html":
                    return Html("用户协议", "<p>账号使用协议。</p>");
                case "delete.html":
                    return Html("注销账号", "<p>注销后账号信息将被删除，无法恢复。</p>");
                case "faq.html":
                    return Html("常见问题", "<p>下载失败：请检查网络后点继续。</p><p>安装后没有显示：请在“我的”页面刷新。</p>");
                case "contact.html":
                    return Html("联系我们", "<p>客服邮箱：service@store.example</p>");
                default:
                    return Html("页面不存在", "");
            }
        }

        private string AppBlock(Dictionary<string, object> app)
        {
            return "<div class='app'><img src='" + Url + "/as/file/icon/" + app["appId"] + ".png' width='48' height='48'/>"
                + "<b><a href='detail.html?appId=" + app["appId"] + "'>" + app["appName"] + "</a></b> V" + app["versionNo"] + " " + app["sizeStr"] + "<br/>" + app["appSubtitle"]
                + " <button data-name='" + app["appName"] + "' onclick='down(" + app["appId"] + ",this.dataset.name)'>下载</button>"
                + " <span class='state' data-name='" + app["appName"] + "'></span></div>";
        }

        //下载按钮把 {appId, name} 发给客户端；客户端发回的 JSAppData 显示为状态
        private static string Html(string title, string body)
        {
            return "<!DOCTYPE html><html><head><meta charset='utf-8'><title>" + title + "</title></head><body><h2>" + title + "</h2>" + body
                + "<script>var states={0:'',1:'下载中',2:'已暂停',3:'安装中',4:'已安装',5:'有更新',6:'等待中'};"
                + "function down(id,name){window.chrome.webview.postMessage({appId:id,name:name});}"
                + "if(window.chrome&&window.chrome.webview){window.chrome.webview.addEventListener('message',function(e){var d=e.data;"
                + "document.querySelectorAll('.state').forEach(function(s){if(s.dataset.name==d.name){s.textContent=(states[d.state]||'')+(d.state==1?' '+d.precent+'%':'');}});});}"
                + "</script></body></html>";
        }
        #endregion
    }
}
