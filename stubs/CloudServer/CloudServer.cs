// Stand-in for the cloud storage service that the client talks to; the real service can't be had
// here. It does the real work from its own data under Root: accounts in accounts.txt (sign-up adds
// to it), sessions in memory (log off ends one), each user's files and folders under files/<user>,
// parts of uploads under pending/, sent mail in outbox/, the newest client version in update.txt.
// It is a sign-in and billing stand-in too: camera licences are always refused, and every account
// is an unpaid free plan.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace TALRORO.Stubs.CloudServer
{
    public class CloudServer
    {
        private const long Quota = 5L * 1024 * 1024 * 1024;
        private const long MaxDownloadBytes = 10L * 1024 * 1024 * 1024;
        private const string DateFormat = "MM/dd/yyyy HH:mm:ss.fffffff";

        private class Account
        {
            public string Username, Password, Email, FirstName, LastName;
            public long CustomerID, DownloadedBytes;
            public HashSet<string> Devices = new HashSet<string>();
        }

        private class PendingUpload
        {
            public string DataFile;
            public long FileSize;
            public List<long[]> Ranges = new List<long[]>();
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        private readonly Dictionary<string, PendingUpload> pending = new Dictionary<string, PendingUpload>();
        private readonly object dataLock = new object();
        private int mailCount;

        public string Root { get; private set; }
        public int Port { get; private set; }

        public CloudServer(int port, string root)
        {
            Port = port;
            Root = Path.GetFullPath(root);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            Directory.CreateDirectory(Path.Combine(Root, "files"));
            Directory.CreateDirectory(Path.Combine(Root, "pending"));
            Directory.CreateDirectory(Path.Combine(Root, "outbox"));
            string updateFile = Path.Combine(Root, "update.txt");
            if (!File.Exists(updateFile))
                File.WriteAllText(updateFile, "version=1.0.0.0\ndownloadurl=http://127.0.0.1:" + Port + "/download/MapDrive.msi\n");
            LoadAccounts();
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try
                    {
                        ctx = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        #region accounts and sessions
        private string AccountsFile
        {
            get { return Path.Combine(Root, "accounts.txt"); }
        }

        private void LoadAccounts()
        {
            if (!File.Exists(AccountsFile))
                return;
            foreach (string line in File.ReadAllLines(AccountsFile))
            {
                string[] f = line.Split('\t');
                if (f.Length < 8)
                    continue;
                Account a = new Account { Username = f[0], Password = f[1], Email = f[2], FirstName = f[3], LastName = f[4] };
                a.CustomerID = long.Parse(f[5]);
                a.DownloadedBytes = long.Parse(f[6]);
                a.Devices.UnionWith(f[7].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                accounts[a.Username] = a;
            }
        }

        private void SaveAccounts()
        {
            File.WriteAllLines(AccountsFile, accounts.Values.Select(a => string.Join("\t", a.Username, a.Password, a.Email,
                a.FirstName, a.LastName, a.CustomerID, a.DownloadedBytes, string.Join(",", a.Devices))));
        }

        private Account SessionAccount(Dictionary<string, string> q, string key = "sesID")
        {
            string sessionID = Get(q, key), username;
            lock (dataLock)
            {
                if (sessionID.Length == 0 || !sessions.TryGetValue(sessionID, out username))
                    return null;
                return accounts[username];
            }
        }
        #endregion

        #region request and reply
        private static Dictionary<string, string> ParseForm(string text)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in text.TrimStart('?').Split('&'))
            {
                int index = pair.IndexOf('=');
                if (index <= 0)
                    continue;
                string key = Uri.UnescapeDataString(pair.Substring(0, index).Replace('+', ' ')).Trim();
                if (!values.ContainsKey(key))
                    values[key] = Uri.UnescapeDataString(pair.Substring(index + 1).Replace('+', ' '));
            }
            return values;
        }

        private static string Get(Dictionary<string, string> q, string key)
        {
            string value;
            return q.TryGetValue(key, out value) ? value : "";
        }

        private static bool Is(Dictionary<string, string> q, string key, string value)
        {
            return string.Equals(Get(q, key), value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replies &lt;p&gt;RETURN_KEY=value&lt;/p&gt; lines from key, value pairs.
        /// </summary>
        private static void Reply(HttpListenerContext ctx, params object[] pairs)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                sb.Append("<p>RETURN_").Append(pairs[i]).Append('=').Append(pairs[i + 1]).Append("</p>\n");
            Send(ctx, sb.ToString(), "text/html");
        }

        private static void Status(HttpListenerContext ctx, int status, string descr)
        {
            Reply(ctx, "STATUS", status, "STATUSDESCR", descr);
        }

        private static void NoSession(HttpListenerContext ctx)
        {
            Status(ctx, 1, "Your session has expired, please log on again.");
        }

        private static void Send(HttpListenerContext ctx, string text, string contentType)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            ctx.Response.ContentType = contentType + "; charset=utf-8";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        private void Serve(HttpListenerContext ctx)
        {
            try
            {
                string rawUrl = ctx.Request.RawUrl;
                Dictionary<string, string> q = ParseForm(rawUrl.IndexOf('?') < 0 ? "" : rawUrl.Substring(rawUrl.IndexOf('?') + 1));
                byte[] body = new byte[0];
                if (ctx.Request.HasEntityBody)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        ctx.Request.InputStream.CopyTo(ms);
                        body = ms.ToArray();
                    }
                    if ((ctx.Request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded"))
                        foreach (KeyValuePair<string, string> kv in ParseForm(Encoding.UTF8.GetString(body)))
                            q[kv.Key] = kv.Value;
                }
                Route(ctx, ctx.Request.Url.AbsolutePath.ToLowerInvariant(), q, body);
            }
            catch (Exception ex)
            {
                try
                {
                    Status(ctx, 99, ex.Message);
                }
                catch
                {
                }
            }
        }

        private void Route(HttpListenerContext ctx, string path, Dictionary<string, string> q, byte[] body)
        {
            switch (path)
            {
                case "/api/secure/apilogon.aspx": Logon(ctx, q); return;
                case "/api/secure/customerinfo.aspx": CustomerInfo(ctx, q); return;
                case "/api/signup.aspx": Signup(ctx, q); return;
                case "/api/secure/createnewuser.aspx": ChangePassword(ctx, q); return;
                case "/api/secure/comparepassword.aspx": ComparePassword(ctx, q); return;
                case "/api/secure/verifydevice.aspx": VerifyDevice(ctx, q); return;
                case "/secure/mobiletfactorauthentication.aspx": DevicePage(ctx, q); return;
                case "/secure/forgotpassword.aspx": ForgotPassword(ctx, q); return;
                case "/secure/software-signin.aspx": SingleSignOn(ctx, q); return;
                case "/secure/autologon.aspx": Billing(ctx, q); return;
                case "/api/secure/getaccountbalance.aspx": AccountBalance(ctx, q); return;
                case "/api/secure/sendemail.aspx": SendEmail(ctx, q); return;
                case "/api/mapdrive/update.aspx": UpdateInfo(ctx, q); return;
                case "/api/getresellerinfo.aspx": ResellerInfo(ctx); return;
                case "/api/mapdrive/getwebdav.aspx": WebDAVAddress(ctx, q); return;
                case "/api/mapdrive/settings.aspx": MapDriveSettings(ctx, q); return;
                case "/api/file/getfilefolderlist.aspx": FolderList(ctx, q); return;
                case "/api/file/getfiledetail.aspx": Detail(ctx, q, false); return;
                case "/api/file/getfolderdetail.aspx": Detail(ctx, q, true); return;
                case "/api/file/download.aspx": Download(ctx, q); return;
                case "/api/file/upload.aspx": Upload(ctx, q, body); return;
                case "/api/file/delete.aspx": Delete(ctx, q); return;
                case "/api/file/neweditfile.aspx": Rename(ctx, q); return;
                case "/api/file/neweditfolder.aspx": CreateFolder(ctx, q); return;
                case "/api/file/copy.aspx": Copy(ctx, q); return;
                case "/api/camera/addlicense.aspx": AddLicense(ctx, q); return;
                case "/api/camera/allocatelicense.aspx": AllocateLicense(ctx, q); return;
                case "/api/camera/getaccountcamerasettings.aspx": CameraSettings(ctx, q); return;
                case "/api/camera/getcameraproperty.aspx": CameraProperty(ctx, q); return;
            }
            ctx.Response.StatusCode = 404;
            Send(ctx, "Not found", "text/plain");
        }
        #endregion

        #region account calls
        private void Logon(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            if (Is(q, "logoff", "true"))
            {
                lock (dataLock)
                    sessions.Remove(Get(q, "sesID"));
                Reply(ctx, "STATUS", 0);
                return;
            }
            Account a;
            string deviceID = Get(q, "DeviceID"), sessionID = Guid.NewGuid().ToString("N");
            lock (dataLock)
            {
                if (!accounts.TryGetValue(Get(q, "username"), out a) || a.Password != Get(q, "password"))
                {
                    Status(ctx, 2, "Invalid username or password.");
                    return;
                }
                sessions[sessionID] = a.Username;
            }
            int status = deviceID.Length > 0 && !a.Devices.Contains(deviceID) ? 69 : 0;
            Reply(ctx, "STATUS", status, "SESSIONID", sessionID, "CUSTOMERID", a.CustomerID, "USERNAME", a.Username,
                "USERTYPE", "Free", "FIRSTNAME", a.FirstName, "LASTNAME", a.LastName, "EMAIL", a.Email);
        }

        private void CustomerInfo(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            Account a = SessionAccount(q);
            if (a == null) { NoSession(ctx); return; }
            Reply(ctx, "STATUS", 0, "CUSTOMERID", a.CustomerID, "USERNAME", a.Username, "PASSWORD", a.Password, "USERTYPE", "Free",
                "EMAIL", a.Email, "FIRSTNAME", a.FirstName, "LASTNAME", a.LastName);
        }

        private void Signup(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            string username = Get(q, "username").Trim();
            if (username.Length == 0 || Get(q, "password").Length == 0 || Get(q, "email").Length == 0)
            {
                Status(ctx, 3, "Username, password and email are required.");
                return;
            }
            lock (dataLock)
            {
                if (accounts.ContainsKey(username))
                {
                    Status(ctx, 2, "The username " + username + " is already taken.");
                    return;
                }
                accounts[username] = new Account
                {
                    Username = username, Password = Get(q, "password"), Email = Get(q, "email"),
                    FirstName = Get(q, "firstname"), LastName = Get(q, "lastname"),
                    CustomerID = accounts.Count == 0 ? 1000 : accounts.Values.Max(a => a.CustomerID) + 1
                };
                SaveAccounts();
            }
            Directory.CreateDirectory(UserDir(username));
            Reply(ctx, "STATUS", 0, "NEEDCONFIRM", "false");
        }

        private void ChangePassword(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            Account a = SessionAccount(q);
            if (a == null) { NoSession(ctx); return; }
            if (Get(q, "password").Length == 0) { Status(ctx, 3, "A password is required."); return; }
            lock (dataLock)
            {
                a.Password = Get(q, "password");
                SaveAccounts();
            }
            Reply(ctx, "STATUS", 0);
        }

        private void ComparePassword(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            Account a = SessionAccount(q);
            if (a == null) { NoSession(ctx); return; }
            if (a.Password == Get(q, "password"))
                Reply(ctx, "STATUS", 0);
            else
                Status(ctx, 2, "The password does not match.");
        }

        private void VerifyDevice(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            if (Get(q, "DeviceID").Length == 0) { Status(ctx, 3, "A device ID is required."); return; }
            Account a = SessionAccount(q, "SesID");
            if (a == null) { NoSession(ctx); return; }
            if (a.Devices.Contains(Get(q, "DeviceID")))
                Reply(ctx, "STATUS", 0);
            else
                Status(ctx, 2, "This device has not been verified yet.");
        }

        private void DevicePage(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            Account a = SessionAccount(q);
            string deviceID = Get(q, "DeviceID");
            if (a == null || deviceID.Length == 0)
            {
                Send(ctx, "<html><body>Your session has expired, please log on again.</body></html>", "text/html");
                return;
            }
            lock (dataLock)
            {
                a.Devices.Add(deviceID);
                SaveAccounts();
            }
            Send(ctx, "<html><body>The device " + WebUtility.HtmlEncode(Get(q, "DeviceName")) + " is now verified for "
                + WebUtility.HtmlEncode(a.Username) + ". You may close this window.</body></html>", "text/html");
        }

        private void ForgotPassword(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            Account a;
            lock (dataLock)
                accounts.TryGetValue(Get(q, "username"), out a);
            if (a == null)
            {
                Send(ctx, "<html><body><form>Username: <input name=\"username\"/><input type=\"submit\" value=\"Send me my password\"/></form></body></html>", "text/html");
                return;
            }
            WriteMail(a.Email, "Your password", "Hello " + a.Username + ",\n\nyour password is: " + a.Password + "\n");
            Send(ctx, "<html><body>Your password has been sent to your email address.</body></html>", "text/html");
        }

        /// <summary>
        /// The single sign-on page the app shows in its browser: a sign-in form whose success
        /// page hands "ok|user|session" to the app through window.external.notify.
        /// </summary>
        private void SingleSignOn(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            Account a;
            lock (dataLock)
                accounts.TryGetValue(Get(q, "username"), out a);
            if (a == null || a.Password != Get(q, "password"))
            {
                string error = Get(q, "username").Length > 0 ? "<p>Invalid username or password.</p>" : "";
                Send(ctx, "<html><body>" + error + "<form method=\"post\">Username: <input name=\"username\"/> Password: <input type=\"password\" name=\"password\"/>"
                    + "<input type=\"submit\" value=\"Sign in\"/></form></body></html>", "text/html");
                return;
            }
            string sessionID = Guid.NewGuid().ToString("N");
            lock (dataLock)
                sessions[sessionID] = a.Username;
            Send(ctx, "<html><body>Signed in.<script>window.external.notify('ok|" + a.Username + "|" + sessionID + "');</script></body></html>", "text/html");
        }

        /// <summary>
        /// The account pages (deposit, subscribe) are billing, which the stand-in doesn't have.
        /// </summary>
        private void Billing(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            Send(ctx, "<html><body>Payments are not available here: the account stays on the unpaid free plan.</body></html>", "text/html");
        }

        private void AccountBalance(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            Account a = SessionAccount(q);
            if (a == null) { NoSession(ctx); return; }
            Reply(ctx, "STATUS", 0, "CUSTOMERID", a.CustomerID, "MAXSPACE", Quota, "FILESPACEUSED", SpaceUsed(a.Username),
                "MAXDOWNLOADBYTES", MaxDownloadBytes, "USEDMAXDOWNLOADBYTES", a.DownloadedBytes,
                "USEDDOWNLOADBYTES", a.DownloadedBytes, "CASHBALANCE", "0.00");
        }

        private void WriteMail(string to, string subject, string body)
        {
            string name = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "_" + Interlocked.Increment(ref mailCount) + ".txt";
            File.WriteAllText(Path.Combine(Root, "outbox", name), "To: " + to + "\nSubject: " + subject + "\n\n" + body);
        }

        private void SendEmail(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            Account a = SessionAccount(q);
            if (a == null) { NoSession(ctx); return; }
            if (Get(q, "to").Length == 0) { Status(ctx, 3, "A recipient is required."); return; }
            WriteMail(Get(q, "to"), Get(q, "subject"), "From: " + a.Email + "\n\n" + Get(q, "body"));
            Reply(ctx, "STATUS", 0);
        }

        private void UpdateInfo(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            if (SessionAccount(q) == null) { NoSession(ctx); return; }
            Dictionary<string, string> update = ParseForm(string.Join("&", File.ReadAllLines(Path.Combine(Root, "update.txt"))));
            Reply(ctx, "STATUS", 0, "VERSION", Get(update, "version"), "DOWNLOADURL", Get(update, "downloadurl"));
        }

        private void ResellerInfo(HttpListenerContext ctx)
        {
            Reply(ctx, "STATUS", 0, "CURRENTVERSION", "1", "COMPANYNAME", "Stand-in", "FULLCOMPANYNAME", "Stand-in cloud service",
                "DOMAINNAME", ctx.Request.Url.Host, "WEBSITEHOST", ctx.Request.Url.Authority, "COPYRIGHT", "", "SITEID", "");
        }

        private void WebDAVAddress(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            Account a = SessionAccount(q);
            if (a == null) { NoSession(ctx); return; }
            Reply(ctx, "STATUS", 0, "WEBDAVURL", "http://" + ctx.Request.Url.Authority + "/webdav/" + Uri.EscapeDataString(a.Username));
        }

        private void MapDriveSettings(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            Account a = SessionAccount(q);
            if (a == null) { Send(ctx, "", "text/plain"); return; }
            Send(ctx, "username=" + a.Username + "\ndefaultpathstomap=\\:Z:" + a.Username + "\nmapdefaultdrivesautomatically=false\n", "text/plain");
        }
        #endregion

        #region files
        private string UserDir(string username)
        {
            return Path.Combine(Root, "files", username);
        }

        /// <summary>
        /// The local path of a cloud path ("/a/b.txt" or "\a\b.txt"), or null for a path that
        /// leaves the user's folder.
        /// </summary>
        private string Local(Account a, string cloudPath)
        {
            string[] parts = (cloudPath ?? "").Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Any(p => p == ".." || p == "."))
                return null;
            return parts.Aggregate(UserDir(a.Username), Path.Combine);
        }

        private string CloudPath(Account a, string local)
        {
            string rel = local.Substring(UserDir(a.Username).Length).Replace('\\', '/');
            return rel.Length == 0 ? "/" : rel;
        }

        private long SpaceUsed(string username)
        {
            string dir = UserDir(username);
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : 0;
        }

        /// <summary>
        /// A folder's modify time: the latest change anywhere in its subtree.
        /// </summary>
        private static DateTime Latest(string dir)
        {
            DateTime latest = Directory.GetLastWriteTimeUtc(dir);
            foreach (string entry in Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories))
            {
                DateTime t = File.GetLastWriteTimeUtc(entry);
                if (t > latest)
                    latest = t;
            }
            return latest;
        }

        private object[] Item(Account a, string local, bool isFolder)
        {
            return new object[]
            {
                "OBJTYPE", isFolder ? 0 : 1, "OBJPATH", CloudPath(a, local), "OBJNAME", isFolder && local == UserDir(a.Username) ? "" : Path.GetFileName(local),
                "OBJSIZE", isFolder ? 0 : new FileInfo(local).Length,
                "MODIFYTIME", (isFolder ? Latest(local) : File.GetLastWriteTimeUtc(local)).ToString(DateFormat, CultureInfo.InvariantCulture)
            };
        }

        private void FolderList(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            Account a = SessionAccount(q);
            if (a == null) { NoSession(ctx); return; }
            string dir = Local(a, Get(q, "folderPath"));
            if (dir == null || !Directory.Exists(dir)) { Status(ctx, 2, "The folder does not exist."); return; }
            DateTime since;
            if (DateTime.TryParseExact(Get(q, "since"), DateFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out since) && Latest(dir) <= since)
            {
                Reply(ctx, "STATUS", 0, "COUNT", 0);
                return;
            }
            int objType = Get(q, "objType") == "" ? 2 : int.Parse(Get(q, "objType"));
            SearchOption option = Is(q, "recursive", "false") ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories;
            List<object> reply = new List<object>();
            int count = 0;
            if (!Is(q, "includeFolder", "false"))
            {
                reply.AddRange(Item(a, dir, true));
                count++;
            }
            if (objType != 1)
                foreach (string sub in Directory.GetDirectories(dir, "*", option))
                {
                    reply.AddRange(Item(a, sub, true));
                    count++;
                }
            if (objType != 0)
                foreach (string file in Directory.GetFiles(dir, "*", option))
                {
                    reply.AddRange(Item(a, file, false));
                    count++;
                }
            reply.InsertRange(0, new object[] { "STATUS", 0, "COUNT", count });
            Reply(ctx, reply.ToArray());
        }

        private void Detail(HttpListenerContext ctx, Dictionary<string, string> q, bool isFolder)
        {
            Account a = SessionAccount(q);
            if (a == null) { NoSession(ctx); return; }
            string local = Local(a, Get(q, "path"));
            if (local == null || (isFolder ? !Directory.Exists(local) : !File.Exists(local)))
            {
                Status(ctx, 2, isFolder ? "The folder does not exist." : "The file does not exist.");
                return;
            }
            Reply(ctx, new object[] { "STATUS", 0 }.Concat(Item(a, local, isFolder)).ToArray());
        }

        private void Download(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            Account a = SessionAccount(q);
            if (a == null) { NoSession(ctx); return; }
            string local = Local(a, Get(q, "filePath"));
            if (local == null || !File.Exists(local)) { Status(ctx, 2, "The file does not exist."); return; }
            using (FileStream fs = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long start = Get(q, "startByte") == "" ? 0 : long.Parse(Get(q, "startByte"));
                long size = Get(q, "size") == "" ? fs.Length - start : long.Parse(Get(q, "size"));
                if (start < 0 || size < 0 || start + size > fs.Length) { Status(ctx, 5, "The range is outside the file."); return; }
                lock (dataLock)
                {
                    a.DownloadedBytes += size;
                    SaveAccounts();
                }
                ctx.Response.ContentType = "application/octet-stream";
                ctx.Response.ContentLength64 = size;
                fs.Seek(start, SeekOrigin.Begin);
                byte[] buffer = new byte[64 * 1024];
                while (size > 0)
                {
                    int n = fs.Read(buffer, 0, (int)Math.Min(buffer.Length, size));
                    if (n <= 0) break;
                    ctx.Response.OutputStream.Write(buffer, 0, n);
                    size -= n;
                }
            }
            ctx.Response.Close();
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }

        /// <summary>
        /// The text fields of a multipart body, and the bytes of its file part as "Filedata".
        /// </summary>
        private static Dictionary<string, object> ParseMultipart(string contentType, byte[] body)
        {
            Dictionary<string, object> fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            byte[] boundary = Encoding.ASCII.GetBytes("--" + contentType.Substring(contentType.IndexOf("boundary=") + 9));
            byte[] headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            int pos = IndexOf(body, boundary, 0);
            while (pos >= 0)
            {
                int headerStart = pos + boundary.Length + 2;
                int contentStart = IndexOf(body, headerEnd, headerStart);
                int next = IndexOf(body, boundary, headerStart);
                if (contentStart < 0 || next < 0)
                    break;
                string headers = Encoding.UTF8.GetString(body, headerStart, contentStart - headerStart);
                contentStart += 4;
                int contentEnd = next - 2;
                int nameStart = headers.IndexOf("name=\"") + 6;
                string name = headers.Substring(nameStart, headers.IndexOf('"', nameStart) - nameStart);
                byte[] content = new byte[Math.Max(0, contentEnd - contentStart)];
                Array.Copy(body, contentStart, content, 0, content.Length);
                fields[name] = name == "Filedata" ? (object)content : Encoding.UTF8.GetString(content);
                pos = next;
            }
            return fields;
        }

        /// <summary>
        /// Writes a part at its offset into the pending file of its path and MagicCode; the file
        /// takes its place once every byte up to fileSize is in. A part with no upload to join
        /// (offset above 0 before the first part) or past the end answers StartPosInvalid (2).
        /// </summary>
        private void Upload(HttpListenerContext ctx, Dictionary<string, string> q, byte[] body)
        {
            Account a = SessionAccount(q);
            if (a == null) { NoSession(ctx); return; }
            Dictionary<string, object> fields = ParseMultipart(ctx.Request.ContentType, body);
            string fileName = (string)fields["fileName0"];
            string target = Local(a, Get(q, "folderPath") + "/" + fileName);
            if (target == null || fileName.Length == 0) { Status(ctx, 3, "Invalid file name."); return; }
            long fileSize = long.Parse((string)fields["fileSize0"]);
            long offset = long.Parse(Get(q, "offset") == "" ? "0" : Get(q, "offset"));
            byte[] data = (byte[])fields["Filedata"];
            if (Is(q, "compressed", "true"))
                using (GZipStream gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                using (MemoryStream ms = new MemoryStream())
                {
                    gz.CopyTo(ms);
                    data = ms.ToArray();
                }
            string key = a.Username + "|" + target.ToLowerInvariant() + "|" + fields["magicCode0"];
            lock (dataLock)
            {
                PendingUpload up;
                if (!pending.TryGetValue(key, out up))
                {
                    if (offset > 0) { Status(ctx, 2, "No upload to continue at this offset."); return; }
                    if (Is(q, "overwrite", "false") && File.Exists(target)) { Status(ctx, 3, "The file already exists."); return; }
                    long existing = File.Exists(target) ? new FileInfo(target).Length : 0;
                    if (SpaceUsed(a.Username) - existing + fileSize > Quota) { Status(ctx, 10, "Not enough space."); return; }
                    up = new PendingUpload { FileSize = fileSize, DataFile = Path.Combine(Root, "pending", Guid.NewGuid().ToString("N")) };
                    File.WriteAllBytes(up.DataFile, new byte[0]);
                    pending[key] = up;
                }
                if (offset + data.Length > up.FileSize) { Status(ctx, 2, "The part does not fit in the file."); return; }
                using (FileStream fs = new FileStream(up.DataFile, FileMode.Open, FileAccess.Write))
                {
                    fs.Seek(offset, SeekOrigin.Begin);
                    fs.Write(data, 0, data.Length);
                }
                up.Ranges.Add(new[] { offset, offset + data.Length });
                long done = 0;
                foreach (long[] r in up.Ranges.OrderBy(r => r[0]))
                    if (r[0] <= done)
                        done = Math.Max(done, r[1]);
                if (done >= up.FileSize)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (File.Exists(target))
                        File.Delete(target);
                    File.Move(up.DataFile, target);
                    pending.Remove(key);
                }
                Reply(ctx, "STATUS", 0, "FILESIZE", done);
            }
        }

        private void Delete(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            Account a = SessionAccount(q);
            if (a == null) { NoSession(ctx); return; }
            string local = Local(a, Get(q, "path"));
            bool isFolder = Is(q, "isFolder", "true");
            if (local == null || local == UserDir(a.Username) || (isFolder ? !Directory.Exists(local) : !File.Exists(local)))
            {
                Status(ctx, 2, "The path does not exist.");
                return;
            }
            if (isFolder)
                Directory.Delete(local, true);
            else
                File.Delete(local);
            Reply(ctx, "STATUS", 0);
        }

        private void Rename(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            Account a = SessionAccount(q);
            if (a == null) { NoSession(ctx); return; }
            string source = Local(a, Get(q, "filePath"));
            string name = Get(q, "fileName");
            if (source == null || !File.Exists(source) || Path.GetFileName(source) != Get(q, "oldName"))
            {
                Status(ctx, 2, "The file does not exist.");
                return;
            }
            if (name.Length == 0 || name.IndexOfAny(new[] { '/', '\\' }) >= 0) { Status(ctx, 3, "Invalid file name."); return; }
            string target = Path.Combine(Path.GetDirectoryName(source), name);
            if (File.Exists(target))
            {
                if (!Is(q, "overwrite", "true")) { Status(ctx, 3, "The file already exists."); return; }
                File.Delete(target);
            }
            File.Move(source, target);
            Reply(ctx, "STATUS", 0);
        }

        private void CreateFolder(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            Account a = SessionAccount(q);
            if (a == null) { NoSession(ctx); return; }
            string parent = Local(a, Get(q, "folderPath"));
            string name = Get(q, "folderName");
            if (parent == null || !Directory.Exists(parent)) { Status(ctx, 2, "The parent folder does not exist."); return; }
            if (name.Length == 0 || name == ".." || name.IndexOfAny(new[] { '/', '\\' }) >= 0) { Status(ctx, 3, "Invalid folder name."); return; }
            string folder = Path.Combine(parent, name);
            if (Directory.Exists(folder)) { Status(ctx, 3, "The folder already exists."); return; }
            Directory.CreateDirectory(folder);
            Reply(ctx, "STATUS", 0);
        }

        private static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            foreach (string dir in Directory.GetDirectories(source))
                CopyFolder(dir, Path.Combine(target, Path.GetFileName(dir)));
        }

        private void Copy(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            Account a = SessionAccount(q);
            if (a == null) { NoSession(ctx); return; }
            string dest = Local(a, Get(q, "destFolderPath"));
            if (dest == null || !Directory.Exists(dest)) { Status(ctx, 2, "The destination folder does not exist."); return; }
            string separator = Get(q, "separator") == "" ? "|" : Get(q, "separator");
            string[] files = Get(q, "filePath").Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries).Select(p => Local(a, p)).ToArray();
            string[] folders = Get(q, "folderPath").Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries).Select(p => Local(a, p)).ToArray();
            if (files.Length + folders.Length == 0 || files.Any(f => f == null || !File.Exists(f)) || folders.Any(f => f == null || !Directory.Exists(f)))
            {
                Status(ctx, 3, "Some of the files or folders do not exist.");
                return;
            }
            if (folders.Any(f => (dest + Path.DirectorySeparatorChar).StartsWith(f + Path.DirectorySeparatorChar)))
            {
                Status(ctx, 4, "A folder can't be copied into itself.");
                return;
            }
            bool move = Is(q, "action", "move");
            long size = files.Sum(f => new FileInfo(f).Length) + folders.Sum(f => Directory.GetFiles(f, "*", SearchOption.AllDirectories).Sum(x => new FileInfo(x).Length));
            if (!move && SpaceUsed(a.Username) + size > Quota) { Status(ctx, 10, "Not enough space."); return; }
            foreach (string file in files)
            {
                string target = Path.Combine(dest, Path.GetFileName(file));
                if (move && target != file)
                {
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(file, target);
                }
                else if (!move)
                    File.Copy(file, target, true);
            }
            foreach (string folder in folders)
            {
                string target = Path.Combine(dest, Path.GetFileName(folder));
                CopyFolder(folder, target);
                if (move && target != folder)
                    Directory.Delete(folder, true);
            }
            Reply(ctx, "STATUS", 0);
        }
        #endregion

        #region camera calls: licences are purchased, so every one is refused
        private void AddLicense(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            if (SessionAccount(q) == null) { NoSession(ctx); return; }
            Status(ctx, 2, "The licence key is not valid.");
        }

        private void AllocateLicense(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            if (SessionAccount(q) == null) { NoSession(ctx); return; }
            if (Get(q, "CameraName").Length == 0) { Status(ctx, 2, "A camera name is required."); return; }
            Status(ctx, 4, "The camera could not be associated with a licence.");
        }

        private void CameraSettings(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            Account a = SessionAccount(q);
            if (a == null) { NoSession(ctx); return; }
            Reply(ctx, "STATUS", 0, "USERNAME", a.Username, "EMAIL", a.Email, "USERTYPE", "Free", "MAXINUMCAMERALICENCES", 0,
                "USEDCAMERALICENSES", 0, "RESOLUTION", "", "FREQUENCY", "", "VIDEOUPLOADFREQUENCY", "", "VIDEOCLIPDURATION", "",
                "CASHBALANCE", "0.00", "RETENTION", "", "EXPIRATIONDATE", "", "ISFREEPLAN", "true");
        }

        private void CameraProperty(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            if (SessionAccount(q) == null) { NoSession(ctx); return; }
            if (Get(q, "Camerapath").Length == 0) { Status(ctx, 2, "A camera path is required."); return; }
            Status(ctx, 4, "There is no camera at this path.");
        }
        #endregion
    }
}
