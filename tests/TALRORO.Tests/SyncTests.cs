/*
 * Tests sync tasks against the cloud: a download task that mirrors a cloud folder, an upload task
 * that sends local files and renames, and the tail merge that appends a downloaded diff to the
 * cached copy. Task puts the settings into the shared config and loads them into a MonitorTask,
 * and WaitFor polls the result on disk. Downloaded reads the account's used download bytes, so a
 * test can tell how much a resync fetched.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using TALRORO.APILibrary.API;
using TALRORO.Common.Util;
using TALRORO.FileStreamCore.File;
using TALRORO.FileStreamCore.Monitor;
using TALRORO.WindowsPhoneDataEntities.MOD;
using Xunit;

namespace TALRORO.Tests
{
    [Collection("Cloud")]
    public class SyncTests
    {
        private readonly CloudFixture cloud;

        public SyncTests(CloudFixture cloud)
        {
            this.cloud = cloud;
        }

        /// <summary>
        /// Mono's watcher reports a local rename as a delete and a create, and the engine sends a
        /// delete after 30 s, so a wait lasts longer than that.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms and fails the test once 60 s pass without the condition holding.
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Writes the task into FileStream.ini as the app does, and reads it back as the service.
        /// </summary>
        private MonitorTask Task(string local, string cloudRoot, string type)
        {
            AppConfig config = Singleton<AppConfig>.Instance;
            // Each call gets a new TaskID. All values must be set before ReadConfig picks them up.
            config.SetValue("TaskID", Guid.NewGuid().ToString("N"));
            config.SetValue("LocalRootFolder", local);
            config.SetValue("CloudRootFolder", cloudRoot);
            config.SetValue("TaskType", type);
            config.SetValue("TaskStatus", "RUNNING");
            MonitorTask task = new MonitorTask();
            task.ReadConfig();
            return task;
        }

        private long Downloaded()
        {
            // Total bytes the account has downloaded; the difference before and after a resync is
            // what that resync fetched.
            return CloudFixture.Call(new APIGetAccountBalance(false)).ObjValue.UsedDownloadBtye;
        }

        [Fact]
        public void ADownloadTaskMirrorsTheCloudFolderAndFetchesOnlyTheNewTail()
        {
            string user = cloud.NewUser();
            Directory.CreateDirectory(Path.GetDirectoryName(cloud.UserFile(user, "/pics/sub/b.txt")));
            File.WriteAllText(cloud.UserFile(user, "/pics/a.txt"), "gone soon");
            File.WriteAllText(cloud.UserFile(user, "/pics/sub/b.txt"), new string('b', 1000));
            File.WriteAllText(cloud.UserFile(user, "/pics/sub/c.txt"), "gone too");
            File.WriteAllText(cloud.UserFile(user, "/pics/c.part"), "partial");
            string local = Path.Combine(cloud.Dir, "down-" + user);

            MonitorTask task = Task(local, "/pics", "DOWNLOADING");
            Assert.Equal(TaskType.DOWNLOADING, task.Type);
            task.Start();
            WaitFor(() => File.Exists(Path.Combine(local, "a.txt")) && File.Exists(Path.Combine(local, "sub", "b.txt")) && File.Exists(Path.Combine(local, "sub", "c.txt")));
            task.Stop();
            // The .part file on the cloud is expected not to be mirrored locally.
            Assert.False(File.Exists(Path.Combine(local, "c.part")));

            // Appending 4 bytes to b.txt (1000 to 1004) must cost exactly 4 downloaded bytes,
            // which shows that only the new tail is fetched. The two deleted cloud files must also
            // vanish locally.
            File.AppendAllText(cloud.UserFile(user, "/pics/sub/b.txt"), "tail");
            File.Delete(cloud.UserFile(user, "/pics/a.txt"));
            File.Delete(cloud.UserFile(user, "/pics/sub/c.txt"));
            long before = Downloaded();
            task.Start();
            WaitFor(() => new FileInfo(Path.Combine(local, "sub", "b.txt")).Length == 1004);
            task.Stop();
            Assert.Equal(new string('b', 1000) + "tail", File.ReadAllText(Path.Combine(local, "sub", "b.txt")));
            Assert.Equal(before + 4, Downloaded());
            Assert.False(File.Exists(Path.Combine(local, "a.txt")));
            Assert.False(File.Exists(Path.Combine(local, "sub", "c.txt")));
        }

        [Fact]
        public void AnUploadTaskSendsLocalFilesAndRenames()
        {
            string user = cloud.NewUser();
            string local = Path.Combine(cloud.Dir, "up-" + user);
            Directory.CreateDirectory(Path.Combine(local, "docs"));
            File.WriteAllText(Path.Combine(local, "docs", "report.txt"), "quarterly");

            // The local docs folder must appear under /backup with its content.
            MonitorTask task = Task(local, "/backup", "UPLOADING");
            task.Start();
            WaitFor(() => File.Exists(cloud.UserFile(user, "/backup/docs/report.txt")));
            Assert.Equal("quarterly", File.ReadAllText(cloud.UserFile(user, "/backup/docs/report.txt")));

            // A local rename must end with the new name on the cloud and the old one gone, within
            // WaitFor's 60 s.
            File.Move(Path.Combine(local, "docs", "report.txt"), Path.Combine(local, "docs", "final.txt"));
            WaitFor(() => File.Exists(cloud.UserFile(user, "/backup/docs/final.txt")) && !File.Exists(cloud.UserFile(user, "/backup/docs/report.txt")));
            task.Stop();
        }

        [Fact]
        public void TheTailMergeRefusesADiffWhoseOffsetIsNotTheCacheSize()
        {
            // Built directly rather than from the config; the item maps /m/x.txt under cloud root
            // /m to x.txt in the local root.
            MonitorTask task = new MonitorTask { TaskID = Guid.NewGuid().ToString("N"), LocalRootFolder = Path.Combine(cloud.Dir, "merge"), CloudRootFolder = "/m" };
            FileItem item = new LocalFileItem { CloudFilePath = "/m/x.txt", MTask = task };
            Assert.Equal(Path.Combine(cloud.Dir, "merge", "x.txt"), item.LocalFilePath);
            FileCaceUtil.CreateFolderByFile(item.CacheFilePath);
            File.WriteAllText(item.CacheFilePath, "0123456789");
            File.WriteAllText(item.GetDiffFilePath(5), "abc");

            CloudFileMonitor monitor = new CloudFileMonitor(item);
            // The cache holds 10 bytes and the cloud object claims 13, so only a 3-byte diff at
            // offset 10 fits. The diff written at offset 5 is refused, and the cache is left as it
            // was.
            monitor.SetCloudObj(new ObjItemBase { ObjPath = "/m/x.txt", ObjSize = 13, ModifyTime = DateTime.Now });
            MethodInfo merge = typeof(CloudFileMonitor).GetMethod("MergeDiffFile", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.False((bool)merge.Invoke(monitor, new object[] { item.GetDiffFilePath(5) }));
            Assert.Equal("0123456789", File.ReadAllText(item.CacheFilePath));
            // Offset 10 is the right one, but no diff file exists there yet, so this merge is
            // refused too.
            Assert.False((bool)merge.Invoke(monitor, new object[] { item.GetDiffFilePath(10) }));

            File.WriteAllText(item.GetDiffFilePath(10), "abc");
            // Once the diff exists, the merge succeeds and the local file is the cache followed by
            // the diff.
            Assert.True((bool)merge.Invoke(monitor, new object[] { item.GetDiffFilePath(10) }));
            Assert.Equal("0123456789abc", File.ReadAllText(item.LocalFilePath));
        }

        [Fact]
        public void AFailedTailDownloadLeavesNoDiffFile()
        {
            cloud.NewUser();
            // The new user has no /t/gone.txt, so a tail download from offset 10 cannot succeed.
            // No diff file may remain, and the cache must stay intact.
            MonitorTask task = new MonitorTask { TaskID = Guid.NewGuid().ToString("N"), LocalRootFolder = Path.Combine(cloud.Dir, "tail"), CloudRootFolder = "/t" };
            FileItem item = new LocalFileItem { CloudFilePath = "/t/gone.txt", MTask = task };
            FileCaceUtil.CreateFolderByFile(item.CacheFilePath);
            File.WriteAllText(item.CacheFilePath, "0123456789");

            CloudFileMonitor monitor = new CloudFileMonitor(item);
            monitor.SetCloudObj(new ObjItemBase { ObjPath = "/t/gone.txt", ObjSize = 13, ModifyTime = DateTime.Now });
            monitor.FileChanged();
            Assert.False(File.Exists(item.GetDiffFilePath(10)));
            Assert.Equal("0123456789", File.ReadAllText(item.CacheFilePath));
        }
    }
}
