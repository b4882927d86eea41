/*
 * Client calls for account actions: password and code logins, registration, SMS sending, logout,
 * password reset and change, account deletion, mobile and profile updates, code verification,
 * feedback and config lookup. Each method builds a request DTO and serializes it with
 * NetWorks.ObjectToJson. It then runs NetWorks.CreateTheNetTask on a pool thread, blocks on Wait,
 * and returns the typed result unchanged. Every password is replaced by NetWorks.MD5 of the
 * entered text before serialization, so the plain text never enters the JSON. GetConfig is the
 * shared helper behind the two config getters.
 */
using System;
using System.Threading.Tasks;
using AppStore.Utils;

namespace AppStore.NetWork;

internal class UserNet
{
    public static UserInfo LoginByPassword(string mobile, string password, bool toast)
    {
        // The password field carries the MD5 of the entered password. The third argument comes
        // from the caller's toast flag, while the other account calls here pass true and GetConfig
        // passes false.
        var json = NetWorks.ObjectToJson(new LoginByPasswordReq
        {
            mobile = mobile,
            password = NetWorks.MD5(password)
        });
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask<UserInfo>("/user/pwdLogin", json, toast));
        task.Wait();
        return task.Result;
    }

    public static UserInfo LoginByCode(string mobile, string code, bool isAgree)
    {
        var json = NetWorks.ObjectToJson(new LoginByCodeReq
        {
            mobile = mobile,
            code = code,
            isAgree = isAgree
        });
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask<UserInfo>("/user/codeLogin", json, true));
        task.Wait();
        return task.Result;
    }

    public static UserInfo LoginByAdol(string mobile, string code)
    {
        // Reuses LoginByCodeReq without setting isAgree, so it stays false; only the endpoint path
        // differs from LoginByBriveria.
        var json = NetWorks.ObjectToJson(new LoginByCodeReq
        {
            mobile = mobile,
            code = code
        });
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask<UserInfo>("/user/adolCodeLogin", json, true));
        task.Wait();
        return task.Result;
    }

    public static UserInfo LoginByBriveria(string mobile, string code)
    {
        var json = NetWorks.ObjectToJson(new LoginByCodeReq
        {
            mobile = mobile,
            code = code
        });
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask <UserInfo>("/user/briveriaStoreCodeLogin", json, true));
        task.Wait();
        return task.Result;
    }

    public static UserInfo Register(string mobile, string code, string password)
    {
        // As with login, the password is hashed with NetWorks.MD5 before it is placed in the
        // request.
        var json = NetWorks.ObjectToJson(new RegisterReq
        {
            mobile = mobile,
            code = code,
            password = NetWorks.MD5(password)
        });
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask<UserInfo>("/user/register", json, true));
        task.Wait();
        return task.Result;
    }

    public static string SendSms(string mobile,int checkReg)
    {
        var json = NetWorks.ObjectToJson(new SendSmsReq
        {
            mobile = mobile,
            checkReg = checkReg
        });
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask< string>("/user/sendSms", json, true));
        task.Wait();
        return task.Result;
    }
    

    public static string Logout(string mobile)
    {
        // Logout reuses SendSmsReq with only mobile set, so checkReg keeps its default 0.
        var json = NetWorks.ObjectToJson(new SendSmsReq
        {
            mobile = mobile
        });
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask< string>("/user/logout", json, true));
        task.Wait();
        return task.Result;
    }

    public static string ForgetPwd(string mobile, string code, string password)
    {
        var json = NetWorks.ObjectToJson(new ForgetPwReq
        {
            mobile = mobile,
            code = code,
            password = NetWorks.MD5(password)
        });
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask<string>("/user/forgetPwd", json, true));
        task.Wait();
        return task.Result;
    }

    public static string Delete(string codeToken)
    {
        // Only the code token goes into the body; no mobile number or user token is included.
        var json = NetWorks.ObjectToJson(new DeleteReq
        {
            codeToken = codeToken
        });
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask<string>("/user/delete", json, true));
        task.Wait();
        return task.Result;
    }

    public static string FeedbackEnc(string content, string mobile)
    {
        var json = NetWorks.ObjectToJson(new FeedBackReq
        {
            content = content,
            mobile = mobile
        });
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask< string>("/feedback//encInsert", json, true));
        task.Wait();
        return task.Result;
    }

    public static string UpdateMobile(string mobile, string code, string codeToken)
    {
        var json = NetWorks.ObjectToJson(new UpdateMobileReq
        {
            mobile = mobile,
            code = code,
            codeToken = codeToken
        });
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask< string>("/user/updateMobile", json, true));
        task.Wait();
        return task.Result;
    }

    public static string UpdatePwd(string password, string code)
    {
        var json = NetWorks.ObjectToJson(new UpdatePwdReq
        {
            password = NetWorks.MD5(password),
            code = code
        });
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask< string>("/user/updatePwd", json, true));
        task.Wait();
        return task.Result;
    }

    public static string UpdateInfo(string headImg, string nickName)
    {
        // userToken is read from UserUtils.UserInfo before the request starts; if UserInfo is
        // null, the dereference throws on the calling thread and no request is made.
        var json = NetWorks.ObjectToJson(new UpdateInfoReq
        {
            userToken = UserUtils.UserInfo.userToken,
            headImg = headImg,
            nickName = nickName
        });
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask< string>("/user/update", json, true));
        task.Wait();
        return task.Result;
    }

    public static VerifyCodeRsp VerifyCode( string mobile, string code)
    {
        // isAgree is set to false explicitly. The returned VerifyCodeRsp carries a codeToken, the
        // same name as the parameter that Delete and UpdateMobile take.
        var json = NetWorks.ObjectToJson(new LoginByCodeReq
        {
            mobile = mobile,
            code = code,
            isAgree = false
        });
        var task = Task.Run(() =>
            NetWorks.CreateTheNetTask<VerifyCodeRsp>("/user/verifyCode", json, true));
        task.Wait();
        return task.Result;
    }

    /// <summary>
    /// 获取隐私协议
    /// </summary>
    /// <returns></returns>
    public static ConfigNoRes GetConfigPri()
    {
        // Returns the whole ConfigNoRes for the privacy_version key, possibly null, with no
        // further checks.
        return GetConfig("privacy_version");
    }
    /// <summary>
    /// 获取应用映射
    /// </summary>
    /// <returns></returns>
    public static string GetConfigMap() {
        var config = GetConfig("app_mapping");
        // A missing config and an empty configValue both become null, so callers test a single
        // case; e.g. a configValue of "" returns null.
        if(config == null || string.IsNullOrEmpty(config.configValue))
        {
            return null;
        }
        return config.configValue;
    }

    /// <summary>
    /// Sends the key as configNo. Unlike the account calls, it passes false as the third argument.
    /// </summary>
    private static ConfigNoRes GetConfig(String configName)
    {
        var json = NetWorks.ObjectToJson(new ConfigNoReq
        {
           configNo =configName,
        });
        var task = Task.Run(() => NetWorks.CreateTheNetTask<ConfigNoRes>("/config/getConfig", json, false));
        task.Wait();
        return task.Result;
    }
}
