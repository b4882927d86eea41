/*
 * Uploads one local file to the service's file-upload endpoint and reports the resulting URL
 * through a callback. A caller constructs UploadNet with a tag and a handler, then calls Upload,
 * which returns at once. WebClient later raises UploadFileCompleted, and the handler parses the
 * reply and invokes the callback with the stored tag. On any error a message box is shown instead,
 * and the callback is not invoked.
 */
using System;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using AppStore.Utils;

namespace AppStore.NetWork;

public class UploadNet
{
    public delegate void UploadFileCompletedHandler(string tag, string url);

    private string Tag;

    private UploadFileCompletedHandler CompletedHandler;

    public UploadNet(string tag, UploadFileCompletedHandler handler)
    {
        Tag = tag;
        CompletedHandler = handler;
    }


    public void Upload(string file, string directory, string name)
    {
        // directory fills the folder query value and name fills the extension value.
        var url =string.Format( NetWorks.BaseUrl + "/as-service/as1.0/third/file/upload?folder={0}&extension={1}", directory, name);
        var webClient = new WebClient();
        NetWorks.SetTheHeader(null, webClient);
        webClient.Credentials = CredentialCache.DefaultCredentials;
        webClient.UploadFileCompleted += UploadFileCompletedEventHandler;
        webClient.UploadFileAsync(new Uri(url), file);
    }


    public void UploadFileCompletedEventHandler(object sender, UploadFileCompletedEventArgs e)
    {
        if (e.Error != null)
        {
            MessageUtils.ShowNetBox(e.Error.Message, "错误");
            return;
        }

        try
        {
            var res = Encoding.UTF8.GetString(e.Result);
            var messageRes = (MessageRes<UploadResult>)NetWorks.JsonToObject(res, new MessageRes<UploadResult>());
            CompletedHandler.Invoke(Tag, messageRes.data.url);
        }
        catch (Exception ex)
        {
            MessageUtils.ShowNetBox(ex.Message, "错误");
        }
    }
}

[DataContract]
public class UploadResult
{
    [DataMember(Name = "name")]
    public string name;

    [DataMember(Name = "sizeStr")]
    public string sizeStr;

    [DataMember(Name = "url")]
    public string url;
}
