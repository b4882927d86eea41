/*
 * Calls the client network classes Apps, UserNet and UploadNet against the local server that
 * TestEnv starts with catalog.json. The server keeps SMS codes and received feedback in its
 * SmsCodes and Feedbacks members, so tests read those to finish login flows and to check what
 * arrived.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using AppStore.NetWork;
using AppStore.Utils;
using Xunit;

namespace AppStore.Tests
{
    /// <summary>
    /// 客户端网络层经由服务器替身
    /// </summary>
    public class NetworkTests
    {
        [Fact]
        public void StoreSearchDetailAndDownloadInfo()
        {
            var found = Apps.SearchAppBy("Demo");
            // The catalog holds three apps with "Demo" in their names.
            Assert.Equal(3, found.Count);
            Assert.All(found, app => Assert.Contains("Demo", app.appName));

            var detail = Apps.GetTheAppDetail(2);
            Assert.Equal("Demo Player", detail.appName);
            Assert.Equal("3.4.1", detail.versionNo);

            var down = Apps.GetTheAppDownInfo(2);
            // The download URL ends in the package's file name.
            Assert.EndsWith("/" + down.fileName, down.downloadUrl);
        }

        [Fact]
        public void MyAppsMarksNewerStoreVersionsAsUpdates()
        {
            // Matches installed entries to store apps by name. "Not In Store" gets no entry, which
            // leaves two apps. "Demo Zip (x64)" is matched as "Demo Zip". Only Demo Player, at 3.0
            // against the store's 3.4.1, needs an update.
            var has = Apps.GetTheAppsByHas(new List<AppInfoRes>
            {
                new AppInfoRes { packageName = "Demo Player", versionNo = "3.0" },
                new AppInfoRes { packageName = "Demo Zip (x64)", versionNo = "10.2" },
                new AppInfoRes { packageName = "Not In Store", versionNo = "1.0" }
            });

            Assert.Equal(2, has.myApps.Count);
            Assert.Equal(1, has.needUpCount);
            Assert.Equal(1, has.myApps.Find(a => a.appName == "Demo Player").updateFlg);
            Assert.Equal(0, has.myApps.Find(a => a.appName == "Demo Zip").updateFlg);
        }

        [Fact]
        public void CheckUpgradeOnlyAnswersANewerClient()
        {
            // An older client version gets the newer release. A client already at 1.1.0 gets null.
            var update = Apps.CheckUpgrade("", "1.0.0", false);
            Assert.Equal("1.1.0", update.versionName);
            Assert.False(string.IsNullOrEmpty(update.downloadUrl));

            Assert.Null(Apps.CheckUpgrade("", "1.1.0", false));
        }

        [Fact]
        public void CodeLoginAfterSendSms()
        {
            Assert.NotNull(UserNet.SendSms("13900000001", 0));
            // The code comes from the server's SmsCodes record for this number, as sent by
            // SendSms.
            var user = UserNet.LoginByCode("13900000001", TestEnv.Server.SmsCodes["13900000001"], true);

            Assert.Equal("13900000001", user.mobile);
            Assert.False(string.IsNullOrEmpty(user.userToken));
        }

        [Fact]
        public void PasswordLoginAndWrongPassword()
        {
            UserNet.SendSms("13900000002", 0);
            // Registration needs a code, so SendSms runs first.
            Assert.NotNull(UserNet.Register("13900000002", TestEnv.Server.SmsCodes["13900000002"], "pass1234"));

            Assert.Equal("13900000002", UserNet.LoginByPassword("13900000002", "pass1234", false).mobile);
            // A wrong password gives null rather than an exception.
            Assert.Null(UserNet.LoginByPassword("13900000002", "wrong", false));
        }

        [Fact]
        public void UploadedHeadImageComesBackAtItsUrl()
        {
            string file = Path.Combine(TestEnv.Root, "head.png");
            File.WriteAllBytes(file, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x00, 0x0D, 0x0A, 0xFF });
            string url = null;
            var done = new ManualResetEvent(false);

            // The callback receives the URL of the uploaded file. Downloading from it must return
            // the same bytes.
            new UploadNet("head", (tag, u) => { url = u; done.Set(); }).Upload(file, "", "png");

            Assert.True(done.WaitOne(10000));
            Assert.Equal(File.ReadAllBytes(file), new WebClient().DownloadData(url));
        }

        [Fact]
        public void FeedbackIsReadBackByTheServer()
        {
            string text = "下载完成后没有自动安装";
            // Both values are AES-encrypted on the client. The server's Feedbacks entry holds them
            // as plain text, with the text first and the mobile second.
            Assert.NotNull(UserNet.FeedbackEnc(Strings.AESEncryptedString(text), Strings.AESEncryptedString("13900000003")));

            Assert.Contains(TestEnv.Server.Feedbacks, f => f[0] == text && f[1] == "13900000003");
        }
    }
}
