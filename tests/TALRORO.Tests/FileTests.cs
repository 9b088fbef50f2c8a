/*
 * Exercises the cloud file API against a fresh user per test: uploads that are stopped and
 * resumed, fail mid-read or continue a part the server never began, incremental folder listings,
 * and create, rename, delete, copy and move. Results are checked both through the returned
 * FuncResult and directly in the user's folder on disk via cloud.UserFile. Download fetches a byte
 * range, so a finished upload can be compared with what was sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TALRORO.APILibrary.API;
using TALRORO.WindowsPhoneDataEntities.MOD;
using Xunit;

namespace TALRORO.Tests
{
    [Collection("Cloud")]
    public class FileTests
    {
        private readonly CloudFixture cloud;

        public FileTests(CloudFixture cloud)
        {
            this.cloud = cloud;
        }

        /// <summary>
        /// Passes the range as a startByte/size query and collects the bytes in a MemoryStream; a
        /// failed call fails the test with the result's Description.
        /// </summary>
        private byte[] Download(string path, long start, long size)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                FuncResult<bool> result = CloudFixture.Call(new APIDownloadFile(new ObjItemBase { ObjPath = path }, ms, "startByte=" + start + "&size=" + size, null, false));
                Assert.True(result.Result, result.Description);
                return ms.ToArray();
            }
        }

        [Fact]
        public void AnUploadStoppedHalfWayResumesAndReadsBackByteForByte()
        {
            cloud.NewUser();
            // Random bytes grow when compressed, so a resume point taken from the sent length
            // would leave a gap.
            byte[] content = new byte[6 * 1024 * 1024 + 1000];
            new Random(7).NextBytes(content);
            MemoryStream source = new MemoryStream(content);
            UploadFileInfo file = new UploadFileInfo { FileName = "big.txt", FilePath = "big.txt", MagicCode = "m1", Filesize = content.Length, FileStreamReader = source, ModifyTime = DateTime.Now, CreateTime = DateTime.Now };

            // halfWay stays set once the progress callback trips it, even though that callback
            // keeps firing. finished resets itself, so the wait after the resume needs a second
            // callback and cannot pass on the first one.
            ManualResetEvent halfWay = new ManualResetEvent(false);
            AutoResetEvent finished = new AutoResetEvent(false);
            FuncResult<long> outcome = null;
            long doneSize = 0;
            // Half way is judged by how far the source stream has been read, not by DoneSize.
            APIUploadPartOfFile upload = new APIUploadPartOfFile("/docs", new List<UploadFileInfo> { file }, p => { doneSize = p.DoneSize; if (source.Position > content.Length / 2) halfWay.Set(); }, true, CancellationToken.None);
            upload.ActionCallback = r => { outcome = r; finished.Set(); };
            upload.SendRequestToServer();
            Assert.True(halfWay.WaitOne(60000));
            Assert.True(upload.Stop());
            Assert.True(finished.WaitOne(60000));
            Assert.False(outcome.Result);
            Assert.False(File.Exists(cloud.UserFile(CurrentUser(), "/docs/big.txt")));

            Assert.True(upload.Start());
            Assert.True(finished.WaitOne(120000));
            Assert.True(outcome.Result, outcome.Description);
            Assert.True(doneSize > content.Length / 2, "progress counts the whole file, not one block");
            int half = content.Length / 2;
            // content is 6,292,456 bytes, so each ranged download takes 3,146,228 bytes, and the
            // two together must equal the original.
            byte[] back = Download("/docs/big.txt", 0, half).Concat(Download("/docs/big.txt", half, content.Length - half)).ToArray();
            Assert.Equal(content, back);
        }

        /// <summary>
        /// Reads work until the position reaches 100000; any read that starts there or later
        /// throws.
        /// </summary>
        private class FailingStream : MemoryStream
        {
            public FailingStream(byte[] content) : base(content) { }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (Position >= 100000)
                    throw new IOException("The disk could not be read.");
                return base.Read(buffer, offset, count);
            }
        }

        [Fact]
        public void AReadErrorPartWayFailsTheUpload()
        {
            cloud.NewUser();
            FailingStream source = new FailingStream(new byte[300000]);
            UploadFileInfo file = new UploadFileInfo { FileName = "broken.bin", FilePath = "broken.bin", MagicCode = "m2", Filesize = 300000, FileStreamReader = source, ModifyTime = DateTime.Now, CreateTime = DateTime.Now };
            FuncResult<long> result = CloudFixture.Call(new APIUploadPartOfFile("/docs", new List<UploadFileInfo> { file }, null, true, CancellationToken.None));
            Assert.False(result.Result);
            // The exception's message is expected to come back unchanged as the Description.
            Assert.Equal("The disk could not be read.", result.Description);
            Assert.False(File.Exists(cloud.UserFile(CurrentUser(), "/docs/broken.bin")));
        }

        /// <summary>
        /// Lets tests that ignore NewUser's return value find the server-side file of the current
        /// customer.
        /// </summary>
        private static string CurrentUser()
        {
            return TALRORO.Common.WellaNoSystem.Instance.Customer.Username;
        }

        [Fact]
        public void APartTheServerCantPlaceAnswersStartPosInvalid()
        {
            cloud.NewUser();
            // Offset 100 of a 200-byte file, under a MagicCode whose upload the server never
            // began, so there is no earlier data to continue from.
            UploadFileInfo part = new UploadFileInfo { FileName = "a.bin", MagicCode = "never-started", Filesize = 200, Offset = 100, FileStreamReader = new MemoryStream(new byte[100]) };
            FuncResult<long> result = CloudFixture.Call(new APIUpload("/", new List<UploadFileInfo> { part }, null, true));
            Assert.False(result.Result);
            Assert.Equal((int)UploadFileStatusCode.StartPosInvalid, result.status);
        }

        [Fact]
        public void AListingSinceTheLastChangeAnswersNoList()
        {
            string user = cloud.NewUser();
            Directory.CreateDirectory(Path.GetDirectoryName(cloud.UserFile(user, "/sync/sub/b.txt")));
            File.WriteAllText(cloud.UserFile(user, "/sync/a.txt"), "a");
            File.WriteAllText(cloud.UserFile(user, "/sync/sub/b.txt"), "bb");

            // DateTime.MinValue returns the whole tree, root included. Paths are sorted ordinally
            // because the order of the answer is not checked.
            List<ObjItemBase> all = CloudFixture.Call(new APIGetFileFolderList("/sync", 2, true, 1, 3000, DateTime.MinValue, true)).ObjValue;
            Assert.Equal(new[] { "/sync", "/sync/a.txt", "/sync/sub", "/sync/sub/b.txt" }, all.Select(i => i.ObjPath).OrderBy(p => p, StringComparer.Ordinal));
            ObjItemBase root = all.Single(i => i.ObjPath == "/sync");
            Assert.Equal(2, all.Single(i => i.ObjPath == "/sync/sub/b.txt").ObjSize);

            // Since the root's own modification time, given as UTC, nothing has changed; that is
            // answered as success with a null list, not an empty one.
            FuncResult<List<ObjItemBase>> none = CloudFixture.Call(new APIGetFileFolderList("/sync", 2, true, 1, 3000, root.ModifyTime.ToUniversalTime(), true));
            Assert.True(none.Result);
            Assert.Null(none.ObjValue);

            Thread.Sleep(20);
            File.AppendAllText(cloud.UserFile(user, "/sync/sub/b.txt"), "c");
            // Only one nested file changed, yet all four entries come back, and the root's time is
            // expected to move forward too.
            List<ObjItemBase> changed = CloudFixture.Call(new APIGetFileFolderList("/sync", 2, true, 1, 3000, root.ModifyTime.ToUniversalTime(), true)).ObjValue;
            Assert.Equal(4, changed.Count);
            Assert.True(changed.Single(i => i.ObjPath == "/sync").ModifyTime > root.ModifyTime);
        }

        [Fact]
        public void CreateRenameAndDeleteChangeTheCloudFiles()
        {
            string user = cloud.NewUser();
            Assert.True(CloudFixture.Call(new APINewEditFolder(new ObjItem { ObjPath = "/" }, "work")).Result);
            Assert.True(CloudFixture.Call(new APIGetFolderDetail("/work")).Result);
            File.WriteAllText(cloud.UserFile(user, "/work/old.txt"), "x");

            // ObjPath is the current path and ObjName is the new name.
            Assert.True(CloudFixture.Call(new APINewEditFile(new ObjItemBase { ObjPath = "/work/old.txt", ObjName = "new.txt" }, "old.txt", "true")).Result);
            Assert.Equal("new.txt", CloudFixture.Call(new APIGetFileDetail("/work/new.txt")).ObjValue.ObjName);
            // The old path now answers status 2, as the deleted file does below.
            Assert.Equal(2, CloudFixture.Call(new APIGetFileDetail("/work/old.txt")).status);

            Assert.True(CloudFixture.Call(new APIDelete("/work/new.txt", false)).Result);
            Assert.Equal(2, CloudFixture.Call(new APIGetFileDetail("/work/new.txt")).status);
            Assert.True(CloudFixture.Call(new APIDelete("/work", true)).Result);
            Assert.False(Directory.Exists(cloud.UserFile(user, "/work")));
        }

        [Fact]
        public void CopyAndMoveFilesAndFolders()
        {
            string user = cloud.NewUser();
            Directory.CreateDirectory(cloud.UserFile(user, "/src/inner"));
            Directory.CreateDirectory(cloud.UserFile(user, "/dst"));
            File.WriteAllText(cloud.UserFile(user, "/src/one.txt"), "1");
            File.WriteAllText(cloud.UserFile(user, "/src/inner/two.txt"), "2");

            // A file and a folder are copied in one call; the folder arrives with its contents and
            // the source file stays.
            Assert.True(CloudFixture.Call(new APICopy("/src/one.txt", "/src/inner", "/dst", false)).Result);
            Assert.True(File.Exists(cloud.UserFile(user, "/dst/one.txt")) && File.Exists(cloud.UserFile(user, "/dst/inner/two.txt")));
            Assert.True(File.Exists(cloud.UserFile(user, "/src/one.txt")));

            // True as the last argument moves instead of copying, and an empty folder argument
            // copies no folder.
            Assert.True(CloudFixture.Call(new APICopy("/src/one.txt", "", "/dst/inner", true)).Result);
            Assert.False(File.Exists(cloud.UserFile(user, "/src/one.txt")));
            Assert.True(File.Exists(cloud.UserFile(user, "/dst/inner/one.txt")));

            FuncResult<bool> missing = CloudFixture.Call(new APICopy("/dst/one.txt", "", "/nowhere", false));
            Assert.Equal(2, missing.status);
            Assert.Equal("The destination folder does not exist.", missing.Description);
            Assert.Equal(3, CloudFixture.Call(new APICopy("/src/gone.txt", "", "/dst", false)).status);
        }
    }
}
