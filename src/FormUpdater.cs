using launcherUpdate.Downloader;
using launcherUpdate.lang;
using LiteDB;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace launcherUpdate
{
    public partial class FormUpdater : Form
    {
        // JSON version this updater writes
        private const string currentJsonVersion = "1.0";

        private string launcherFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarnoRo");
        private GameJsonClass installedRelease;
        private GameJsonClass newRelease;
        private List<GameJsonClass.ReleaseFile> releaseFiles;
        // The download of the current try; null when none runs
        private DownloadClass downloader;

        public FormUpdater()
        {
            InitializeComponent();
            retry.Text = StringResources.retry;
            cancel.Text = StringResources.cancel;
        }

        private string dbConnectionString
        {
            get { return "filename=" + Path.Combine(launcherFolder, "gamedata.db") + ";upgrade=true"; }
        }

        private void setStatus(string text)
        {
            labelStatus.Text = text;
            labelStatus.Refresh();
        }

        private void showError(string text)
        {
            setStatus(text);
            retry.Visible = true;
        }

        private void setProgress(double done, double total)
        {
            if (total > 0)
            {
                progressBar.Value = (int)Math.Min(100, Math.Max(0, done * 100 / total));
            }
        }

        private void FormUpdater_Shown(object sender, EventArgs e)
        {
            setStatus(StringResources.checkingVersion);
            if (new MoveRegistryKeysToCurrentUserClass().moveGamesKeys() == -1)
            {
                setStatus(StringResources.noAdmin);
                pictureBoxLogo.Image = Properties.Resources.adminRights;
                return;
            }
            new NoAdminConverterClass().moveRenraTorFilesToLocalUserFolder();

            using (var db = new LiteDatabase(dbConnectionString))
            {
                installedRelease = db.GetCollection<GameJsonClass>("LauncherApp").FindOne(x => x.game_id == 0);
            }
            checkForUpdate();
        }

        private void checkForUpdate()
        {
            Uri updateUri = new Uri(ConfigurationManager.AppSettings["updateURL"]);
            LauncherUpdateJsonClass launcherUpdateJson;
            Uri launcherJsonUri;
            string launcherJson;
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    launcherUpdateJson = JsonConvert.DeserializeObject<LauncherUpdateJsonClass>(webClient.DownloadString(updateUri));
                    if (installedRelease != null && launcherUpdateJson.version == installedRelease.release)
                    {
                        setStatus(StringResources.noUpdatesFound);
                        executeLauncher(installedRelease);
                        return;
                    }
                    setStatus(StringResources.newVersionFound);
                    launcherJsonUri = new Uri(updateUri, launcherUpdateJson.file);
                    launcherJson = webClient.DownloadString(launcherJsonUri);
                }
            }
            catch (Exception ex) when (ex is WebException || ex is JsonException)
            {
                showError(StringResources.jsonDownloadError);
                return;
            }

            int errorCode = 0;
            string errorMessage = "";
            newRelease = JsonConvertion.converJsonStringToClass(launcherJson, currentJsonVersion, ref errorCode, ref errorMessage);
            if (newRelease == null)
            {
                showError(StringResources.jsonParsingError);
                return;
            }

            setStatus(StringResources.closingLauncher);
            try
            {
                PipeMessagesClientClass.SendSingleMessageToServer("close");
            }
            catch (TimeoutException)
            {
                // no launcher is running
            }

            setStatus(StringResources.newVersionFoundDownloading);
            releaseFiles = new List<GameJsonClass.ReleaseFile>(newRelease.release_files);
            GameJsonClass.UncommonFilesStructureClass uncommon = Environment.Is64BitOperatingSystem ? newRelease.release_uncommon?.b64 : newRelease.release_uncommon?.b32;
            if (uncommon?.files != null)
            {
                releaseFiles.AddRange(uncommon.files);
            }

            downloader = new DownloadClass(newRelease.big_file_part_size);
            downloader.DownloadDirectory = Path.Combine(launcherFolder, "Downloads") + @"\";
            downloader.TotalBytesToDownload = releaseFiles.Sum(item => item.size);
            foreach (GameJsonClass.ReleaseFile item in releaseFiles)
            {
                downloader.addFile(new Uri(launcherJsonUri, newRelease.release_path + item.from).ToString(), item.to, item.size, true);
            }
            downloader.ResumableDownloadProgress += downloader_ResumableDownloadProgress;
            downloader.ResumableDownloadJoiningBigFilesProgress += downloader_ResumableDownloadJoiningBigFilesProgress;
            downloader.ResumableDownloadError += downloader_ResumableDownloadError;
            downloader.ResumableDownloadCompleted += downloader_ResumableDownloadCompleted;
            downloader.comenzarDescarga();
        }

        private void downloader_ResumableDownloadProgress(object sender, DownloadProgressEventArgs e)
        {
            setProgress(e.TotalBytesDownloaded, e.TotalBytesToDownload);
        }

        // The joining events, and the completion after a join, come from BigFileClass's thread
        private void downloader_ResumableDownloadJoiningBigFilesProgress(object sender, BigFilePartialJoinEventArgs e)
        {
            BeginInvoke((Action)(() => setProgress(e.FilesJoined, e.TotalFiles)));
        }

        private void downloader_ResumableDownloadError(object sender, DownloadErrorEventArgs e)
        {
            BeginInvoke((Action)(() =>
            {
                if (sender != downloader)
                {
                    return;
                }
                // the partial files stay for the retry to resume
                downloader.pausarDescarga();
                downloader = null;
                showError(StringResources.downloadError + ": " + e.Description);
            }));
        }

        private void downloader_ResumableDownloadCompleted(object sender, EventArgs e)
        {
            BeginInvoke((Action)(() =>
            {
                if (sender != downloader)
                {
                    return;
                }
                downloader = null;
                installRelease();
            }));
        }

        private void installRelease()
        {
            setStatus(StringResources.updating);
            NoAdminConverterClass converter = new NoAdminConverterClass();
            foreach (GameJsonClass.ReleaseFile item in releaseFiles)
            {
                string file = item.to.Replace("/", @"\").TrimStart('\\');
                converter.moveFile(Path.Combine(launcherFolder, "Downloads", file), Path.Combine(launcherFolder, file));
            }
            try
            {
                using (var db = new LiteDatabase(dbConnectionString))
                {
                    var launcherApp = db.GetCollection<GameJsonClass>("LauncherApp");
                    launcherApp.DeleteMany(x => x.game_id == 0);
                    launcherApp.Insert(newRelease);
                }
            }
            catch (Exception)
            {
                setStatus(StringResources.databaseUpdateError);
                return;
            }
            setStatus(installedRelease == null ? StringResources.downloadCompleteInstall : StringResources.downloadCompletedUpdate);
            executeLauncher(newRelease);
        }

        private void executeLauncher(GameJsonClass release)
        {
            try
            {
                Process.Start(Path.Combine(launcherFolder, release.release_exe.TrimStart('/', '\\')));
            }
            catch (Exception)
            {
                setStatus(StringResources.executeError);
                return;
            }
            setStatus(StringResources.lancherExecuted);
            // closed when the message loop is idle: under Mono, a close from inside the downloader's
            // Application.DoEvents loses the message that ends Application.Run
            Application.Idle += closeWhenIdle;
        }

        private void closeWhenIdle(object sender, EventArgs e)
        {
            Application.Idle -= closeWhenIdle;
            Close();
        }

        private void retry_Click(object sender, EventArgs e)
        {
            retry.Visible = false;
            checkForUpdate();
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            if (downloader != null)
            {
                downloader.cancelarDescarga();
            }
            Close();
        }
    }
}
