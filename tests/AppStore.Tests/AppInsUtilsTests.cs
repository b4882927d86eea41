/*
 * Each test writes uninstall entries under the current user's Uninstall key and then checks what
 * AppInsUtils reads back from them. Install gives every entry a fresh subkey name and records it
 * in Keys, and Dispose deletes those subkeys after the test. Lookups in AppInsUtils go by
 * DisplayName, not by subkey name, so the test apps carry names that no real program uses. One
 * test sets the static AppInsUtils.TheAppInfoMaps and puts it back to null so later tests see no
 * mapping. Other tests check version comparison and the download list cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppStore.NetWork;
using AppStore.Utils;
using Microsoft.Win32;
using Xunit;

namespace AppStore.Tests
{
    /// <summary>
    /// 已安装应用：测试在 HKCU 写卸载项（Mono 的注册表模拟），结束时删除
    /// </summary>
    public class AppInsUtilsTests : IDisposable
    {
        /// <summary>
        /// The trailing backslash lets a subkey name be appended directly to form the full path.
        /// </summary>
        private const string UNINSTALL = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// Holds every subkey this instance created. xUnit builds a new instance for each test, so
        /// the list covers a single test.
        /// </summary>
        private readonly List<string> Keys = new List<string>();

        private void Install(string name, string version, string uninstall, string icon)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each entry gets its own
            // subkey and two entries can share one DisplayName without overwriting each other.
            string key = "AppStoreTest" + Guid.NewGuid().ToString("N");
            Keys.Add(key);
            using (var k = Registry.CurrentUser.CreateSubKey(UNINSTALL + key))
            {
                k.SetValue("DisplayName", name);
                k.SetValue("DisplayVersion", version);
                k.SetValue("UninstallString", uninstall);
                // With a null icon the DisplayIcon value is not written at all, which is how the
                // "no icon" entries are made.
                if (icon != null)
                {
                    k.SetValue("DisplayIcon", icon);
                }
            }
        }

        public void Dispose()
        {
            foreach (var key in Keys)
            {
                // Passing false means a subkey that is already gone does not throw, so Dispose can
                // run more than once.
                Registry.CurrentUser.DeleteSubKeyTree(UNINSTALL + key, false);
            }
        }

        [Fact]
        public void UninstallEntriesAreListedWithTheirFields()
        {
            Install("Test Editor", "2.0.1", "\"C:\\Test Editor\\uninst.exe\"", "\"C:\\Test Editor\\editor.exe\",0");
            Install("Test NoIcon", "1.0", "C:\\NoIcon\\uninst.exe", null);

            // Single also fails the test if two entries share this DisplayName.
            var app = AppInsUtils.GetTheAppsFromRes().Single(a => a.packageName == "Test Editor");
            Assert.Equal("2.0.1", app.versionNo);
            Assert.Equal("\"C:\\Test Editor\\uninst.exe\"", app.UninstallPath);
            Assert.Equal("\"C:\\Test Editor\\editor.exe\",0", app.iconPath);
            Assert.Contains(AppInsUtils.GetTheAppsFromRes(), a => a.packageName == "Test NoIcon");
            // With includeNoIco false, entries that have no DisplayIcon value are left out of the
            // list.
            Assert.DoesNotContain(AppInsUtils.GetTheAppsFromRes(includeNoIco: false), a => a.packageName == "Test NoIcon");
            Assert.True(AppInsUtils.CheckHasInstalled("Test Editor"));
            // The start-up path comes from DisplayIcon with the quotes and the ",0" icon index
            // removed: "\"C:\\Test Editor\\editor.exe\",0" gives C:\Test Editor\editor.exe.
            Assert.Equal("C:\\Test Editor\\editor.exe", AppInsUtils.GetTheStartUpPath("Test Editor"));

            // Deletes the keys mid-test so the last check sees the app as gone. Clearing Keys
            // leaves nothing for xUnit's own Dispose call to repeat.
            Dispose();
            Keys.Clear();
            Assert.False(AppInsUtils.CheckHasInstalled("Test Editor"));
        }

        [Fact]
        public void UninstallCommandsAreSplitIntoFileAndArguments()
        {
            Install("Test Quoted", "1.0", "\"C:\\Program Files\\Quoted\\uninstall.exe\" /uninstall /S", "q.exe");
            Install("Test Msi", "1.0", "MsiExec.exe /I{12345678-1234-1234-1234-123456789012}", "m.exe");
            Install("Test Bare", "1.0", "C:\\Bare\\unins000.exe", "b.exe");
            Install("Test Nsis", "1.0", "C:\\Program Files (x86)\\Nsis\\uninst.exe /S", "n.exe");

            // For a quoted command, the file is the text inside the quotes and the arguments are
            // the rest after the following space.
            Assert.Equal(new[] { "C:\\Program Files\\Quoted\\uninstall.exe", "/uninstall /S" }, AppInsUtils.GetTheUninstallPath("Test Quoted"));
            Assert.Equal(new[] { "MsiExec.exe", "/I{12345678-1234-1234-1234-123456789012}" }, AppInsUtils.GetTheUninstallPath("Test Msi"));
            Assert.Equal(new[] { "C:\\Bare\\unins000.exe", null }, AppInsUtils.GetTheUninstallPath("Test Bare"));
            // Here the unquoted path contains spaces, yet it is cut after ".exe" rather than at
            // the first space. A command with no arguments (Test Bare) gives null, not an empty
            // string, as the second element.
            Assert.Equal(new[] { "C:\\Program Files (x86)\\Nsis\\uninst.exe", "/S" }, AppInsUtils.GetTheUninstallPath("Test Nsis"));
            // A name with no matching entry gives null instead of an array.
            Assert.Null(AppInsUtils.GetTheUninstallPath("Test Missing"));
        }

        [Fact]
        public void StoreNameFindsTheAppThroughTheNameMapping()
        {
            Install("Test Local Name", "1.0", "\"C:\\Local\\uninst.exe\"", "\"C:\\Local\\local.exe\",0");
            // Maps a store packageName to the local DisplayName, so a lookup by "Test Store Name"
            // finds the "Test Local Name" entry.
            AppInsUtils.TheAppInfoMaps = new List<AppInfoMap> { new AppInfoMap { localName = "Test Local Name", packageName = "Test Store Name" } };

            Assert.Equal(new[] { "C:\\Local\\uninst.exe", null }, AppInsUtils.GetTheUninstallPath("Test Store Name"));
            Assert.Equal("C:\\Local\\local.exe", AppInsUtils.GetTheStartUpPath("Test Store Name"));
            Assert.Null(AppInsUtils.GetTheUninstallPath("Test Other Name"));
            // The map is static, so it is reset to keep it out of other tests.
            AppInsUtils.TheAppInfoMaps = null;
        }

        [Fact]
        public void VersionComparisonWithUnequalLengths()
        {
            // Returns true when the first version is the same as or newer than the second. Missing
            // parts count as equal ("1.2" vs "1.2.0"), and parts compare as numbers, so 10 beats
            // 9.
            Assert.True(AppInsUtils.CheckVersionNew("1.2", "1.2.0"));
            Assert.False(AppInsUtils.CheckVersionNew("1.2", "1.2.1"));
            Assert.True(AppInsUtils.CheckVersionNew("10.0", "9.9.9"));
            Assert.False(AppInsUtils.CheckVersionNew(null, "1.0"));
        }

        [Fact]
        public void AppHasDataMarksNewerCatalogVersionAsUpdate()
        {
            Install("Demo Player", "3.0", "\"C:\\Demo\\uninst.exe\"", "p.exe");

            // Compares installed versions with the catalog from TestEnv.Server, where Demo Player
            // is 3.4.1, so an installed 3.0 is flagged with updateFlg 1.
            var data = AppInsUtils.GetTheAppHasData(useCache: true);

            Assert.True(data.fromServer);
            Assert.Equal(1, data.myApps.Single(a => a.appName == "Demo Player").updateFlg);
            // The count covers every installed app that is behind the catalog, so only a lower
            // bound is checked.
            Assert.True(data.needUpCount >= 1);

            //安装了新版本后缓存不再用
            Dispose();
            // After the same app is reinstalled at the catalog version, the call with useCache
            // true must reflect the new registry data and report no update.
            Install("Demo Player", "3.4.1", "\"C:\\Demo\\uninst.exe\"", "p.exe");
            Assert.Equal(0, AppInsUtils.GetTheAppHasData(useCache: true).myApps.Single(a => a.appName == "Demo Player").updateFlg);
        }

        [Fact]
        public void DownloadListSurvivesSaveAndRead()
        {
            // Saves the list and reads it back, checking that state, progress, path and size all
            // survive the round trip.
            AppInsUtils.SaveTheDownloadApps(new List<AppInfo>
            {
                new AppInfo { appId = 2, appName = "Demo Player", State = 2, upPercent = 40, DownLoadPath = "D:/down/app2.cmd", RealSize = 1234 }
            });

            var app = AppInsUtils.GetTheDownloadAppsFromCache().Single();

            Assert.Equal("Demo Player", app.appName);
            Assert.Equal(2, app.State);
            Assert.Equal(40, app.upPercent);
            Assert.Equal("D:/down/app2.cmd", app.DownLoadPath);
            Assert.Equal(1234, app.RealSize);
        }
    }
}
