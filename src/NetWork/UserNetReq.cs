/*
 * Request and response shapes for the calls in UserNet. Each class is a set of public fields or
 * properties that NetWorks serializes, and VerifyCodeRsp is the only one that fixes its JSON key
 * with DataContract attributes.
 */
using System.Runtime.Serialization;

namespace AppStore.NetWork;

/// <summary>
/// 验证验证码返回
/// </summary>
[DataContract]
public class VerifyCodeRsp
{
    /// <summary>
    /// 验证码token
    /// </summary>
    [DataMember(Name = "codeToken")]
    public string codeToken { get; set; }
}

public class FeedBackReq
{
    public string mobile;
    public string content;
}

public class UpdateInfoReq
{
    public string userToken;
    public string headImg;
    public string nickName;
}

public class UpdatePwdReq
{
    public string password;
    public string code;
}

public class UpdateMobileReq
{
    public string mobile;
    public string code;
    public string codeToken;
}

public class DeleteReq
{
    public string codeToken;
}

/// <summary>
/// Also reused by Logout, which fills only mobile.
/// </summary>
public class SendSmsReq
{
    public string mobile;
    public int checkReg;
}

public class ForgetPwReq
{
    public string mobile;
    public string code;
    public string password;
}

public class RegisterReq
{
    public string mobile;
    public string code;
    public string password;
    public int sourceOperation;
}

/// <summary>
/// Shared by LoginByCode, LoginByAdol, LoginByBriveria and VerifyCode; only LoginByCode passes the
/// caller's isAgree.
/// </summary>
public class LoginByCodeReq
{
    public string mobile;
    public string code;
    public bool isAgree;
    public int sourceOperation;
}

public class LoginByPasswordReq
{
    public string password;
    public string mobile;
}

public class ConfigNoReq
{
    public string configNo;
}

/// <summary>
/// configValue is what GetConfigMap checks for null or empty.
/// </summary>
public class ConfigNoRes
{
    public string configNo;
    public string configValue;
}
