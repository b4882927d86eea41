/*
 * Wraps the app-store endpoints for app search, installed-app lookup, app list upload, app
 * details, download info, statistics reports, the client upgrade check and the name mapping list.
 * Each method serializes its input with NetWorks.ObjectToJson (GetNameMapping uses GetNormalReqStr
 * instead) and hands the JSON and an endpoint path to NetWorks.CreateTheNetTask or
 * CreateTheNetArrTask inside Task.Run. It then blocks the calling thread on Wait until that call
 * finishes. If the helper throws, Wait rethrows the failure wrapped in an AggregateException.
 * Nothing is cached or shared between calls, so the methods can be called in any order.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using AppStore.Utils;

namespace AppStore.NetWork;

internal class Apps
{
    public static List<AppInfo> SearchAppBy(string appName)
    {
        // Only the first page of ten matches is requested; later pages are never fetched here.
        var appSearchReq = new AppSearchReq
        {
            appName = appName,
            pageNum = 1,
            pageSize = 10
        };
        var json = NetWorks.ObjectToJson(appSearchReq);
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask<AppInfoRespond>("app/search", json, true));
        task.Wait();
        // A null response yields null rather than an empty list, so callers must check for null.
        return task.Result != null ? task.Result.list : null;
    }
    public static AppInfoHasRespond GetTheAppsByHas(List<AppInfoRes> list)
    {
        // One request entry per installed app, copying only package name and version; an empty
        // input list serializes to an empty array.
        var myAppsReqs = new List<MyAppsReq> {};
        foreach (var appInfoRes in list)
        {
            myAppsReqs.Add(new MyAppsReq{ packageName = appInfoRes.packageName, versionNo = appInfoRes.versionNo});
        }
        var json = NetWorks.ObjectToJson(myAppsReqs);
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask<AppInfoHasRespond>("app/myApps", json, false));
        task.Wait();
        return task.Result;
    }
    public static void UploadAppsData(List<AppInfoRes> list)
    {

        // The list is serialized as given, with no per-item mapping, and the response is
        // discarded.
        var json = NetWorks.ObjectToJson(list);
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask<AppInfoHasRespond>("app/uploadApps", json, false));
        task.Wait();
    }
    
    public static AppInfo GetTheAppDetail(int appId)
    {
        var appDetailReq = new AppDetailReq
        {
            appId = appId,
        };
        var json = NetWorks.ObjectToJson(appDetailReq);
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask<AppInfo>("app/detail", json, true));
        task.Wait();
        return task.Result ;
    }

    public static void ReportDownload(int appId,bool update)
    {
        // type is 2 for an update and 1 otherwise; e.g. ReportDownload(7, true) sends appId 7 with
        // type 2.
        var appReportReq = new AppReportReq
        {
            appId = appId,
            type = update ? 2:1
        };
        var json = NetWorks.ObjectToJson(appReportReq);
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask<AppInfoRespond>("sts/appDownload", json, true));
        task.Wait() ;
    }
    public static void ReportInstalled(int  appId,bool update)
    {
        // Same type encoding as ReportDownload, sent to the install statistics path instead.
        var appReportReq = new AppReportReq
        {
            appId = appId,
            type =update?2:1
        };
        var json = NetWorks.ObjectToJson(appReportReq);
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask<AppInfoRespond>("sts/appInstall", json, true));
        task.Wait() ;
    }
    public static UpdateInfo CheckUpgrade(string mobile,string versionName,bool showToast)
    {
        // Channel and product name always come from PubDef, so only mobile and versionName vary
        // per call; showToast is passed straight through as the third argument.
        var checkUpReq = new CheckUpReq
        {
            mobile = mobile,
            versionName = versionName,
            softChannel = PubDef.SoftChannel,
            softName = PubDef.SoftName,
        };
        var json = NetWorks.ObjectToJson(checkUpReq);
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask<UpdateInfo>("softVersion/checkUpgrade", json, showToast));
        task.Wait();
        return task.Result;
    }
    /// <summary>
    /// 获取名称映射
    /// </summary>
    /// <returns></returns>
    public static List<AppInfoMap> GetNameMapping()
    {
        // Uses GetNormalReqStr with an empty string rather than a request object, and the array
        // variant of the task helper, since the reply is a list.
        string json = NetWorks.GetNormalReqStr("",true);
        var task = Task.Run(() =>
            NetWorks.CreateTheNetArrTask<AppInfoMap>("/app/nameMapping", json, false));
        task.Wait();
        return task.Result;
    }
    /// <summary>
    /// 获取下载信息
    /// </summary>
    /// <param name="appId"></param>
    /// <returns></returns>
    public static AppDownloadRes GetTheAppDownInfo(long appId)
    {
        var appReportReq = new AppDownloadReq()
        {
            appId = appId
        };
        var json = NetWorks.ObjectToJson(appReportReq);
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask<AppDownloadRes>("app/getAppDownload", json, false));
        task.Wait();
        return task.Result;
    }
    /// <summary>
    /// 上报曝光
    /// </summary>
    /// <param name="appId"></param>
    /// <returns></returns>
    public static  string AppExposure(long appId)
    {
        // Reuses AppDownloadReq, whose only field set here is appId.
        var appReportReq = new AppDownloadReq()
        {
            appId = appId
        };
        var json = NetWorks.ObjectToJson(appReportReq);
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask< string>("sts/appExposure", json, false));
        task.Wait();
        return task.Result;
    }
}

public class CheckUpReq
{
    public string mobile;
    public string softChannel;
    public string softName;
    public string versionName;
}
/// <summary>
/// DataMember names fix the JSON keys to packageName and versionNo; versionNo is held as a string.
/// </summary>
[DataContract]
public class MyAppsReq
{
    /// <summary>
    /// 包名
    /// </summary>
    [DataMember(Name = "packageName")]
    public string packageName { get; set; }
    /// <summary>
    /// 版本code
    /// </summary>
    [DataMember(Name = "versionNo")]
    public string versionNo { get; set; }
}
