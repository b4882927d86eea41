/*
 * Holds the logged-in user in a static field and keeps saved login details in a file named login
 * under Files.FILE_LOCAL_PATH, written as JSON passed through Strings.Encode. LogginInfoSet reads
 * that file once into a wrapper whose info stays null if the file is missing or can't be decoded
 * or parsed. The wrapper itself is never null, so the file is not read again.
 * SaveLogginInfoByCache updates the wrapper first and then writes the file.
 */
using System.IO;
using AppStore.NetWork;

namespace AppStore.Utils
{
    internal class UserUtils
    {
        private static readonly string LOGIN_PATH = Files.FILE_LOCAL_PATH + "/login";

        /// <summary>
        /// 当前登录的用户，未登录为 null
        /// </summary>
        public static UserInfo UserInfo;

        private static LogginCache logginInfoSet;

        /// <summary>
        /// 保存的登录信息
        /// </summary>
        public static LogginCache LogginInfoSet
        {
            get
            {
                if (logginInfoSet == null)
                {
                    logginInfoSet = new LogginCache();
                    try
                    {
                        logginInfoSet.info = (LogginInfo)NetWorks.JsonToObject(Strings.Decode(File.ReadAllText(LOGIN_PATH)), new LogginInfo());
                    }
                    catch { }
                }
                return logginInfoSet;
            }
        }

        public static void SaveLogginInfoByCache(LogginInfo info)
        {
            // The cache is set before the write, so a failed write only logs and still leaves the
            // new info in use for this run.
            LogginInfoSet.info = info;
            try
            {
                Directory.CreateDirectory(Files.FILE_LOCAL_PATH);
                File.WriteAllText(LOGIN_PATH, Strings.Encode(NetWorks.ObjectToJson(info)));
            }
            catch (System.Exception e)
            {
                Files.Log("保存登录信息失败=====>" + e.Message);
            }
        }

        public class LogginCache
        {
            public LogginInfo info;
        }
    }
}
