using launcherUpdate.Downloader;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace launcherUpdate.Tests
{
    // The downloader's rules, against the portal stand-in
    public class DownloaderTests : IDisposable
    {
        private readonly Sandbox sandbox = new Sandbox();
        private readonly string folder;

        public DownloaderTests()
        {
            folder = Path.Combine(sandbox.Root, "downloads");
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            sandbox.Dispose();
        }

        private static byte[] randomBytes(int size)
        {
            byte[] content = new byte[size];
            new Random(size).NextBytes(content);
            return content;
        }

        private byte[] serve(string name, int size)
        {
            byte[] content = randomBytes(size);
            File.WriteAllBytes(Path.Combine(sandbox.Www, name), content);
            return content;
        }

        private DownloadClass download(double totalBytesToDownload, params string[] localFiles)
        {
            DownloadClass download = new DownloadClass(0);
            download.DownloadDirectory = folder + @"\";
            foreach (string localFile in localFiles)
            {
                download.addFile(sandbox.Url(localFile.TrimStart('/')), localFile, 10, true);
            }
            download.TotalBytesToDownload = totalBytesToDownload;
            return download;
        }

        private static int firstError(DownloadClass download)
        {
            BlockingCollection<int> errors = new BlockingCollection<int>();
            download.ResumableDownloadError += (sender, e) => errors.Add(e.ErrorId);
            download.comenzarDescarga();
            int errorId;
            Assert.True(errors.TryTake(out errorId, 30000), "no error was raised");
            return errorId;
        }

        [Fact]
        public void DownloadClassRefusesSizesThatDoNotAddUp()
        {
            serve("a.txt", 10);
            Assert.Equal(701, firstError(download(11, "/a.txt")));
        }

        [Fact]
        public void DownloadClassRefusesALocalFileListedTwice()
        {
            serve("a.txt", 10);
            Assert.Equal(101, firstError(download(20, "/a.txt", "a.txt")));
        }

        [Fact]
        public void DownloadClassRefusesAStartWhileBusy()
        {
            serve("a.txt", 10);
            DownloadClass busy = download(10, "/a.txt");
            busy.addFile(sandbox.Url("big.bin"), "/big.bin", serve("big.bin", 20000000).Length, true);
            busy.TotalBytesToDownload += 20000000;
            busy.comenzarDescarga();

            Assert.Equal(712, firstError(busy));
            busy.cancelarDescarga();
        }

        [Fact]
        public void DownloadClassReportsAMissingFileAs404()
        {
            Assert.Equal(404, firstError(download(10, "/missing.txt")));
        }

        private static int start(WebClientEx client, string url, string localFile, int size)
        {
            double localFileSize = 0;
            int errorNumber = 0;
            string errorDescription = "";
            return client.downloadFile(url, localFile, size, 0, true, ref localFileSize, ref errorNumber, ref errorDescription);
        }

        [Fact]
        public void WebClientExResumesAPartialFileWithARangeRequestIntoTheSideFileAndJoinsIt()
        {
            byte[] content = serve("file.bin", 100000);
            string local = Path.Combine(folder, "file.bin");
            File.WriteAllBytes(local, content.Take(40000).ToArray());
            WebClientEx client = new WebClientEx();
            ManualResetEventSlim completed = new ManualResetEventSlim();
            client.ResumableDownloadCompleted += (sender, e) => completed.Set();

            Assert.Equal(3, start(client, sandbox.Url("file.bin"), local, content.Length));

            Assert.True(completed.Wait(30000));
            Assert.Equal(content, File.ReadAllBytes(local));
            Assert.False(File.Exists(local + ".idc.tmp"));
            Assert.True(Sandbox.Wait(() => sandbox.PortalLog.Contains("GET /file.bin bytes=40000-100000 206 60000"), 10));
        }

        [Fact]
        public void WebClientExSkipsAWholeFile()
        {
            byte[] content = serve("file.bin", 1000);
            string local = Path.Combine(folder, "file.bin");
            File.WriteAllBytes(local, content);

            Assert.Equal(2, start(new WebClientEx(), sandbox.Url("file.bin"), local, content.Length));

            Assert.DoesNotContain(sandbox.PortalLog, line => line.StartsWith("GET /file.bin"));
        }

        [Fact]
        public void WebClientExCancelTakesBackTheBytesOfItsTransferOnly()
        {
            byte[] content = serve("big.bin", 20000000);
            string local = Path.Combine(folder, "big.bin");
            File.WriteAllBytes(local, content.Take(1000).ToArray());
            WebClientEx client = new WebClientEx();
            BlockingCollection<ResumableDownloadProgressEventArgs> takenBack = new BlockingCollection<ResumableDownloadProgressEventArgs>();
            client.ResumableDownloadProgress += (sender, e) =>
            {
                if (e.BytesDownloaded < 0)
                {
                    takenBack.Add(e);
                }
                else
                {
                    client.Cancel();
                }
            };

            Assert.Equal(3, start(client, sandbox.Url("big.bin"), local, content.Length));

            ResumableDownloadProgressEventArgs rollback;
            Assert.True(takenBack.TryTake(out rollback, 30000), "the cancel took nothing back");
            Assert.Equal(1000, rollback.TotalBytesDownloaded);
            // the side file goes right after the event
            Assert.True(Sandbox.Wait(() => !File.Exists(local + ".idc.tmp"), 10));
            Assert.Equal(content.Take(1000), File.ReadAllBytes(local));
        }

        [Fact]
        public void BigFileJoinResumedFromAPartlyJoinedTargetEndsWithTheWholeFile()
        {
            byte[] content = randomBytes(2500);
            string target = Path.Combine(folder, "big.bin");
            File.WriteAllBytes(target, content.Take(1300).ToArray());
            File.WriteAllBytes(target + ".idc.2", content.Skip(1000).Take(1000).ToArray());
            File.WriteAllBytes(target + ".idc.3", content.Skip(2000).ToArray());
            BigFileClass bigFile = new BigFileClass(1, target, 3, 1000);

            bigFile.JoinAllFileParts();

            Assert.Equal(1, bigFile.State);
            Assert.Equal(content, File.ReadAllBytes(target));
            Assert.Empty(Directory.GetFiles(folder, "big.bin.idc.*"));
        }

        [Fact]
        public void BigFileJoinWithAMissingPartGives550()
        {
            byte[] content = randomBytes(2500);
            string target = Path.Combine(folder, "big.bin");
            File.WriteAllBytes(target, content.Take(1000).ToArray());
            File.WriteAllBytes(target + ".idc.3", content.Skip(2000).ToArray());
            BigFileClass bigFile = new BigFileClass(1, target, 3, 1000);
            int errorId = 0;
            bigFile.FileJoinerError += (sender, e) => errorId = e.ErrorId;

            bigFile.JoinAllFileParts();

            Assert.Equal(550, errorId);
            Assert.Equal(9, bigFile.State);
        }
    }
}
