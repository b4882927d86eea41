/*
 * Defines the data shapes exchanged with the store server, the embedded web page and the local
 * download-list cache, with attributes that map fields to their JSON keys. AppInfo mixes server
 * fields with local download state, so one object can be both received from the server and saved
 * to disk. AppListInfo turns AppInfo lists into display rows and updates the bound list on the UI
 * thread.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace AppStore.NetWork;

/// <summary>
/// 应用信息（服务器返回，下载列表也用它保存本地状态）
/// </summary>
[DataContract]
public class AppInfo
{
    /// <summary>
    /// Named members map to the server's JSON keys; the local-state members further down use their
    /// field names.
    /// </summary>
    [DataMember(Name = "appId")]
    public int appId;

    [DataMember(Name = "appName")]
    public string appName;

    [DataMember(Name = "versionNo")]
    public string versionNo;

    [DataMember(Name = "iconImg")]
    public string iconImg;

    [DataMember(Name = "downloadUrl")]
    public string downloadUrl;

    [DataMember(Name = "sizeStr")]
    public string sizeStr;

    /// <summary>
    /// 1 有更新
    /// </summary>
    [DataMember(Name = "updateFlg")]
    public int updateFlg;

    [DataMember(Name = "appSubtitle")]
    public string appSubtitle;

    //以下为本地状态：0 无 1 下载中 2 暂停/出错 3 安装中 4 已安装 5 安装中(列表) 6 等待 11 准备下载 12 暂停中
    [DataMember]
    public int State;

    [DataMember]
    public int upPercent;

    [DataMember]
    public string PeaceStr;

    [DataMember]
    public int ErrCode;

    [DataMember]
    public string DownLoadPath;

    [DataMember]
    public long RealSize;

    /// <summary>
    /// 0 商店图标 1 本地图标
    /// </summary>
    [DataMember]
    public int IconType;
}

/// <summary>
/// 本机已安装的应用（注册表）
/// </summary>
[DataContract]
public class AppInfoRes
{
    [DataMember(Name = "packageName")]
    public string packageName;

    /// <summary>
    /// UninstallPath, StartUp, HasGetMenu and iconPath below are not data members, so DataContract
    /// serialization only carries the name and version.
    /// </summary>
    [DataMember(Name = "versionNo")]
    public string versionNo;

    public string UninstallPath;

    public string StartUp;

    public bool HasGetMenu;

    public string iconPath;
}

/// <summary>
/// 本地名称和商店名称的映射
/// </summary>
[DataContract]
public class AppInfoMap
{
    [DataMember(Name = "localName")]
    public string localName;

    [DataMember(Name = "packageName")]
    public string packageName;
}

/// <summary>
/// 我的应用
/// </summary>
public class AppHasData
{
    /// <summary>
    /// Plain class without a contract: built locally from AppInfoHasRespond or from a cached copy.
    /// </summary>
    public List<AppInfo> myApps;

    public int needUpCount;

    /// <summary>
    /// false 服务器不可用，myApps 为缓存
    /// </summary>
    public bool fromServer;
}

[DataContract]
public class AppInfoHasRespond
{
    [DataMember(Name = "myApps")]
    public List<AppInfo> myApps;

    [DataMember(Name = "needUpCount")]
    public int needUpCount;
}

[DataContract]
public class AppInfoRespond
{
    [DataMember(Name = "list")]
    public List<AppInfo> list;
}

public class AppSearchReq
{
    public string appName;
    public int pageNum;
    public int pageSize;
}

public class AppDetailReq
{
    public int appId;
}

public class AppReportReq
{
    public int appId;
    /// <summary>
    /// 1 新装 2 更新
    /// </summary>
    public int type;
}

public class AppDownloadReq
{
    /// <summary>
    /// appId is a long here, while the other request and data classes use int.
    /// </summary>
    public long appId;
}

[DataContract]
public class AppDownloadRes
{
    [DataMember(Name = "downloadUrl")]
    public string downloadUrl;

    [DataMember(Name = "fileName")]
    public string fileName;
}

/// <summary>
/// 商店客户端的新版本
/// </summary>
[DataContract]
public class UpdateInfo
{
    [DataMember(Name = "versionName")]
    public string versionName;

    [DataMember(Name = "sizeStr")]
    public string sizeStr;

    [DataMember(Name = "changeLog")]
    public string changeLog;

    /// <summary>
    /// 1 强制更新
    /// </summary>
    [DataMember(Name = "isEnforced")]
    public int isEnforced;

    [DataMember(Name = "downloadUrl")]
    public string downloadUrl;
}

/// <summary>
/// 和网页互传的应用状态
/// </summary>
[DataContract]
public class JSAppData
{
    [DataMember(Name = "appId")]
    public int appId;

    [DataMember(Name = "name")]
    public string name;

    /// <summary>
    /// The field and JSON key are "precent", spelled this way on both sides of the web message.
    /// </summary>
    [DataMember(Name = "precent")]
    public int precent;

    [DataMember(Name = "state")]
    public int state;
}

/// <summary>
/// 标签页信息缓存
/// </summary>
[DataContract]
public class PageInfo
{
}

/// <summary>
/// 列表显示项
/// </summary>
public class AppListInfo
{
    public string appName { get; set; }

    public string iconImg { get; set; }

    public string PeaceStr { get; set; }

    /// <summary>
    /// 按应用列表重置显示列表，在界面线程上修改
    /// </summary>
    public static void ResetShowAppList(BindingList<AppListInfo> showList, List<AppInfo> apps)
    {
        var items = new List<AppListInfo>();
        // Builds the rows from a copy of apps on the calling thread, so only the BindingList
        // changes are moved to the UI thread.
        foreach (var app in new List<AppInfo>(apps))
        {
            items.Add(new AppListInfo { appName = app.appName, iconImg = app.iconImg, PeaceStr = app.PeaceStr });
        }
        // If there is no Application.Current, the display list is left unchanged.
        Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
        {
            // Cleared and refilled in one dispatcher call, so the list is not shown half-rebuilt
            // between the two steps.
            showList.Clear();
            foreach (var item in items)
            {
                showList.Add(item);
            }
        }));
    }
}
