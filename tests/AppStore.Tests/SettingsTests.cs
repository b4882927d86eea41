/*
 * Checks that settings, the login cache, the download file cache and registry values persist and
 * can be read back. It also checks that temp cleaning tolerates an undeletable file and that a
 * drive root is refused as a download path. Several classes keep a loaded value in a private
 * static field, so ClearCache empties that field by reflection and the next access reloads from
 * disk.
 */
using System.IO;
using System.Reflection;
using AppStore.NetWork;
using AppStore.Utils;
using Microsoft.Win32;
using Xunit;

namespace AppStore.Tests
{
    public class SettingsTests
    {
        private static void ClearCache(System.Type type, string field)
        {
            // GetField returns null for a wrong name, so the name must match a private static
            // field or this line throws. Setting the field to null forces the next access to
            // reload.
            type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        [Fact]
        public void SettingsAreSavedAndReadBack()
        {
            SettingUtils.TheSettings.PackageDel = 2;
            SettingUtils.TheSettings.DownloadPath = "D:/Apps";
            string device = SettingUtils.TheSettings.Device;
            // Assigning the property to itself passes through its setter, which stores the changed
            // settings.
            SettingUtils.TheSettings = SettingUtils.TheSettings;

            ClearCache(typeof(SettingUtils), "theSettings");

            Assert.Equal(2, SettingUtils.TheSettings.PackageDel);
            Assert.Equal("D:/Apps", SettingUtils.TheSettings.DownloadPath);
            // Device must stay the same after the reload.
            Assert.Equal(device, SettingUtils.TheSettings.Device);
        }

        [Fact]
        public void LoginCacheIsEncodedAndReadBack()
        {
            UserUtils.SaveLogginInfoByCache(new LogginInfo { mobile = "13800000001", password = "secret", LoginSet = 2 });

            ClearCache(typeof(UserUtils), "logginInfoSet");

            Assert.Equal("13800000001", UserUtils.LogginInfoSet.info.mobile);
            Assert.Equal(2, UserUtils.LogginInfoSet.info.LoginSet);
            string saved = File.ReadAllText(Files.FILE_LOCAL_PATH + "/login");
            // The password must not appear as plain text in the saved login file.
            Assert.DoesNotContain("secret", saved);
        }

        [Fact]
        public void DownloadFileCacheSurvivesSaveAndOldFilesAreDropped()
        {
            Directory.CreateDirectory(TestEnv.Root + "/files");
            string fresh = TestEnv.Root + "/files/fresh.exe";
            string old = TestEnv.Root + "/files/old.exe";
            File.WriteAllText(fresh, "new package");
            File.WriteAllText(old, "old package");
            // The old file is dated eight days back, past the age at which DeleteTheExeFilesByTime
            // drops it. The fresh file is kept.
            File.SetLastWriteTime(old, System.DateTime.Now.AddDays(-8));

            Files.SaveTheDownloadFiles(new System.Collections.Generic.List<FileCache>
            {
                Files.GetTheFileCache(fresh, "1.0"), Files.GetTheFileCache(old, "0.9")
            });
            var read = Files.GetTheDownloadFilesFromCache();

            Assert.Equal(2, read.Count);
            // Entries come back in the order saved, and hashing the same file again gives the
            // stored Hash.
            Assert.Equal(Files.GetTheFileCache(fresh, "1.0").Hash, read[0].Hash);
            Assert.Equal("1.0", read[0].Version);

            var kept = Files.DeleteTheExeFilesByTime(read);
            Assert.Single(kept);
            Assert.False(File.Exists(old));
        }

        [Fact]
        public void ClientUpdateValuesAreSavedAndReadBack()
        {
            //第一次保存时才建 HKCU\SOFTWARE\HnAppStore
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\HnAppStore", false);

            // The key is created on this first save, and a value never saved reads as null.
            ResUtils.SaveTheAppValue("UpdateVersion", "9.9.9");

            Assert.Equal("9.9.9", ResUtils.GetTheAppValue("UpdateVersion"));
            Assert.Null(ResUtils.GetTheAppValue("UpdatePath"));
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\HnAppStore", false);
        }

        [Fact]
        public void LockedTempFileDoesNotStopTheStart()
        {
            string locked = Files.FILE_TEMP_PATH + "/locked";
            Directory.CreateDirectory(Files.FILE_TEMP_PATH);
            File.WriteAllText(locked, "");
            //root 也删不掉的文件，相当于 Windows 上被占用的文件
            System.Diagnostics.Process.Start("chattr", "+i " + locked).WaitForExit();
            try
            {
                Files.ClearTempAndLogs();
                Assert.True(File.Exists(locked));
            }
            finally
            {
                // The finally block clears the flag even when an assertion fails, so the file can
                // be removed later.
                System.Diagnostics.Process.Start("chattr", "-i " + locked).WaitForExit();
            }
        }

        [Fact]
        public void DriveRootIsNotADownloadPath()
        {
            // A non-null result from CheckDownloadPath means the path is refused.
            Assert.NotNull(Files.CheckDownloadPath(Path.GetPathRoot(TestEnv.Root)));
        }
    }
}
