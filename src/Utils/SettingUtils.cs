/*
 * Keeps app settings as a lazily loaded static object stored as JSON in a file named setting under
 * Files.FILE_LOCAL_PATH. The getter parses the file on first use and falls back to default values
 * when it is missing or unreadable. The setter replaces the cached object and writes it out,
 * logging a failed write instead of throwing. Changing a field on the returned object is not saved
 * until the object is assigned back through the setter.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace AppStore.Utils
{
    internal class SettingUtils
    {
        private static readonly string SETTING_PATH = Files.FILE_LOCAL_PATH + "/setting";

        private static Setting theSettings;

        /// <summary>
        /// 设置，第一次读取时加载，赋值时保存
        /// </summary>
        public static Setting TheSettings
        {
            get
            {
                if (theSettings == null)
                {
                    try
                    {
                        theSettings = (Setting)NetWorks.JsonToObject(File.ReadAllText(SETTING_PATH), new Setting());
                    }
                    catch { }
                    // Reached with null both when parsing throws and when JsonToObject returns
                    // null, so the defaults below apply in either case.
                    if (theSettings == null)
                    {
                        theSettings = new Setting();
                    }
                }
                return theSettings;
            }
            set
            {
                theSettings = value;
                try
                {
                    Directory.CreateDirectory(Files.FILE_LOCAL_PATH);
                    File.WriteAllText(SETTING_PATH, NetWorks.ObjectToJson(value));
                }
                catch (Exception e)
                {
                    Files.Log("保存设置失败=====>" + e.Message);
                }
            }
        }

        [DataContract]
        public class Setting
        {
            [DataMember]
            public string DownloadPath = Files.FILE_DOWNLOAD_DIR_PATH;

            //0 安装后删除 1 一周后删除 2 不删除
            [DataMember]
            public int PackageDel = 1;

            //1 自动更新
            [DataMember]
            public int AutoUpdate = 1;

            //0 最小化到托盘 1 退出程序
            [DataMember]
            public int ClosePath = 0;

            [DataMember]
            public int HasChangeDir = 0;

            //设备id
            [DataMember]
            public string Device = Guid.NewGuid().ToString("N");
        }
    }
}
