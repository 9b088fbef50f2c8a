/*
 * Starts a local cloud server on a free loopback port with its data in a new temp folder, points
 * the client's config file at it and starts the app singleton. Tests then use Call to send an API
 * request and wait for its callback, Get for raw HTTP requests, NewUser to create and log on an
 * account, and UserFile to reach the files stored for a user. Dispose stops the server and deletes
 * the folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TALRORO.APILibrary.API;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.Stubs.CloudServer;
using TALRORO.WindowsPhoneDataEntities.MOD;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TALRORO.Tests
{
    /// <summary>
    /// The stand-in cloud service on a free loopback port, with FileStream.ini's APIHost pointing
    /// the client at it.
    /// </summary>
    public class CloudFixture : IDisposable
    {
        public CloudServer Server;
        public string Dir;
        public string BaseUrl;
        /// <summary>
        /// Numbers the accounts NewUser creates; Interlocked keeps each number unique even across
        /// threads.
        /// </summary>
        private int users;

        public CloudFixture()
        {
            Dir = Path.Combine(Path.GetTempPath(), "talroro-tests-" + Guid.NewGuid().ToString("N"));
            // Port 0 lets the OS choose a free port, which is released again so the server can
            // bind to it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new CloudServer(port, Path.Combine(Dir, "cloud"));
            Server.Start();
            BaseUrl = "http://127.0.0.1:" + port;
            // The config file lives in the temp folder, and its APIHost carries the server's base
            // URL to the client.
            Singleton<AppConfig>.Instance.SetAppConfigFile(Path.Combine(Dir, "FileStream.ini"));
            Singleton<AppConfig>.Instance.SetValue("APIHost", BaseUrl);
            WellaNoSystem.Instance.StartApp("", "www.cloudservice.example", "YOUR_CLIENT_ID", "10", false, true);
        }

        public static FuncResult<T> Call<T>(APIBase<T> api)
        {
            FuncResult<T> result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // The callback may run on another thread: the event hands the result back, and after
            // 60 seconds without it the test fails with "no callback" rather than hanging.
            api.ActionCallback = r => { result = r; done.Set(); };
            api.SendRequestToServer();
            Assert.True(done.WaitOne(60000), "no callback");
            return result;
        }

        public string Get(string pathAndQuery)
        {
            using (WebClient client = new WebClient())
                return client.DownloadString(BaseUrl + pathAndQuery);
        }

        /// <summary>
        /// Signs up a new account and logs on with it, as the service does.
        /// </summary>
        public string NewUser(string password = "secret")
        {
            string username = "user" + Interlocked.Increment(ref users);
            Assert.True(Call(new APISignup(username, password, username + "@example.com", "", "")).Result);
            // Customer is set before the logon, so later calls have credentials for logging on
            // again when a session ends.
            WellaNoSystem.Instance.Customer = new Customers { Username = username, Password = password };
            Assert.True(Call(new APILogon(username, password, false)).Result);
            return username;
        }

        public string UserFile(string username, string cloudPath)
        {
            // cloudPath starts with a separator, so it is appended as text rather than through
            // Path.Combine, which would treat it as rooted; user3 and "/a/b.bin" give
            // Root/files/user3 followed by the converted path.
            return Path.Combine(Server.Root, "files", username) + cloudPath.Replace('/', Path.DirectorySeparatorChar);
        }

        public void Dispose()
        {
            Server.Stop();
            // Errors while deleting are ignored, so a file still in use does not fail the run.
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    /// <summary>
    /// The name ties test classes to this fixture: xUnit makes one CloudFixture for the whole Cloud
    /// collection and disposes it after the last test.
    /// </summary>
    [CollectionDefinition("Cloud")]
    public class CloudCollection : ICollectionFixture<CloudFixture>
    {
    }
}
