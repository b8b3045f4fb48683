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
            DownloadClass refused = download(11, "/a.txt");
            Assert.Equal(701, firstError(refused));
            // the refusal leaves the downloader free, so a new start is checked again
            Assert.Equal(701, firstError(refused));
        }

        [Fact]
        public void DownloadClassRefusesALocalFileListedTwice()
        {
            serve("a.txt", 10);
            DownloadClass refused = download(20, "/a.txt", "a.txt");
            Assert.Equal(101, firstError(refused));
            Assert.Equal(101, firstError(refused));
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

        [Fact]
        public void DownloadClassGoesOnWithTheNextFileAfterAFailedOne()
        {
            byte[] content = serve("a.txt", 10);
            DownloadClass downloader = new DownloadClass(1, 0);
            downloader.DownloadDirectory = folder + @"\";
            downloader.addFile(sandbox.Url("missing.txt"), "/missing.txt", 10, true);
            downloader.addFile(sandbox.Url("a.txt"), "/a.txt", 10, true);
            downloader.TotalBytesToDownload = 20;
            ManualResetEventSlim completed = new ManualResetEventSlim();
            downloader.ResumableDownloadCompleted += (sender, e) => completed.Set();

            Assert.Equal(404, firstError(downloader));

            Assert.True(completed.Wait(30000), "the file after the failed one was not downloaded");
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, "a.txt")));
        }

        [Fact]
        public void DownloadClassTakesNewFilesAfterADownloadCompleted()
        {
            serve("a.txt", 10);
            byte[] content = serve("b.txt", 20);
            DownloadClass downloader = download(10, "/a.txt");
            BlockingCollection<int> completed = new BlockingCollection<int>();
            downloader.ResumableDownloadCompleted += (sender, e) => completed.Add(0);
            downloader.comenzarDescarga();
            Assert.True(completed.TryTake(out _, 30000));

            downloader.addFile(sandbox.Url("b.txt"), "/b.txt", 20, true);
            downloader.TotalBytesToDownload = 20;
            downloader.comenzarDescarga();

            Assert.True(completed.TryTake(out _, 30000), "the second download did not complete");
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, "b.txt")));
        }

        [Fact]
        public void DownloadClassResumesTwoPartlyDownloadedBigFilesAfterACancel()
        {
            const int partLength = 11534336;
            string[] names = { "first.bin", "second.bin" };
            byte[][] contents = { serve(names[0], 2 * partLength - 1000), serve(names[1], 2 * partLength - 2000) };
            DownloadClass downloader = new DownloadClass(partLength);
            downloader.DownloadDirectory = folder + @"\";
            for (int i = 0; i < names.Length; i++)
            {
                File.WriteAllBytes(Path.Combine(folder, names[i]), contents[i].Take(partLength).ToArray());
                downloader.addFile(sandbox.Url(names[i]), "/" + names[i], contents[i].Length, true);
            }
            downloader.TotalBytesToDownload = contents.Sum(content => content.Length);
            BlockingCollection<int> errors = new BlockingCollection<int>();
            ManualResetEventSlim completed = new ManualResetEventSlim();
            downloader.ResumableDownloadError += (sender, e) => errors.Add(e.ErrorId);
            downloader.ResumableDownloadCompleted += (sender, e) => completed.Set();

            downloader.comenzarDescarga();
            downloader.cancelarDescarga();
            Assert.True(Sandbox.Wait(() => Directory.GetFiles(folder, "*.idc.*").Length == 0, 10), "the cancelled parts stayed");
            downloader.comenzarDescarga();

            Assert.True(completed.Wait(60000), "errors: " + string.Join(", ", errors));
            Assert.Empty(errors);
            for (int i = 0; i < names.Length; i++)
            {
                Assert.True(contents[i].SequenceEqual(File.ReadAllBytes(Path.Combine(folder, names[i]))), names[i]);
            }
        }

        private static int start(WebClientEx client, string url, string localFile, int size)
        {
            double localFileSize = 0;
            int errorNumber = 0;
            string errorDescription = "";
            return client.downloadFile(url, localFile, size, 0, true, ref localFileSize, ref errorNumber, ref errorDescription);
        }

        private static int startEx(WebClientEx client, string url, string localFile, int size)
        {
            double localFileSize = 0;
            int errorNumber = 0;
            string errorDescription = "";
            return client.downloadFileEx(url, localFile, size, 0, 0, size - 1, true, ref localFileSize, ref errorNumber, ref errorDescription);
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
            WebClientEx client = new WebClientEx();

            // each skip leaves the client free for the next start
            Assert.Equal(2, start(client, sandbox.Url("file.bin"), local, content.Length));
            Assert.Equal(2, startEx(client, sandbox.Url("file.bin"), local, content.Length));
            Assert.Equal(2, start(client, sandbox.Url("file.bin"), local, content.Length));

            Assert.DoesNotContain(sandbox.PortalLog, line => line.StartsWith("GET /file.bin"));
        }

        [Fact]
        public void WebClientExStartThatThrowsLeavesTheClientFreeAndUnsubscribed()
        {
            byte[] content = serve("file.bin", 1000);
            string local = Path.Combine(folder, "file.bin");
            WebClientEx client = new WebClientEx();
            int completions = 0;
            client.ResumableDownloadCompleted += (sender, e) => Interlocked.Increment(ref completions);

            Assert.Equal(9, start(client, "not a url", local, content.Length));
            Assert.Equal(9, startEx(client, "not a url", local, content.Length));
            Assert.Equal(1, start(client, sandbox.Url("file.bin"), local, content.Length));

            Assert.True(Sandbox.Wait(() => completions > 0, 30));
            Thread.Sleep(500);
            Assert.Equal(1, completions);
            Assert.Equal(content, File.ReadAllBytes(local));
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

            // the failed join lets go of the target, so a join once the part is there finishes it
            File.WriteAllBytes(target + ".idc.2", content.Skip(1000).Take(1000).ToArray());
            BigFileClass retry = new BigFileClass(1, target, 3, 1000);
            retry.JoinAllFileParts();
            Assert.Equal(1, retry.State);
            Assert.Equal(content, File.ReadAllBytes(target));
        }
    }
}
