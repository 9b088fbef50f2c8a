/*
 * Tests the drive-mapping client: the log-on sequence through APIUtil with device verification,
 * the host and WebDAV URLs it derives, drive-letter assignment and history parsing in the
 * settings, the saved drive list, string helpers, property access by name and the shared config
 * store. Only the first test calls the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.WindowsPhoneDataEntities.MOD;
using Xunit;

namespace TALRORO.Tests
{
    /// <summary>
    /// The app's log-on logic through APIUtil against the stand-in; the windows themselves run
    /// only on Windows.
    /// </summary>
    [Collection("Cloud")]
    public class MapDriveTests
    {
        private readonly CloudFixture cloud;

        public MapDriveTests(CloudFixture cloud)
        {
            this.cloud = cloud;
        }

        [Fact]
        public void LogOnVerifiesTheDeviceFirstAndThenOpensTheSession()
        {
            string user = cloud.NewUser("pw1");
            // A wrong password answers status 2, and an empty one gets its own message.
            AsyncResult<bool> wrong = APIUtil.Instance.Logon(user, "nope");
            Assert.False(wrong.Result);
            Assert.Equal(2, wrong.StatusCode);
            Assert.Equal("Invalid username or password.", wrong.Description);
            Assert.Equal("Username or password is required.", APIUtil.Instance.Logon(user, "").Description);

            // The right password first answers status 69, with a verification link in Description
            // that carries the session ID. APIVerifyDevice keeps answering status 2 until that
            // link is fetched, and only then does a second log-on succeed with status 0.
            AsyncResult<bool> device = APIUtil.Instance.Logon(user, "pw1");
            Assert.Equal(69, device.StatusCode);
            Assert.StartsWith(cloud.BaseUrl + "/secure/mobiletfactorauthentication.aspx?sesID=" + WebDAVSystem.Instance.SessionID, device.Description);
            Assert.Equal(2, APIUtil.Instance.APIVerifyDevice().status);
            new System.Net.WebClient().DownloadString(device.Description);
            Assert.True(APIUtil.Instance.APIVerifyDevice().Result);

            AsyncResult<bool> logon = APIUtil.Instance.Logon(user, "pw1");
            Assert.True(logon.Result);
            Assert.Equal(0, logon.StatusCode);
            Assert.Equal(user + "@example.com", WebDAVSystem.Instance.CurrentCustomer.EmailAddr);
            // After log-on, both singletons hold the same session ID.
            Assert.Equal(WebDAVSystem.Instance.SessionID, WellaNoSystem.Instance.SessionID);

            Assert.Equal("", APIUtil.Instance.GetResellerInfo(WebDAVSystem.Instance.SessionID));
            Assert.Equal(cloud.BaseUrl, APIUtil.api_host);
            Assert.Equal(cloud.BaseUrl + "/webdav/" + user, APIUtil.Instance.GetWebDAVURL(false));
            // IsTestHost turns false when APIHost is the basic host over https, and true again
            // once it points back at the base URL.
            WebDAVConfigHelper.Singleleton.SetValue("APIHost", "https://" + Config.BasicHost);
            Assert.False(Config.IsTestHost);
            WebDAVConfigHelper.Singleleton.SetValue("APIHost", cloud.BaseUrl);
            Assert.True(Config.IsTestHost);
            Assert.Equal("Z", APIUtil.Instance.GetSettings().DefaultPathsToMap[0].Drive_Letter.ToString());
            Assert.True(APIUtil.Instance.CheckPath("/"));
        }

        [Fact]
        public void DriveSettingsGiveEachPathItsOwnLetterAndKeepEveryHistoryUser()
        {
            WebDAVSettings settings = new WebDAVSettings();
            // Letters count down from Z for entries with no letter or an empty one, and a letter
            // already taken moves to the next free one: a gets Z, b gets Y, c gets X, and d, also
            // asking for X, gets W.
            settings.Parse(@"DefaultPathsToMap = \\srv\a|\\srv\b:|\\srv\c:X|\\srv\d:X");
            Assert.Equal("ZYXW", new string(settings.DefaultPathsToMap.Select(s => s.Drive_Letter).ToArray()));

            string file = WebDAVSettingsConfigHelper.InitPath().Item1;
            // The file has two MyHistory sections, each with its own mapped path. The private
            // ReadConfig is invoked directly and the file is deleted at once; every history user
            // is expected back in a comma-ended list.
            File.WriteAllText(file, "MyHistory = a\nUserPathsToMap = \\\\srv\\x:V\n\nMyHistory = b\nUserPathsToMap = \\\\srv\\y:U\n");
            typeof(WebDAVSettingsConfigHelper).GetMethod("ReadConfig", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(WebDAVSettingsConfigHelper.Instance, null);
            File.Delete(file);
            Assert.Equal("a,b,", WebDAVSettingsConfigHelper.Instance.GetValue(WebDAVSettingsConfigHelper.HISTORY));
        }

        [Fact]
        public void ASavedWebDAVDriveReadsBackAsWebDAV()
        {
            WebDAVSystem.Instance.CurrentCustomer = new Customer { CustomerID = 900001 };
            // The drive type must survive writing and reading the saved drive list, and the file
            // is removed afterwards.
            Assert.True(XMLHelper.WriteXML(new List<DirInfo> { new DirInfo { driveLetter = "W", driveName = "Work", cloudPath = "/work", driveURL = cloud.BaseUrl + "/webdav/work", driveType = DirInfo.DirType.WebDAVDrive } }));
            Assert.Equal(DirInfo.DirType.WebDAVDrive, XMLHelper.ReadXML().Single().driveType);
            File.Delete(XMLHelper.XMLDataPath());
        }

        [Fact]
        public void ListsLoseOnlyTheirOuterSeparatorsAndKeepTheirCase()
        {
            // Only the leading and trailing separators are dropped before parsing, so ,1,2, gives
            // 1 and 2.
            Assert.Equal(new long[] { 1, 2 }, StringUtil.StrToLongArray(",1,2,", ','));
            Assert.Equal(new double[] { 1.5, 2 }, StringUtil.StrToDoubleArray(",1.5,2,", ','));
            // Duplicates are matched case-sensitively, so Alice and alice both stay. The result is
            // sorted ordinally because its order is not checked, and that puts Alice first.
            string[] unique = StringUtil.RemoveDuplicateStr(new[] { "Alice", "alice", "Alice" });
            Array.Sort(unique, StringComparer.Ordinal);
            Assert.Equal(new[] { "Alice", "alice" }, unique);
        }

        [Fact]
        public void PropertiesAreReadAndSetByName()
        {
            UrlSettings settings = new UrlSettings { PortNum = "8080" };
            Assert.Equal("8080", settings.GetProperty("PortNum"));
            settings.SetProperty("FTPHosting", "ftp.example");
            Assert.Equal("ftp.example", settings.FTPHosting);
            // Setting a string property from an int must throw.
            Assert.ThrowsAny<Exception>(() => settings.SetProperty("PortNum", 5));
        }

        [Fact]
        public void TheAppAndTheServiceShareOneStoreReadAfresh()
        {
            // A value written through WebDAVConfigHelper is visible through AppConfig. An edit
            // made straight to FileStream.ini is seen on the next read, even with the key in
            // another case.
            WebDAVConfigHelper.Singleleton.SetValue("Username", "shared");
            Assert.Equal("shared", TALRORO.Common.Util.Singleton<AppConfig>.Instance.GetValue("Username"));
            string file = Path.Combine(cloud.Dir, "FileStream.ini");
            File.WriteAllText(file, File.ReadAllText(file).Replace("Username=shared", "Username=edited"));
            Assert.Equal("edited", WebDAVConfigHelper.Singleleton.GetValue("USERNAME"));
            // Encryption must round-trip and must not leave the text as it was.
            Assert.Equal("secret", StringUtil.DecryptCustomString(StringUtil.EncryptCustomString("secret")));
            Assert.NotEqual("secret", StringUtil.EncryptCustomString("secret"));
        }
    }
}
