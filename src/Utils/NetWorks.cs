/*
 * Sends the app's API requests and turns JSON replies into typed results. Each request posts the
 * caller's JSON body to BaseAppUrl plus a relative url through one shared HttpClient. SetTheHeader
 * adds a device-info JSON, an access id, a millisecond timestamp and an MD5 signature over them.
 * GetDataFrom and GetDataArrFrom replace a failed or unreadable reply with code -100. The
 * CreateThe wrappers then reduce a reply to its data or to null/default, optionally showing the
 * server message as a toast.
 */
using AppStore.Utils;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace AppStore.Utils
{
    internal class NetWorks
    {
        //创建请求对象
        private static readonly HttpClient HttpClientWork = new HttpClient();
        /// <summary>
        /// Chooses between the real and dev base and map URLs, and sets the REAL/DBUG tag in the
        /// log banner.
        /// </summary>
        public static readonly bool IS_REAL = true;
        public static readonly string BaseUrl = IS_REAL ? PubDef.BaseRealUrl : PubDef.BaseDevUrl;
        private static readonly string BaseAppUrl = BaseUrl + "/as-service/as1.0/app/";
        public static readonly string BookUrl = PubDef.BaseRealUrl + "/as/web/h5/" + PubDef.BookPath;
        public static readonly string PriUrl = PubDef.BaseRealUrl + "/as/web/h5/" + PubDef.PriPath;
        public static readonly string DelUrl = PubDef.BaseRealUrl + "/as/web/h5/" + PubDef.DelPath;
        public static readonly string QusUrl = "https://baidu.com";

        public static readonly string FaqUrl = PubDef.BaseRealUrl + "/as/web/h5/" + PubDef.FaqPath;
        public static readonly string ConUrl = PubDef.BaseRealUrl + "/as/web/h5/" + PubDef.ConPath;
        public static readonly string AUserPriUrl = BaseUrl + "/as/web/h5/asusup.html";

        public static readonly string RealMapUrl = "https://file.store.example/as/file/appMapping/";
        public static readonly string DevMapUrl = "https://dev.store.example/as/file/appMapping/";
        public static readonly string MapUrl = IS_REAL ? RealMapUrl : DevMapUrl;

        /// <summary>
        /// Sets a 5-second request timeout and allows 100 connections per host for
        /// ServicePointManager-based clients. HttpClient refuses a Timeout change after its first
        /// request and the error is swallowed, so this must run before any request.
        /// </summary>
        public static void InitSet()
        {
            try
            {
                HttpClientWork.Timeout = new System.TimeSpan(0, 0, 5);
            }
            catch { }
            try
            {
                ServicePointManager.DefaultConnectionLimit = 100;
            }
            catch { }
        }

        /// <summary>
        /// Returns null for any nonzero code, including the -100 that GetDataArrFrom uses for
        /// network failure; toast shows the reply's msg.
        /// </summary>
        public static async Task<System.Collections.Generic.List<T>> CreateTheNetArrTask<T>(string url, string paramss, bool toast)
        {
            var ret = await GetDataArrFrom<T>(url, paramss);
            if (ret.code != 0)
            {
                if (toast)
                {
                    MessageUtils.ShowNetBox(ret.msg, "错误");
                }
                return null;
            }

            return ret.data;
        }

        /// <summary>
        /// Returns default(T), which is null for reference types and zero for numbers, when there
        /// is no reply or code is not 0. A caller therefore cannot tell an error from a real
        /// default value, and -2 is handled like every other error.
        /// </summary>
        public async static Task<T> CreateTheNetTask<T>(string url, string paramss, bool toast)
        {
            var ret = await GetDataFrom<T>(url, paramss);
            if (ret == null)
            {
                return default(T);
            }
            if (ret.code == -2)
            {
                if (toast)
                {
                    MessageUtils.ShowNetBox(ret.msg, "错误");
                }
                return default(T);
            }
            if (ret.code != 0)
            {
                if (toast)
                {
                    MessageUtils.ShowNetBox(ret.msg, "错误");
                }
                return default(T);
            }
            return ret.data;
        }

        public static async Task<MessageRes<T>> GetDataFrom<T>(string url, string paramss)
        {
            MessageRes<T> data = null;
            try
            {

                var formContent = new StringContent(paramss);

                SetTheHeader(formContent, null);
                var response = await HttpClientWork.PostAsync(BaseAppUrl + url, formContent);
                string responseStr = await response.Content.ReadAsStringAsync();
                data = (MessageRes<T>)JsonToObject(responseStr, new MessageRes<T>());
            }
            catch (System.Exception e)
            {
                Files.Log("网络请求数据异常=====>" + e.Message);
            }
            // When nothing was parsed, a url containing "sts/appDownload" gets null instead of a
            // -100 reply.
            if (data == null && !url.Contains("sts/appDownload"))
            {
                data = new MessageRes<T>()
                {
                    code = -100,
                    msg = "网络或服务器异常"
                };

            }
            else if (data != null && data.code == 0 && data.data == null)
            {
                // A success with no data is rewritten so that data is "ok" when T is string; if
                // that JSON does not fit T, JsonToObject gives null and so does this method.
                data = (MessageRes<T>)JsonToObject("{\"code\":0,\"data\":\"ok\"}", new MessageRes<T>());
            }
            return data;
        }

        public static string NormalReqStr;

        /// <summary>
        /// With getOnly set and a cached value, returns the cache and ignores Token; otherwise it
        /// rebuilds {"token":...} from Token and caches the result.
        /// </summary>
        public static string GetNormalReqStr(string Token, bool getOnly)
        {
            if ((NormalReqStr != null) & getOnly)
            {
                return NormalReqStr;
            }
            NormalReqStr = ObjectToJson(new NormalReq()
            {
                token = Token
            });
            return NormalReqStr;
        }

        private static string netInfoStr;

        /// <summary>
        /// Built once on first use and then reused, so later changes to the device setting or model
        /// do not reach the headers.
        /// </summary>
        public static string NetInfoStr
        {
            get
            {
                if (netInfoStr == null)
                {
                    netInfoStr = ObjectToJson(new NetInfo()
                    {
                        cdd = SettingUtils.TheSettings.Device,
                        sid = PubDef.THESET,
                        ct = 9,
                        md = Bios.Model,

                    });
                }
                return netInfoStr;
            }
        }

        public static string GetTheInfoStr()
        {
            return NetInfoStr;
        }

        /// <summary>
        /// Computes the same signature as SetTheHeader but returns the values as a JSON object with
        /// infoStr, idStr, timeStr and sigStr fields.
        /// </summary>
        public static string GetTheHeader()
        {
            System.DateTime start = new System.DateTime(1970, 1, 1, 0, 0, 0, 0);
            // Milliseconds since the Unix epoch in UTC, e.g. one second after the epoch gives
            // "1000".
            string timeStr = ((System.DateTime.UtcNow.Ticks - start.Ticks) / System.TimeSpan.TicksPerMillisecond).ToString() ?? "";

            string appSecret = "YOUR_APP_SECRET";
            string infoStr = NetInfoStr;
            string idStr = "YOUR_ACCESS_ID";

            // Places each header name and value, in this fixed order, between two copies of the
            // secret; only the hash of this text is sent, never the secret itself.
            string strSign = appSecret + "h-access-id" + idStr + "h-time" + timeStr + "h-info" + infoStr + appSecret;
            return ObjectToJson(new HeaderData()
            {
                infoStr = infoStr,
                idStr = idStr,
                timeStr = timeStr,
                sigStr = MD5(strSign)
            });
        }

        /// <summary>
        /// Adds the four signing headers to whichever targets are non-null, with a fresh timestamp
        /// on each call, and changes StringContent's default text/plain type to application/json.
        /// </summary>
        public static void SetTheHeader(StringContent formContent, WebClient client)
        {
            System.DateTime start = new System.DateTime(1970, 1, 1, 0, 0, 0, 0);
            string timeStr = ((System.DateTime.UtcNow.Ticks - start.Ticks) / System.TimeSpan.TicksPerMillisecond).ToString() ?? "";

            string appSecret = "YOUR_APP_SECRET";
            string infoStr = NetInfoStr;
            string idStr = "YOUR_ACCESS_ID";

            string strSign = appSecret + "h-access-id" + idStr + "h-time" + timeStr + "h-info" + infoStr + appSecret;
            if (formContent != null)
            {
                formContent.Headers.Add("h-info", infoStr);
                formContent.Headers.Add("h-access-id", idStr);
                formContent.Headers.Add("h-time", timeStr);
                formContent.Headers.Add("h-sign", MD5(strSign));
                formContent.Headers.ContentType.MediaType = "application/json";
            }
            if (client != null)
            {
                client.Headers.Add("h-info", infoStr);
                client.Headers.Add("h-access-id", idStr);
                client.Headers.Add("h-time", timeStr);
                client.Headers.Add("h-sign", MD5(strSign));
            }
        }

        /// <summary>
        /// paramss must not be null: the content is built before the try, so errors there reach the
        /// caller. Any failure after that becomes code -100, so this method never returns null.
        /// </summary>
        public static async Task<MessageArrRes<T>> GetDataArrFrom<T>(string url, string paramss)
        {

            var formContent = new StringContent(paramss);
            SetTheHeader(formContent, null);

            MessageArrRes<T> data = null;
            try
            {
                var response = await HttpClientWork.PostAsync(BaseAppUrl + url, formContent);
                string responseStr = await response.Content.ReadAsStringAsync();
                data = (MessageArrRes<T>)JsonToObject(responseStr, new MessageArrRes<T>());
            }
            catch (System.Exception e)
            {
                Files.Log("网络请求数据异常=====>" + e.Message);
            }
            if (data == null)
            {
                data = new MessageArrRes<T>()
                {
                    code = -100,
                    msg = "网络或服务器异常"
                };

            }
            return data;
        }

        /// <summary>
        /// obj only supplies the runtime type to parse into; any parse error returns null, so
        /// callers cast the result and test it for null.
        /// </summary>
        public static object JsonToObject(string jsonString, object obj)
        {
            try
            {
                DataContractJsonSerializer resJson = new DataContractJsonSerializer(obj.GetType());
                System.IO.MemoryStream result = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(jsonString));
                return resJson.ReadObject(result);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes obj through DataContractJsonSerializer into memory and reads the bytes back as
        /// UTF-8 text.
        /// </summary>
        public static string ObjectToJson(object obj)
        {
            DataContractJsonSerializer stringJson = new DataContractJsonSerializer(obj.GetType());
            MemoryStream stringStream = new MemoryStream();
            stringJson.WriteObject(stringStream, obj);
            byte[] jsonString = new byte[stringStream.Length];
            stringStream.Position = 0;
            stringStream.Read(jsonString, 0, (int)stringStream.Length);
            return Encoding.UTF8.GetString(jsonString);
        }

        /// <summary>
        /// Returns 32 lower-case hex digits, each byte padded to two, e.g. byte 10 becomes "A",
        /// then "0A", then "0a". The text is encoded with Encoding.Default before hashing, and on
        /// error the input is returned unchanged.
        /// </summary>
        public static string MD5(string str)
        {
            try
            {
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                byte[] requestBytes = Encoding.Default.GetBytes(str);
                byte[] resultBytes = md5.ComputeHash(requestBytes);
                md5.Clear();

                string resultString = "";
                for (int i = 0; i < resultBytes.Length; i++)
                {
                    resultString += resultBytes[i].ToString("X").PadLeft(2, '0');
                }
                str = resultString.ToLower();
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.Message);
            }
            return str;
        }
    }

    /// <summary>
    /// Reply envelope in which code 0 means success, data holds the payload and msg holds the
    /// server text shown on error.
    /// </summary>
    [DataContract]
    public class MessageRes<T>
    {
        [DataMember(Name = "code")]
        public int code;

        [DataMember(Name = "data")]
        public T data;

        [DataMember(Name = "msg")]
        public string msg;
    }

    [DataContract]
    public class MessageArrRes<T>
    {
        [DataMember(Name = "code")]
        public int code;
        [DataMember(Name = "data")]
        public System.Collections.Generic.List<T> data;

        [DataMember(Name = "msg")]
        public string msg;
    }

    /// <summary>
    /// Has no [DataContract], so the serializer writes its public field by name, giving
    /// {"token":...}.
    /// </summary>
    public class NormalReq
    {
        public string token;
    }

    public class HeaderData
    {
        [DataMember(Name = "infoStr")]
        public string infoStr;

        [DataMember(Name = "idStr")]
        public string idStr;

        [DataMember(Name = "timeStr")]
        public string timeStr;

        [DataMember(Name = "sigStr")]
        public string sigStr;
    }

    [DataContract]
    public class NetInfo
    {
        [DataMember(Name = "cdd")]
        public string cdd;

        [DataMember(Name = "sid")]
        public int sid;

        [DataMember(Name = "ct")]
        public int ct;

        [DataMember(Name = "md")]
        public string md;
    }

}
