/*
 * Turns a USB drive into recovery media. On load it keeps the PC awake and quick-formats the drive
 * as NTFS. It then downloads the boot files zip and extracts it onto the drive, and after that
 * downloads the system image and copies it to sources\install.wim. Each step starts the next:
 * USBFormatTimer runs the format, StartSourceDownload hands off to DownloadFileWithResume, which
 * calls ProcessDownloadFile on success, and its boot-file branch starts DownLoadHDITimer for the
 * image. Downloads resume from a partial file through an HTTP Range request, and failures and
 * stalls go through HandleDownloadError, which retries up to three times before asking the user to
 * resume. The current download's URL, paths and type are kept in fields, so a retry or a Resume
 * press can restart it.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Ionic.Zip;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace WelriDor
{
    public partial class ProcessUSBWindows : Window
    {
        // 錯誤狀態管理
        public enum WarningType
        {
            NoInternet,
            USBDisconnected,
            ConnectionError,
            DownloadStalled,
            Custom
        }

        /// <summary>
        /// Every LogData call in this window writes to this one file, and LogData creates its
        /// folder when it is missing.
        /// </summary>
        private const string ServiceLogPath = @"C:\ProgramData\Privobex\GRMU20\Service.log";
        /// <summary>
        /// Both downloaded files are saved here, and the boot-files flag file
        /// .bootsource_downloading is kept beside them.
        /// </summary>
        private const string DownloadPath = @"C:\ProgramData\Privobex\GRMU20\Download\";

        /// <summary>
        /// Flags for SetThreadExecutionState: together they ask Windows not to sleep until the
        /// thread's state is changed again. ES_CONTINUOUS makes the request persist rather than
        /// just resetting the idle timer once.
        /// </summary>
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;

        /// <summary>
        /// Win32 call used only by PreventSystemSleep.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        // LogData's calls overlap, so their writes to the log file take turns.
        private static readonly SemaphoreSlim logLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Root of the target drive, used both as a drive letter and as a path prefix. It needs its
        /// trailing backslash: E:\ gives E: for WMI and E:\sources\install.wim for the image.
        /// </summary>
        private string sUSBDrive;
        /// <summary>
        /// Drive name shown to the user in status text and error pages.
        /// </summary>
        private string sDiskDescription;
        /// <summary>
        /// Base URL; a file name is appended to it directly, so it needs its own trailing slash.
        /// </summary>
        private string sSourceUrl;
        /// <summary>
        /// Set to false in Window_Loaded, so the format step runs; true would go straight to the
        /// boot-file download.
        /// </summary>
        private bool bskipUSB;
        /// <summary>
        /// Lets TryLogSessionInfoOnce log only on the first response this window receives.
        /// </summary>
        private bool bSessionInfoLogged;

        /// <summary>
        /// One-shot timers: each tick handler stops its own timer first, so a tick defers a step
        /// onto the dispatcher instead of repeating it.
        /// </summary>
        private DispatcherTimer USBFormatTimer;
        private DispatcherTimer DownLoadHDITimer;
        /// <summary>
        /// Stall watchdog, replaced on every download start by StartDownloadCheckTimer.
        /// </summary>
        private DispatcherTimer downloadCheckTimer;

        /// <summary>
        /// Task of the latest DownloadFileWithResume call. A new call swaps itself in and waits for
        /// the old one to finish before it touches the same file.
        /// </summary>
        private Task activeDownloadTask;
        /// <summary>
        /// Failed attempts since the last progress or success; HandleDownloadError retries while it
        /// is below 3.
        /// </summary>
        private int autoRetryCount;
        /// <summary>
        /// True while a retry waits out its 5 s delay; cleared whenever a download starts or
        /// succeeds.
        /// </summary>
        private bool isAutoRetrying;
        /// <summary>
        /// Cancels a pending 5 s retry delay, so a start made meanwhile (such as Resume) is not
        /// followed by a second start from the retry.
        /// </summary>
        private CancellationTokenSource autoRetryCts;

        /// <summary>
        /// What the running download was started with; HandleDownloadError and the Resume button
        /// restart from these.
        /// </summary>
        private string currentDownloadURL;
        private string currentSavePath;
        private string currentSaveFileName;
        private string currentFileType;

        /// <summary>
        /// What ProcessDownloadFile works on. DownloadFileWithResume sets these, or
        /// StartSourceDownload does when the user keeps an existing copy.
        /// </summary>
        private string sDownloadFilePath;
        private string sDownloadFileName;
        private string sDownloadFolder;
        private string sDownloadFileType;

        /// <summary>
        /// Created once and reused for every download, including resumes and retries.
        /// </summary>
        private HttpClient resumableHttpClient;
        /// <summary>
        /// Source of the running attempt's token, which PauseResumableDownload cancels. An attempt
        /// clears it only if it still holds that attempt's own source, so a newer attempt's source
        /// is not lost.
        /// </summary>
        private CancellationTokenSource downloadCts;
        /// <summary>
        /// Response of the running attempt, cleared under the same ownership check as downloadCts.
        /// </summary>
        private HttpResponseMessage activeDownloadResponse;
        /// <summary>
        /// Size of the partial file when the attempt began, which is where the Range starts.
        /// downloadedBytes starts from it and grows with each write, so percentages cover the whole
        /// file.
        /// </summary>
        private long previouslyDownloadedBytes;
        private long downloadedBytes;
        private long totalFileSize;
        /// <summary>
        /// True when a Range request was sent; turned off again if the server answers 200 with the
        /// whole file.
        /// </summary>
        private bool isResumeDownload;
        /// <summary>
        /// isDownloadActive gates the stall watchdog. isDownloadPaused marks a user pause or an
        /// error waiting for Resume, and it stops a start that was queued behind an older attempt.
        /// </summary>
        private bool isDownloadActive;
        private bool isDownloadPaused;
        // Nothing gives the image's size, so it stays 0 and the size comes from the reply.
        private double dHDISizeGB = 0;
        /// <summary>
        /// Time of the last progress report from the read loop; the watchdog measures stalls from
        /// it.
        /// </summary>
        private DateTime lastProgressUpdateTime;
        /// <summary>
        /// Highest percentage written to the log, so each whole percent is logged at most once;
        /// StartSourceDownload resets it for each file.
        /// </summary>
        private int lastLoggedPercentage;

        public ProcessUSBWindows(string usbDrive, string diskDescription, string sourceUrl)
        {
            // Only stores the drive, its display name and the base URL; the work begins in
            // Window_Loaded.
            InitializeComponent();
            sUSBDrive = usbDrive;
            sDiskDescription = diskDescription;
            sSourceUrl = sourceUrl;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DebugConfig.Log("ProcessUSBWindows - Window_Loaded");

            // Prevent system sleep during operations
            PreventSystemSleep();

            // Initialize UI
            ProcessInfo.Text = "Initializing...";
            appVersion.Content = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Topmost = false;
            // Setting Topmost on and then off on each activation brings the window to the front
            // without leaving it always on top.
            Activated += (_, __) =>
            {
                Topmost = true;
                Topmost = false;
            };

            // Determine the workflow
            bskipUSB = false;

            // Execute workflow
            if (!bskipUSB)
            {
                DebugConfig.Log("Starting USB format process");

                // Disable suspend button during formatting
                SuspendBTN.IsEnabled = false;
                SuspendBTN.Opacity = 0.5;

                // Update status
                ProcessInfo.Text = $"{sDiskDescription} is formatting...";
                ExtensionMethods.Refresh(ProcessInfo);
                ProcessInfo.UpdateLayout();
                UpdateLayout();

                // Start USB format timer
                USBFormatTimer = new DispatcherTimer();
                // The format runs on the timer's first tick, 1 s after load, rather than inside
                // Loaded itself.
                USBFormatTimer.Tick += new EventHandler(USBFormatTimerProcess);
                USBFormatTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000);
                USBFormatTimer.Start();
            }
            else
            {
                DebugConfig.Log("Skipping USB format, starting download");

                // Skip format and go directly to preparation
                ProcessInfo.Text = "[DEBUG] Preparing download simulation...";
                ExtensionMethods.Refresh(ProcessInfo);
                ProcessInfo.UpdateLayout();
                UpdateLayout();

                DownloadUSBBootFiles();
            }

            // Created here but started only by ProcessDownloadFile once the boot files are on the
            // drive; its tick starts the system image download.
            DownLoadHDITimer = new DispatcherTimer();
            DownLoadHDITimer.Tick += new EventHandler(DownLoadHDITimerProcess);
            DownLoadHDITimer.Interval = new TimeSpan(0, 0, 0, 0, 1000);//1s
        }

        /// <summary>
        /// Downloads one file into savePath, appending to an existing partial file when the server
        /// honours a Range request, then hands the finished file to ProcessDownloadFile. The method
        /// is async void, so callers do not wait for it. Failures end in HandleDownloadError unless
        /// this attempt's own token was cancelled. isAutoRetry true keeps the retry count, so the
        /// three-retry limit holds across consecutive failures.
        /// </summary>
        private async void DownloadFileWithResume(string downloadUrl, string saveFileName, string savePath, bool isAutoRetry, string fileType)
        {
            // Completed in the finally block, so a later call can tell when this attempt has
            // released the file and the response.
            var completionSource = new TaskCompletionSource<bool>();
            Task previousTask = Interlocked.Exchange(ref activeDownloadTask, completionSource.Task);
            // A still-running older attempt is cancelled and given up to 15 s to exit, so two
            // attempts do not write the same file.
            if (previousTask != null && !previousTask.IsCompleted)
            {
                DebugConfig.Log("Previous download task still running, aborting it and waiting for exit...");
                PauseResumableDownload();
                Task finishedTask = await Task.WhenAny(previousTask, Task.Delay(15000));
                if (finishedTask != previousTask)
                {
                    DebugConfig.Log("Previous download task did not exit within 15s");
                    _ = LogData(ServiceLogPath, "Warning: previous download task did not exit within 15s");
                    PauseResumableDownload();
                }
            }

            // A Suspend press during that wait set isDownloadPaused, so this start is dropped;
            // Resume will start the download again.
            if (isDownloadPaused)
            {
                DebugConfig.Log("DownloadFileWithResume - paused during wait for previous task, abort start");
                completionSource.TrySetResult(true);
                return;
            }

            CancellationTokenSource cts = null;
            HttpResponseMessage response = null;
            try
            {
                try
                {
                    // A fresh start resets the retry budget and a retry keeps it. Any pending
                    // retry delay is cancelled so it cannot launch a second attempt.
                    if (!isAutoRetry)
                        Interlocked.Exchange(ref autoRetryCount, 0);
                    isAutoRetrying = false;
                    if (autoRetryCts != null)
                    {
                        autoRetryCts.Cancel();
                        autoRetryCts.Dispose();
                        autoRetryCts = null;
                    }

                    currentDownloadURL = downloadUrl;
                    currentSavePath = savePath;
                    currentSaveFileName = saveFileName;
                    currentFileType = fileType;

                    if (!Directory.Exists(savePath))
                        Directory.CreateDirectory(savePath);

                    string fullPath = Path.Combine(savePath, saveFileName);
                    sDownloadFilePath = fullPath;
                    sDownloadFileName = saveFileName;
                    sDownloadFolder = savePath;
                    sDownloadFileType = fileType;

                    // The 24 h timeout keeps a multi-gigabyte image on a slow link from hitting
                    // HttpClient's default limit; stalls are caught by the 60 s watchdog instead.
                    if (resumableHttpClient == null)
                    {
                        var handler = new HttpClientHandler();
                        resumableHttpClient = new HttpClient(handler);
                        resumableHttpClient.Timeout = TimeSpan.FromHours(24);
                        resumableHttpClient.DefaultRequestHeaders.UserAgent.ParseAdd("PrivobexRecoveryMediaUtility/2.0");
                    }

                    // Each attempt has its own token source, and downloadCts points at it so
                    // PauseResumableDownload can cancel it.
                    cts = new CancellationTokenSource();
                    downloadCts = cts;
                    previouslyDownloadedBytes = 0;

                    // Tries up to 10 times, 1 s apart, to open the file exclusively. After the
                    // tenth failure it goes on anyway and reads the length.
                    if (File.Exists(fullPath))
                    {
                        // Wait until a previous download has released the partial file
                        for (int attempt = 0; attempt < 10; attempt++)
                        {
                            try
                            {
                                using (new FileStream(fullPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                                {
                                }
                                break;
                            }
                            catch (IOException)
                            {
                                DebugConfig.Log($"Partial file still locked by previous download, waiting... ({attempt + 1}/10)");
                                await Task.Delay(1000);
                            }
                            catch (UnauthorizedAccessException)
                            {
                                DebugConfig.Log($"Partial file access denied, waiting... ({attempt + 1}/10)");
                                await Task.Delay(1000);
                            }
                        }

                        // The partial file's length is where the resume starts: 1,048,576 bytes
                        // gives the header Range: bytes=1048576-.
                        previouslyDownloadedBytes = new FileInfo(fullPath).Length;
                        DebugConfig.Log($"Found existing partial file: {previouslyDownloadedBytes} bytes");
                    }

                    var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
                    isResumeDownload = false;
                    if (previouslyDownloadedBytes > 0)
                    {
                        request.Headers.Range = new RangeHeaderValue(previouslyDownloadedBytes, null);
                        isResumeDownload = true;
                        DebugConfig.Log($"Resuming download from byte {previouslyDownloadedBytes}");
                    }

                    // The watchdog starts before the request is sent, so a server that never
                    // returns headers also counts as a stall after 60 s.
                    StartDownloadCheckTimer();
                    isDownloadActive = true;
                    isDownloadPaused = false;
                    downloadedBytes = previouslyDownloadedBytes;

                    // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                    // streamed to disk rather than buffered in memory.
                    response = await resumableHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                    activeDownloadResponse = response;
                    TryLogSessionInfoOnce();

                    // Only 200 and 206 count as success. Any other status, for example an error
                    // page, is thrown so it is never written into the file. A 416 reply to a
                    // ranged request means the saved bytes already reach the end of the file.
                    bool rangeAlreadyComplete = isResumeDownload && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable;
                    if (!rangeAlreadyComplete && response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.PartialContent)
                    {
                        _ = LogData(ServiceLogPath, $"Download HTTP error: {(int)response.StatusCode} {response.StatusCode} — 收到錯誤回應而非檔案 (檢查 CloudFront 權限 / User-Agent)");
                        throw new HttpRequestException($"Download failed: HTTP {(int)response.StatusCode} {response.StatusCode}");
                    }

                    // A 200 reply to a ranged request means the whole file is coming, so the
                    // counters restart at zero and the file is overwritten below.
                    if (response.StatusCode == HttpStatusCode.OK && previouslyDownloadedBytes > 0)
                    {
                        DebugConfig.Log("Server does not support Range requests, restarting download");
                        previouslyDownloadedBytes = 0;
                        downloadedBytes = 0;
                        isResumeDownload = false;
                    }
                    else if (response.StatusCode == HttpStatusCode.PartialContent)
                    {
                        DebugConfig.Log("Server supports Range requests, resuming download");
                    }

                    // A configured size is used for the image only when dHDISizeGB is above 0;
                    // otherwise the reply's length is used. A 206 body holds only the remaining
                    // bytes, so the saved part is added: 300 MB saved plus a Content-Length of 700
                    // MB gives 1000 MB. With no Content-Length the total is 0 and progress stays
                    // at 0%.
                    if (fileType == "WIMSOURCE" && dHDISizeGB > 0)
                    {
                        totalFileSize = (long)(dHDISizeGB * 1024 * 1024 * 1024);
                        DebugConfig.Log($"Using pre-configured file size for WIM: {totalFileSize} bytes ({dHDISizeGB:F2} GB)");
                    }
                    else
                    {
                        long contentLength = response.Content.Headers.ContentLength ?? 0;
                        if (isResumeDownload && response.StatusCode == HttpStatusCode.PartialContent)
                            totalFileSize = previouslyDownloadedBytes + contentLength;
                        else
                            totalFileSize = contentLength;
                        DebugConfig.Log($"File size from HTTP Response: {totalFileSize} bytes ({totalFileSize / 1024.0 / 1024.0:F2} MB)");
                    }
                    _ = LogData(ServiceLogPath, $"Total file size: {totalFileSize} bytes");

                    // A partial file that already reaches the expected size, or that the server
                    // has no more bytes for, is treated as done without reading the body.
                    if ((previouslyDownloadedBytes >= totalFileSize && totalFileSize > 0) || rangeAlreadyComplete)
                    {
                        DebugConfig.Log("File already fully downloaded");
                        isDownloadActive = false;
                        UpdateProgress("100");
                        ProcessInfo.Text = saveFileName + " Download Completed";
                        await Task.Delay(1000);
                        ProcessDownloadFile();
                        return;
                    }

                    // Append keeps the saved bytes only when resuming; otherwise Create truncates
                    // any old partial file.
                    FileMode fileMode = isResumeDownload && previouslyDownloadedBytes > 0 ? FileMode.Append : FileMode.Create;
                    using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                    using (var fileStream = new FileStream(fullPath, fileMode, FileAccess.Write, FileShare.None, 81920, true))
                    {
                        byte[] buffer = new byte[81920];
                        DateTime lastUiUpdate = DateTime.Now;
                        bool progressSeen = false;
                        int bytesRead;
                        while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cts.Token)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead, cts.Token);
                            downloadedBytes += bytesRead;

                            // Progress is pushed at most once every 100 ms. Each push also
                            // refreshes lastProgressUpdateTime, so a download that keeps receiving
                            // bytes is not flagged as stalled.
                            if ((DateTime.Now - lastUiUpdate).TotalMilliseconds > 100)
                            {
                                lastUiUpdate = DateTime.Now;
                                lastProgressUpdateTime = DateTime.Now;
                                // The first new bytes of an attempt reset the retry count, so
                                // after any progress three retries are allowed again.
                                if (!progressSeen && downloadedBytes > previouslyDownloadedBytes)
                                {
                                    progressSeen = true;
                                    Interlocked.Exchange(ref autoRetryCount, 0);
                                }

                                // Percentage of the whole file, rounded down by integer division:
                                // 750 of 1,000 bytes gives 75.
                                int percentage = totalFileSize > 0 ? (int)(downloadedBytes * 100 / totalFileSize) : 0;
                                Dispatcher.Invoke(() => UpdateProgress(percentage.ToString()));
                                if (percentage > lastLoggedPercentage)
                                {
                                    lastLoggedPercentage = percentage;
                                    _ = LogData(ServiceLogPath, $"Downloading Percentage: {percentage}%");
                                }
                            }
                        }
                    }

                    downloadCheckTimer?.Stop();
                    isDownloadActive = false;

                    // A stream that ends early without an error becomes an IOException. It then
                    // takes the retry path, and the next attempt resumes from the bytes already
                    // written.
                    if (totalFileSize > 0 && downloadedBytes < totalFileSize)
                    {
                        _ = LogData(ServiceLogPath, $"Download incomplete: {downloadedBytes:N0} / {totalFileSize:N0} bytes ({downloadedBytes * 100.0 / totalFileSize:F1}%), keeping flag for retry");
                        throw new IOException($"Download incomplete: received {downloadedBytes} bytes, expected {totalFileSize} bytes");
                    }

                    // The flag is removed only after a complete boot-files download, so a flag
                    // left on disk marks an unfinished zip for StartSourceDownload.
                    if (fileType == "USBSOURCE")
                    {
                        try
                        {
                            string flagPath = Path.Combine(sDownloadFolder.TrimEnd('\\'), ".bootsource_downloading");
                            if (File.Exists(flagPath))
                            {
                                File.Delete(flagPath);
                                _ = LogData(ServiceLogPath, "Download complete flag removed: " + flagPath);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Success clears all retry state, including any pending retry delay.
                    Interlocked.Exchange(ref autoRetryCount, 0);
                    isAutoRetrying = false;
                    if (autoRetryCts != null)
                    {
                        autoRetryCts.Cancel();
                        autoRetryCts.Dispose();
                        autoRetryCts = null;
                    }

                    Dispatcher.Invoke(() =>
                    {
                        UpdateProgress("100");
                        ProcessInfo.Text = saveFileName + " Download Completed";
                    });
                    // Leaves the completed text on screen for 3 s before extraction or copying
                    // begins.
                    await Task.Delay(3000);
                    ProcessDownloadFile();
                }
                catch (OperationCanceledException)
                {
                    // Cancellation comes from Suspend, the watchdog, a newer attempt or exit, and
                    // nothing is retried here. The timer is stopped only if no newer attempt has
                    // taken over downloadCts.
                    DebugConfig.Log("Download cancelled/paused");
                    if (downloadCts == cts)
                        downloadCheckTimer?.Stop();
                    if (isDownloadPaused)
                    {
                        DebugConfig.Log($"Download paused at {downloadedBytes} bytes");
                        _ = LogData(ServiceLogPath, $"Download paused at {downloadedBytes} bytes");
                    }
                }
                catch (HttpRequestException ex)
                {
                    // An HTTP error raised because this attempt's token was cancelled is treated
                    // as a cancellation, not as a failure to retry.
                    if (cts != null && cts.IsCancellationRequested)
                    {
                        DebugConfig.Log("Download aborted by cancellation (HTTP): " + ex.Message);
                        if (downloadCts == cts)
                            downloadCheckTimer?.Stop();
                    }
                    else
                    {
                        DebugConfig.Log("Download HTTP error: " + ex.Message);
                        downloadCheckTimer?.Stop();
                        HandleDownloadError(ex.Message);
                    }
                }
                catch (IOException ex)
                {
                    // Same rule for IO errors: a cancelled token means the error came from the
                    // cancellation.
                    if (cts != null && cts.IsCancellationRequested)
                    {
                        DebugConfig.Log("Download aborted by cancellation (IO): " + ex.Message);
                        if (downloadCts == cts)
                            downloadCheckTimer?.Stop();
                    }
                    else
                    {
                        DebugConfig.Log("Download IO error: " + ex.Message);
                        downloadCheckTimer?.Stop();
                        HandleDownloadError(ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception follows the same rule: retry only if the token was not
                    // cancelled.
                    if (cts != null && cts.IsCancellationRequested)
                    {
                        DebugConfig.Log("Download aborted by cancellation: " + ex.Message);
                        if (downloadCts == cts)
                            downloadCheckTimer?.Stop();
                    }
                    else
                    {
                        DebugConfig.Log("Download error: " + ex.Message);
                        downloadCheckTimer?.Stop();
                        HandleDownloadError(ex.Message);
                    }
                }
            }
            finally
            {
                // Clears the shared fields only while they still hold this attempt's objects, so a
                // newer attempt's response and token source stay in place.
                if (activeDownloadResponse == response)
                    activeDownloadResponse = null;
                try
                {
                    response?.Dispose();
                }
                catch
                {
                }

                if (downloadCts == cts)
                    downloadCts = null;
                try
                {
                    cts?.Dispose();
                }
                catch
                {
                }

                // Releases any newer call that is waiting for this attempt to exit.
                completionSource.TrySetResult(true);
            }
        }

        private void PreventSystemSleep()
        {
            // Keeps the system from sleeping while this thread's state is unchanged; only the
            // system flag is set, not the display flag.
            SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
        }

        private async void USBFormatTimerProcess(object sender, EventArgs e)
        {
            // Stops the timer so one tick formats only once; the format itself runs on a worker
            // thread. On failure, once the user presses Continue, the timer restarts and the next
            // tick formats again 1 s later.
            USBFormatTimer.Stop();
            bool bFormatted = await Task.Run(() => FormatUSBDrive());
            if (bFormatted)
            {
                _ = LogData(ServiceLogPath, sDiskDescription + " formatted as NTFS");
                // Suspend is re-enabled for the download, having been disabled while formatting.
                SuspendBTN.IsEnabled = true;
                SuspendBTN.Opacity = 1;
                DownloadUSBBootFiles();
            }
            else
            {
                ShowUSBRetryPage($"{sDiskDescription} could not be formatted.");
                USBFormatTimer.Start();
            }
        }

        /// <summary>
        /// Quick-formats the drive's volume as NTFS, so an image over 4 GB fits. False when the
        /// volume is gone, WMI fails or Format returns non-zero.
        /// </summary>
        private bool FormatUSBDrive()
        {
            try
            {
                // WMI stores DriveLetter without the backslash, so E:\ becomes E:.
                string driveLetter = sUSBDrive.TrimEnd('\\');
                using (ManagementClass volumeClass = new ManagementClass("Win32_Volume"))
                {
                    foreach (ManagementObject volume in volumeClass.GetInstances())
                    {
                        if (string.Equals(volume["DriveLetter"] as string, driveLetter, StringComparison.OrdinalIgnoreCase))
                        {
                            string label = volume["Label"] as string ?? "";
                            // The Format arguments are: file system NTFS, quick format on,
                            // 4096-byte clusters, the current label kept and compression off. A
                            // return value of 0 means success.
                            object result = volume.InvokeMethod("Format", new object[] { "NTFS", true, 4096u, label, false });
                            DebugConfig.Log("USB format result: " + result);
                            return Convert.ToUInt32(result) == 0;
                        }
                    }
                }
                DebugConfig.Log("USB format: volume " + driveLetter + " not found");
            }
            catch (Exception ex)
            {
                DebugConfig.Log("USB format error: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Shows USBRetryPage and returns when Continue is pressed; Exit ends the program.
        /// </summary>
        private void ShowUSBRetryPage(string message)
        {
            // Logged before the modal dialog blocks this thread.
            _ = LogData(ServiceLogPath, message);
            USBRetryPage retryPage = new USBRetryPage();
            retryPage.ErrorContent1.Content = message;
            retryPage.ErrorContent2.Content = "Please reconnect the USB drive and press Continue.";
            retryPage.ShowDialog();
        }

        private void DownloadUSBBootFiles()
        {
            // The boot files are the first download, and the only one that uses the flag file.
            StartSourceDownload("USBBoot.zip", "USBSOURCE");
        }

        private void DownLoadHDITimerProcess(object sender, EventArgs e)
        {
            // Runs once, after the boot files are on the drive, and re-enables Suspend, which
            // ProcessDownloadFile had disabled.
            DownLoadHDITimer.Stop();
            SuspendBTN.IsEnabled = true;
            SuspendBTN.Opacity = 1;
            StartSourceDownload("install.wim", "WIMSOURCE");
        }

        /// <summary>
        /// Downloads one file of the image folder, asking first whether a complete earlier copy
        /// should be fetched again. Only the boot files keep a flag while they download, so a flag
        /// beside a partial zip resumes it without asking.
        /// </summary>
        private void StartSourceDownload(string fileName, string fileType)
        {
            // Reset for each file, so the new file's percentages are logged again from 1%.
            lastLoggedPercentage = 0;
            bool bUseFlag = fileType == "USBSOURCE";
            string filePath = Path.Combine(DownloadPath, fileName);
            string flagPath = Path.Combine(DownloadPath.TrimEnd('\\'), ".bootsource_downloading");

            // A complete earlier copy prompts the question; for the boot files, "complete" means
            // no flag exists. Keeping the copy skips the download and goes straight to
            // ProcessDownloadFile. Redownloading deletes it so the download does not resume from
            // it.
            if (File.Exists(filePath) && !(bUseFlag && File.Exists(flagPath)))
            {
                DownloadConfirmationPopup confirmationPopup = new DownloadConfirmationPopup();
                confirmationPopup.Owner = this;
                if (bUseFlag)
                    confirmationPopup.SetUSBBootFilesMessage();
                else
                    confirmationPopup.SetSystemImageMessage();
                confirmationPopup.ShowDialog();

                if (!confirmationPopup.UserWantsRedownload)
                {
                    sDownloadFilePath = filePath;
                    sDownloadFileName = fileName;
                    sDownloadFolder = DownloadPath;
                    sDownloadFileType = fileType;
                    ProcessDownloadFile();
                    return;
                }
                File.Delete(filePath);
            }

            // The empty flag is written before the download starts and removed only by
            // DownloadFileWithResume once the zip is complete.
            if (bUseFlag)
            {
                Directory.CreateDirectory(DownloadPath);
                File.WriteAllText(flagPath, "");
            }
            ProcessInfo.Text = "Downloading " + fileName + "...";
            // Returns at once, because the download runs without being awaited.
            DownloadFileWithResume(sSourceUrl + fileName, fileName, DownloadPath, false, fileType);
        }

        /// <summary>
        /// Puts a completed download on the drive: the boot files are extracted to its root, the
        /// system image is copied to sources\install.wim.
        /// </summary>
        private async void ProcessDownloadFile()
        {
            // Suspend is disabled here, since only a download can be paused.
            SuspendBTN.IsEnabled = false;
            SuspendBTN.Opacity = 0.5;

            if (sDownloadFileType == "USBSOURCE")
            {
                ProcessInfo.Text = "Extracting the USB boot files to " + sDiskDescription + "...";
                try
                {
                    // Extraction runs on a worker thread so the window stays responsive; existing
                    // files on the drive are overwritten.
                    await Task.Run(() =>
                    {
                        using (ZipFile zip = ZipFile.Read(sDownloadFilePath))
                        {
                            zip.ExtractAll(sUSBDrive, ExtractExistingFileAction.OverwriteSilently);
                        }
                    });
                }
                catch (Exception ex)
                {
                    DebugConfig.Log("Extract error: " + ex.Message);
                    // ShowUSBRetryPage returns only when Continue is pressed, and then the same
                    // step runs again.
                    ShowUSBRetryPage("The USB boot files could not be written to " + sDiskDescription + ".");
                    ProcessDownloadFile();
                    return;
                }
                _ = LogData(ServiceLogPath, "USB boot files extracted to " + sUSBDrive);
                // Starts the one-shot timer whose tick downloads the system image 1 s later.
                DownLoadHDITimer.Start();
            }
            else if (sDownloadFileType == "WIMSOURCE")
            {
                ProcessInfo.Text = "Copying the system image to " + sDiskDescription + "...";
                // sUSBDrive needs its trailing backslash: E:\ gives E:\sources\install.wim.
                string destPath = sUSBDrive + @"sources\install.wim";
                try
                {
                    await Task.Run(() =>
                    {
                        // FileCopier never overwrites, so a partly copied image goes first.
                        Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                        if (File.Exists(destPath))
                            File.Delete(destPath);
                        FileCopier copier = new FileCopier(sDownloadFilePath, destPath);
                        // Progress arrives on the worker thread, so the bar is updated through
                        // Dispatcher.Invoke; the handler leaves Cancel unchanged.
                        copier.OnProgressChanged += (double Percentage, ref bool Cancel) =>
                        {
                            Dispatcher.Invoke(() => UpdateProgress(((int)Percentage).ToString()));
                        };
                        copier.Copy();
                    });
                }
                catch (Exception ex)
                {
                    DebugConfig.Log("Copy error: " + ex.Message);
                    ShowUSBRetryPage("The system image could not be copied to " + sDiskDescription + ".");
                    // Same as for extraction: after Continue, the copy is tried again from the
                    // start.
                    ProcessDownloadFile();
                    return;
                }
                _ = LogData(ServiceLogPath, "System image copied to " + destPath);
                // The bar is set to 100 whether or not the last progress report reached it.
                UpdateProgress("100");
                ProcessInfo.Text = "The recovery media is ready. You can remove " + sDiskDescription + ".";
            }
        }

        private void UpdateProgress(string percent)
        {
            // percent must be a whole-number string such as "42"; double.Parse reads it in the
            // current culture.
            ProcessProgressBar.Value = double.Parse(percent);
            ProgressPercent.Text = percent + "%";
        }

        private async Task LogData(string path, string message)
        {
            // Callers discard the returned task, so only the semaphore keeps two appends from
            // running at once.
            await logLock.WaitAsync();
            try
            {
                // Creating the folder first lets the very first line be written on a new machine.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                await File.AppendAllTextAsync(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
            catch (IOException ex)
            {
                // An IO failure goes only to the debug log; the semaphore is released in every
                // case.
                DebugConfig.Log("LogData error: " + ex.Message);
            }
            finally
            {
                logLock.Release();
            }
        }

        private void TryLogSessionInfoOnce()
        {
            // Reads currentDownloadURL, so it must run after DownloadFileWithResume has set it; it
            // logs the app version, OS and download host once per window.
            if (bSessionInfoLogged)
                return;
            bSessionInfoLogged = true;
            _ = LogData(ServiceLogPath, "App version: " + Assembly.GetExecutingAssembly().GetName().Version
                                        + ", OS: " + Environment.OSVersion
                                        + ", download host: " + new Uri(currentDownloadURL).Host);
        }

        /// <summary>
        /// Watches the running download every 5 s; 60 s without progress counts as a stall and
        /// goes through HandleDownloadError like any other failure.
        /// </summary>
        private void StartDownloadCheckTimer()
        {
            // Any old watchdog is stopped first so only one checks at a time, and the clock
            // restarts so the new attempt gets a full 60 s.
            downloadCheckTimer?.Stop();
            lastProgressUpdateTime = DateTime.Now;
            downloadCheckTimer = new DispatcherTimer();
            downloadCheckTimer.Interval = TimeSpan.FromSeconds(5);
            downloadCheckTimer.Tick += (sender, e) =>
            {
                // With the last progress at 0 s, the ticks at 5 s to 55 s pass and the tick at 60
                // s fires. A paused or finished download is never flagged.
                if (isDownloadActive && !isDownloadPaused && (DateTime.Now - lastProgressUpdateTime).TotalSeconds >= 60)
                {
                    downloadCheckTimer.Stop();
                    DebugConfig.Log("Download stalled");
                    _ = LogData(ServiceLogPath, $"Download stalled: no progress for 60 s at {downloadedBytes} bytes");
                    // The running attempt is cancelled before the error is handled, so a retry
                    // does not wait out the 15 s exit window.
                    PauseResumableDownload();
                    HandleDownloadError("Download stalled");
                }
            };
            downloadCheckTimer.Start();
        }

        /// <summary>
        /// Stops the running download. isDownloadPaused is left alone: it marks only a pause the
        /// user asked for.
        /// </summary>
        private void PauseResumableDownload()
        {
            try
            {
                // A finished attempt may already have disposed the token; cancelling then throws
                // and is skipped.
                downloadCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            isDownloadActive = false;
            downloadCheckTimer?.Stop();
        }

        private async void HandleDownloadError(string message)
        {
            _ = LogData(ServiceLogPath, "Download error: " + message);

            // Makes up to three automatic retries, each 5 s after a failure, and the count resets
            // whenever an attempt makes progress. Failures at counts 0, 1 and 2 give retries 1/3,
            // 2/3 and 3/3; the fourth failure in a row without new bytes marks the download paused
            // and shows the error page.
            if (autoRetryCount < 3)
            {
                int retry = Interlocked.Increment(ref autoRetryCount);
                isAutoRetrying = true;
                ProcessInfo.Text = $"Download failed, retrying ({retry}/3)...";

                CancellationTokenSource retryCts = new CancellationTokenSource();
                autoRetryCts = retryCts;
                try
                {
                    // The delay is cancelled if another start begins meanwhile, and then no retry
                    // is made.
                    await Task.Delay(5000, retryCts.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                DownloadFileWithResume(currentDownloadURL, currentSaveFileName, currentSavePath, true, currentFileType);
                return;
            }

            isDownloadPaused = true;
            // Resume restarts the download with a fresh retry budget.
            SuspendBTN.Content = "Resume";
            ErrorPage3 errorPage = new ErrorPage3();
            errorPage.Owner = this;
            errorPage.Title.Content = "Download Error";
            errorPage.ErrorContent1.Content = message;
            errorPage.ErrorContent2.Content = "Please check the network connection and press Resume.";
            errorPage.ShowDialog();
        }

        private void SuspendBTN_Click(object sender, RoutedEventArgs e)
        {
            // Pausing cancels the running attempt and keeps the partial file; Resume restarts from
            // that file with the retry count reset.
            if (!isDownloadPaused)
            {
                isDownloadPaused = true;
                PauseResumableDownload();
                SuspendBTN.Content = "Resume";
                ProcessSuspendedPopup suspendedPopup = new ProcessSuspendedPopup();
                suspendedPopup.Owner = this;
                suspendedPopup.ShowDialog();
            }
            else
            {
                isDownloadPaused = false;
                SuspendBTN.Content = "Suspend";
                DownloadFileWithResume(currentDownloadURL, currentSaveFileName, currentSavePath, false, currentFileType);
            }
        }

        private void CloseBTN_Click(object sender, RoutedEventArgs e)
        {
            ExitConfirmationPopup exitPopup = new ExitConfirmationPopup();
            exitPopup.Owner = this;
            exitPopup.ShowDialog();
            if (exitPopup.UserWantsExit)
            {
                // Cancels any running download before shutdown; the partial file stays in the
                // download folder.
                PauseResumableDownload();
                Application.Current.Shutdown();
            }
        }
    }
}
