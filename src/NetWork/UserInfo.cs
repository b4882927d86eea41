/*
 * Data-contract types for JSON. UserInfo maps the logged-in user's fields to the keys mobile,
 * nickName, headImg and userToken. LogginInfo's members carry no Name, so they serialize under
 * their field names, LoginSet included.
 */
using System.Runtime.Serialization;

namespace AppStore.NetWork;

/// <summary>
/// 登录用户
/// </summary>
[DataContract]
public class UserInfo
{
    [DataMember(Name = "mobile")]
    public string mobile;

    [DataMember(Name = "nickName")]
    public string nickName;

    [DataMember(Name = "headImg")]
    public string headImg;

    [DataMember(Name = "userToken")]
    public string userToken;
}

/// <summary>
/// 保存的登录信息
/// </summary>
[DataContract]
public class LogginInfo
{
    [DataMember]
    public string mobile;

    [DataMember]
    public string password;

    /// <summary>
    /// 1 不自动登录 2 自动登录
    /// </summary>
    [DataMember]
    public int LoginSet;
}
