/*
 * Runs the account calls of the API library against the local cloud server that the shared
 * CloudFixture starts: logon, session renewal, device verification, sign-up, password change,
 * balance, update info and mail. Most tests begin with NewUser, which leaves that account's
 * session and credentials in the WellaNoSystem singleton, then send requests through
 * CloudFixture.Call, which blocks until the request's callback fires. Some tests write or read
 * files under the server's root directly, to set up data or to check what the server stored. All
 * tests share one server and one singleton, so they depend on running one at a time.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TALRORO.APILibrary.API;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using Xunit;

namespace TALRORO.Tests
{
    /// <summary>
    /// Every class in the Cloud collection gets the same CloudFixture instance, so accounts, files
    /// and WellaNoSystem state carry over from one test to the next.
    /// </summary>
    [Collection("Cloud")]
    public class AccountTests
    {
        private readonly CloudFixture cloud;

        public AccountTests(CloudFixture cloud)
        {
            this.cloud = cloud;
        }

        [Fact]
        public void LogOnSetsTheSessionAndAWrongPasswordGivesTheServersText()
        {
            string user = cloud.NewUser();
            // NewUser has already logged on, so a session id must be set.
            Assert.False(string.IsNullOrEmpty(WellaNoSystem.Instance.SessionID));

            // For a wrong password the test expects status 2, with the server's own message passed
            // through in Description.
            FuncResult<bool> wrong = CloudFixture.Call(new APILogon(user, "wrong", false));
            Assert.False(wrong.Result);
            Assert.Equal(2, wrong.status);
            Assert.Equal("Invalid username or password.", wrong.Description);
        }

        [Fact]
        public void AnEndedSessionIsRenewedByLoggingOnAgain()
        {
            cloud.NewUser();
            string ended = WellaNoSystem.Instance.SessionID;
            // Logging off directly on the server ends the session that the client still holds, and
            // the client is not told.
            cloud.Get("/api/secure/apilogon.aspx?sesID=" + ended + "&logoff=true");

            // Customer is still set from NewUser, so the test expects the client to log on again
            // and succeed; the changed SessionID shows the ended session was replaced.
            FuncResult<AccountBalance> balance = CloudFixture.Call(new APIGetAccountBalance(false));
            Assert.True(balance.Result);
            Assert.NotEqual(ended, WellaNoSystem.Instance.SessionID);

            // With Customer cleared there are no credentials to log on again, so after the second
            // logoff the call is expected to end with status 1.
            WellaNoSystem.Instance.Customer = null;
            cloud.Get("/api/secure/apilogon.aspx?sesID=" + WellaNoSystem.Instance.SessionID + "&logoff=true");
            FuncResult<AccountBalance> noSession = CloudFixture.Call(new APIGetAccountBalance(false));
            Assert.False(noSession.Result);
            Assert.Equal(1, noSession.status);
        }

        [Fact]
        public void ASessionRefusedAgainAfterLoggingOnIsSentOnceMore()
        {
            // A service that takes every logon and then refuses every session.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the OS choose a free port; the probe is stopped at once so HttpListener
            // can take that port.
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            HttpListener refusing = new HttpListener();
            refusing.Prefixes.Add("http://127.0.0.1:" + port + "/");
            refusing.Start();
            int logons = 0, calls = 0;
            Thread serve = new Thread(() =>
            {
                while (refusing.IsListening)
                {
                    HttpListenerContext ctx;
                    // Stopping the listener makes GetContext throw HttpListenerException, which
                    // ends the serving thread.
                    try { ctx = refusing.GetContext(); } catch (HttpListenerException) { return; }
                    // Requests are told apart by path alone: the logon path gets success with
                    // session s1, and every other path gets status 1, a refused session.
                    bool logon = ctx.Request.Url.AbsolutePath == APIURLsPool.API_Logon;
                    if (logon) logons++; else calls++;
                    byte[] reply = Encoding.UTF8.GetBytes(logon ? "<p>RETURN_STATUS=0</p><p>RETURN_SESSIONID=s1</p>" : "<p>RETURN_STATUS=1</p>");
                    ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                    ctx.Response.Close();
                }
            });
            serve.Start();
            // The finally block restores the fixture's URL so later tests talk to the cloud server
            // again.
            Singleton<AppConfig>.Instance.SetValue("APIHost", "http://127.0.0.1:" + port);
            try
            {
                WellaNoSystem.Instance.Customer = new Customers { Username = "someone", Password = "pw" };
                FuncResult<AccountBalance> balance = CloudFixture.Call(new APIGetAccountBalance(false));
                // Expected trace: the first call is refused, one logon follows, the retry is
                // refused as well, and the client stops with status 1 rather than logging on
                // again, giving 1 logon and 2 calls.
                Assert.Equal(1, balance.status);
                Assert.Equal(1, logons);
                Assert.Equal(2, calls);
            }
            finally
            {
                Singleton<AppConfig>.Instance.SetValue("APIHost", cloud.BaseUrl);
                refusing.Stop();
            }
        }

        [Fact]
        public void TheDevicePageVerifiesTheDevice()
        {
            cloud.NewUser();
            string session = WellaNoSystem.Instance.SessionID;
            // Before the device page is visited, verification is expected to give status 2 and the
            // server's text.
            FuncResult<bool> before = CloudFixture.Call(new APIVerifyDevice(session, "device-1"));
            Assert.Equal(2, before.status);
            Assert.Equal("This device has not been verified yet.", before.Description);

            // Requesting the two-factor page with this session and device id is what marks
            // device-1 as verified.
            cloud.Get("/secure/mobiletfactorauthentication.aspx?sesID=" + session + "&DeviceID=device-1&DeviceName=pc&ClientType=WindowsDoNet&UserAgent=x");
            FuncResult<bool> after = CloudFixture.Call(new APIVerifyDevice(session, "device-1"));
            Assert.True(after.Result);
            // An empty device id is expected to give status 3, a different code from an unverified
            // device.
            Assert.Equal(3, CloudFixture.Call(new APIVerifyDevice(session, "")).status);
        }

        [Fact]
        public void SignUpAddsTheAccountOnce()
        {
            FuncResult<bool> first = CloudFixture.Call(new APISignup("newcomer", "pw", "newcomer@example.com", "", ""));
            Assert.True(first.Result);
            Assert.Equal("NoNeedConfirm", first.Description);
            // The account is expected as one tab-separated line of username, password and email in
            // accounts.txt under the server root.
            Assert.Contains("newcomer\tpw\tnewcomer@example.com", File.ReadAllText(Path.Combine(cloud.Server.Root, "accounts.txt")));

            // Signing up the same username twice must fail, with the server's text in Description.
            FuncResult<bool> again = CloudFixture.Call(new APISignup("newcomer", "pw", "newcomer@example.com", "", ""));
            Assert.False(again.Result);
            Assert.Equal("The username newcomer is already taken.", again.Description);
        }

        [Fact]
        public void AChangedPasswordReplacesTheOldOne()
        {
            string user = cloud.NewUser("old");
            // Only the candidate password is passed, so the comparison is against the account that
            // is currently logged on.
            Assert.True(CloudFixture.Call(new API_ComparePassword("old")).Result);
            Assert.False(CloudFixture.Call(new API_ComparePassword("other")).Result);

            Customers customer = new Customers { Username = user, Password = "old", EmailAddress = user + "@example.com" };
            WellaNoSystem.Instance.Customer = customer;
            // The call is expected to update the Customers object passed in as well as the server,
            // which the next assert checks.
            Assert.True(CloudFixture.Call(new APIChangePassword("new", customer)).Result);
            Assert.Equal("new", customer.Password);
            Assert.False(CloudFixture.Call(new APILogon(user, "old", false)).Result);
            Assert.True(CloudFixture.Call(new APILogon(user, "new", false)).Result);
        }

        [Fact]
        public void TheBalanceCountsTheStoredBytesOfAnUnpaidAccount()
        {
            string user = cloud.NewUser();
            // UserFile gives the disk path where the server keeps this user's file; its directory
            // has to exist before the bytes are written.
            Directory.CreateDirectory(Path.GetDirectoryName(cloud.UserFile(user, "/a/b.bin")));
            File.WriteAllBytes(cloud.UserFile(user, "/a/b.bin"), new byte[1500]);

            AccountBalance balance = CloudFixture.Call(new APIGetAccountBalance(true)).ObjValue;
            // The 1500 bytes written straight to disk appear as FileSpaceUsed, so usage is counted
            // from the stored files; the expected quota is 5 × 1024³ = 5368709120 bytes.
            Assert.Equal(1500, balance.FileSpaceUsed);
            Assert.Equal(5L * 1024 * 1024 * 1024, balance.Maxspace);
            Assert.Equal(0, balance.CashBalance);
        }

        [Fact]
        public void UpdateAndMailComeFromTheStandInsData()
        {
            cloud.NewUser();
            // update.txt under the root holds key=value lines, and the version and download URL
            // asked for afterwards must match them.
            File.WriteAllText(Path.Combine(cloud.Server.Root, "update.txt"), "version=2.5.0.1\ndownloadurl=http://127.0.0.1/setup.msi\n");
            FuncResult<APILibrary.MOD.WebDAVUpdateModel> update = CloudFixture.Call(new API_UpdateWebDAV("stable"));
            Assert.Equal("2.5.0.1", update.ObjValue.Version);
            Assert.Equal("http://127.0.0.1/setup.msi", update.ObjValue.DownloadUrl);

            // The ampersand in the subject and the newline in the body check that both survive the
            // request; each message becomes a file in outbox.
            Assert.True(CloudFixture.Call(new APISendEmail("support@example.com", "Logs & more", "line 1\nline 2", "webdav", "true")).Result);
            // Earlier tests may have left other messages in outbox, so the one with this subject
            // is picked out.
            string mail = Directory.GetFiles(Path.Combine(cloud.Server.Root, "outbox")).Select(File.ReadAllText).Last(m => m.Contains("Logs & more"));
            Assert.Contains("To: support@example.com", mail);
            Assert.Contains("line 1\nline 2", mail);
        }
    }
}
