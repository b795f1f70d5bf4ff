/*
 * A dialog that fetches a JSON version manifest, checks the installer URL against a host
 * allow-list, downloads the setup with resumable retries into a temp cache, verifies its size and
 * SHA-256, then runs it and waits for it to exit. ExecuteFlowAsync drives the whole path and is
 * entered either from the form (Load or Retry, through StartFlow) or headless through
 * RunHeadlessAsync; the _running flag keeps only one run active at a time. Every screen update
 * goes through Ui, which does nothing in silent or dry-run mode, so the same flow works without a
 * visible window. ExitCode starts at 1 and is set to 0 on success or 2 on cancellation;
 * environment variables can override the manifest URL and name a file that receives a JSON result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SolviNo {
    internal class InstallerForm : Form {
        /// <summary>
        /// Case-insensitive host allow-list; IsAllowedUrl accepts a setup URL from these hosts only
        /// when it also uses https.
        /// </summary>
        private static readonly HashSet<string> AllowedHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "update-api.example",
            "downloads.example"
        };

        /// <summary>
        /// Chosen once from the UI culture; T uses it to pick between each pair of strings.
        /// </summary>
        private readonly bool _zh;
        /// <summary>
        /// Both flags make Ui skip every screen update. Silent also passes /S to the setup and
        /// skips launching the app afterwards; dry-run stops once the package is verified.
        /// </summary>
        private readonly bool _silent;
        private readonly bool _dryRun;

        private readonly Label _titleLbl;
        private readonly Label _statusLbl;
        private readonly Label _detailLbl;
        private readonly ProgressBarEx _bar;
        private readonly Button _retryBtn;
        private readonly Button _cancelBtn;
        private readonly System.Windows.Forms.Timer _pulseTimer;
        /// <summary>
        /// Replaced at the start of each run; Cancel and FormClosing cancel whichever source is
        /// current.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set for the length of ExecuteFlowAsync, so a second Load or Retry cannot start a
        /// parallel download into the same files.
        /// </summary>
        private bool _running;

        public int ExitCode { get; private set; }

        public InstallerForm(bool silent, bool dryRun) {
            _zh = System.Globalization.CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
            _silent = silent;
            _dryRun = dryRun;
            // Stays 1 unless the flow reaches success (0) or is cancelled (2), so any other ending
            // reports failure.
            ExitCode = 1;

            Text = _zh ? "EVNEREX 安装程序" : "EVNEREX Installer";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 210);
            BackColor = Color.FromArgb(17, 19, 24);
            ForeColor = Color.FromArgb(241, 245, 249);
            Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Regular);

            try {
                // If the icon can't be read from the executable, the form keeps its default icon.
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            } catch { }

            _titleLbl = new Label {
                Text = _zh ? "正在安装 EVNEREX" : "Installing EVNEREX",
                Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(24, 22),
                Size = new Size(412, 30)
            };

            _statusLbl = new Label {
                Text = _zh ? "正在获取最新版本信息…" : "Checking latest version...",
                ForeColor = Color.FromArgb(203, 213, 225),
                Location = new Point(24, 62),
                Size = new Size(412, 22)
            };

            _bar = new ProgressBarEx {
                Location = new Point(24, 96),
                Size = new Size(412, 10),
                Indeterminate = true
            };

            _detailLbl = new Label {
                Text = "",
                ForeColor = Color.FromArgb(148, 163, 184),
                Font = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Regular),
                Location = new Point(24, 114),
                Size = new Size(412, 36)
            };

            _retryBtn = new Button {
                Text = _zh ? "重试" : "Retry",
                Size = new Size(88, 32),
                Location = new Point(252, 158),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(59, 130, 246),
                ForeColor = Color.White,
                Visible = false
            };
            _retryBtn.FlatAppearance.BorderSize = 0;
            // Retry restarts the whole flow from the manifest fetch; StartFlow ignores the click
            // while a run is active.
            _retryBtn.Click += delegate { StartFlow(); };

            _cancelBtn = new Button {
                Text = _zh ? "取消" : "Cancel",
                Size = new Size(88, 32),
                Location = new Point(348, 158),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(36, 41, 54),
                ForeColor = Color.FromArgb(226, 232, 240)
            };
            _cancelBtn.FlatAppearance.BorderColor = Color.FromArgb(55, 65, 81);
            // Cancels any in-flight request and reports 2; a running flow also lands on 2 through
            // its OperationCanceledException handler.
            _cancelBtn.Click += delegate {
                if (_cts != null) _cts.Cancel();
                ExitCode = 2;
                Close();
            };

            Controls.AddRange(new Control[] { _titleLbl, _statusLbl, _bar, _detailLbl, _retryBtn, _cancelBtn });

            // Calls TickPulse on the bar every 40 ms, about 25 times a second, for as long as the
            // form is open.
            _pulseTimer = new System.Windows.Forms.Timer { Interval = 40 };
            _pulseTimer.Tick += delegate { _bar.TickPulse(); };
            _pulseTimer.Start();

            // Showing the form starts the download at once, with no user action needed.
            Load += delegate { StartFlow(); };
            // Closing the window, by Cancel, the title bar or the flow itself, cancels pending
            // work and stops the pulse timer.
            FormClosing += delegate {
                if (_cts != null) _cts.Cancel();
                _pulseTimer.Stop();
            };
        }

        /// <summary>
        /// Turns the proxy off only when the manifest URL is loopback, so a local test server is
        /// reached directly; any other URL uses the default proxy settings. The client is shared by
        /// the manifest request and the download.
        /// </summary>
        private HttpClient CreateHttpClient(string manifestUrl) {
            var handler = new HttpClientHandler();
            Uri mu;
            if (Uri.TryCreate(manifestUrl, UriKind.Absolute, out mu) &&
                (mu.IsLoopback || string.Equals(mu.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase))) {
                handler.UseProxy = false;
            }
            var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SolviNo/1.0");
            return http;
        }

        /// <summary>
        /// Entry point when no form is shown: Ui finds no window handle and skips all updates, so
        /// only ExitCode and the optional result file carry the outcome.
        /// </summary>
        public async Task<int> RunHeadlessAsync() {
            _cts = new CancellationTokenSource();
            await ExecuteFlowAsync(_cts.Token);
            return ExitCode;
        }

        /// <summary>
        /// The _running check comes before _cts is replaced, so a repeated Load or Retry cannot
        /// swap out the token source the active run depends on, which would leave Cancel unable to
        /// stop it.
        /// </summary>
        private async void StartFlow() {
            if (_running) return;
            _cts = new CancellationTokenSource();
            await ExecuteFlowAsync(_cts.Token);
        }

        private async Task ExecuteFlowAsync(CancellationToken ct) {
            // Repeats the guard because RunHeadlessAsync enters here without going through
            // StartFlow.
            if (_running) return;
            _running = true;
            Ui(() => {
                _retryBtn.Visible = false;
                _cancelBtn.Enabled = true;
                _bar.Indeterminate = true;
                _statusLbl.Text = T("正在连接服务器获取最新版本…", "Connecting to server...");
                _detailLbl.Text = "";
            });

            string tmpSetup = null;
            string finalSetup = null;

            try {
                // Sets TLS 1.2 for the whole process before the first request is made.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                string manifestUrl = GetManifestUrl();
                using (var http = CreateHttpClient(manifestUrl)) {
                    var m = await FetchManifestAsync(http, manifestUrl, ct);
                    // The setup URL comes from the remote manifest, so it must pass the allow-list
                    // before anything is downloaded from it.
                    if (!IsAllowedUrl(m.SetupUrl, manifestUrl))
                        throw new Exception(T("安装包下载地址不在官方域名白名单内", "Installer URL is not on an allowed official host"));

                    Ui(() => {
                        _titleLbl.Text = T("正在安装 EVNEREX " + m.Version, "Installing EVNEREX " + m.Version);
                        _statusLbl.Text = T("准备下载组件…", "Preparing download...");
                    });

                    string cacheDir = Path.Combine(Path.GetTempPath(), "EVNEREX_SetupCache");
                    Directory.CreateDirectory(cacheDir);
                    // Replaces every character outside letters, digits, dot, underscore and dash,
                    // so "2.0 beta/x" becomes "2.0_beta_x" and can't leave the cache folder.
                    // FetchManifestAsync turns a missing version into "", not null, which yields
                    // an empty version segment in the file name.
                    string safeVer = Regex.Replace(m.Version ?? "latest", "[^0-9A-Za-z._-]", "_");
                    // The download goes to a .part file and is renamed only after the size and
                    // hash checks pass, so the final name only ever holds a verified package.
                    tmpSetup = Path.Combine(cacheDir, "EVNEREX-" + safeVer + "-win-x64-setup.exe.part");
                    finalSetup = Path.Combine(cacheDir, "EVNEREX-" + safeVer + "-win-x64-setup.exe");

                    bool needDownload = true;
                    // A cached file is reused only when the manifest gives a positive size that
                    // matches and the hash then matches too; a wrong hash deletes the file and
                    // forces a fresh download.
                    if (File.Exists(finalSetup) && m.SetupSize > 0 && new FileInfo(finalSetup).Length == m.SetupSize) {
                        Ui(() => _statusLbl.Text = T("发现本地完整缓存，正在校验…", "Verifying cached installer..."));
                        string cached = await ComputeSha256Async(finalSetup, ct);
                        if (string.Equals(cached, m.SetupSha256, StringComparison.OrdinalIgnoreCase)) {
                            needDownload = false;
                        } else {
                            try { File.Delete(finalSetup); } catch { }
                        }
                    }

                    if (needDownload) {
                        await DownloadWithResumeAsync(http, m, tmpSetup, ct);
                        Ui(() => {
                            _bar.Value = 100;
                            _statusLbl.Text = T("正在校验安装包完整性（SHA256）…", "Verifying package integrity (SHA256)...");
                            _detailLbl.Text = "";
                        });
                        // Size is checked before hashing so an obviously wrong file fails fast,
                        // and the .part is deleted so the next attempt starts from zero instead of
                        // resuming bad data.
                        long got = new FileInfo(tmpSetup).Length;
                        if (m.SetupSize > 0 && got != m.SetupSize) {
                            try { File.Delete(tmpSetup); } catch { }
                            throw new Exception(T($"下载文件大小不符（期望 {m.SetupSize}，实际 {got}），请重试", $"Size mismatch (expected {m.SetupSize}, got {got}). Please retry."));
                        }
                        string dlHash = await ComputeSha256Async(tmpSetup, ct);
                        // A manifest without a hash fails here, so a download never passes
                        // verification without a published SHA-256 to compare against.
                        if (string.IsNullOrWhiteSpace(m.SetupSha256) || !string.Equals(dlHash, m.SetupSha256.Trim(), StringComparison.OrdinalIgnoreCase)) {
                            try { File.Delete(tmpSetup); } catch { }
                            throw new Exception(T("安装包 SHA256 校验未通过，请点击重试", "SHA256 verification failed. Please retry."));
                        }
                        // File.Move throws if the target exists, so a stale final file is removed
                        // first.
                        if (File.Exists(finalSetup)) File.Delete(finalSetup);
                        File.Move(tmpSetup, finalSetup);
                    }

                    // Dry-run ends here with success, before the setup is started. Backslashes in
                    // the path are doubled so the hand-built JSON stays valid.
                    if (_dryRun) {
                        var dryOut = Environment.GetEnvironmentVariable("EVNEREX_BOOTSTRAP_DRYRUN_OUT");
                        if (!string.IsNullOrWhiteSpace(dryOut)) {
                            File.WriteAllText(dryOut, $"{{\"ok\":true,\"version\":\"{m.Version}\",\"file\":\"{finalSetup.Replace("\\", "\\\\")}\"}}");
                        }
                        ExitCode = 0;
                        Ui(() => Close());
                        return;
                    }

                    Ui(() => {
                        _bar.Indeterminate = true;
                        _cancelBtn.Enabled = false;
                        _statusLbl.Text = T($"正在安装 EVNEREX {m.Version}，请稍候…", $"Installing EVNEREX {m.Version}...");
                        _detailLbl.Text = T("安装完成后将自动打开 EVNEREX", "EVNEREX will launch automatically when finished");
                    });
                    // Starts the setup through the shell with /S when silent and /P otherwise.
                    var psi = new ProcessStartInfo {
                        FileName = finalSetup,
                        Arguments = _silent ? "/S" : "/P",
                        UseShellExecute = true
                    };
                    using (var proc = Process.Start(psi)) {
                        if (proc == null) throw new Exception(T("未能启动安装程序", "Failed to start installer"));
                        // WaitForExit blocks, so it runs on a pool thread to keep the UI
                        // responsive. The wait does not observe the token; Cancel was disabled
                        // just before this step.
                        await Task.Run(() => proc.WaitForExit());
                        // The setup is deleted after it exits whatever its exit code, so a retry
                        // after a failed install downloads the package again.
                        try { File.Delete(finalSetup); } catch { }
                        if (proc.ExitCode != 0) {
                            throw new Exception(T("安装未完成（退出码 " + proc.ExitCode + "），请重试", "Installation did not finish (exit code " + proc.ExitCode + ")."));
                        }
                    }

                    // Launches the installed app from the per-user Programs folder only if that
                    // exe exists; a failure to start it is ignored and still counts as success.
                    if (!_silent) {
                        string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "EVNEREX", "EVNEREX.exe");
                        if (File.Exists(exe)) {
                            try { Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true })?.Dispose(); } catch { }
                        }
                    }
                    ExitCode = 0;
                    Ui(() => Close());
                }
            } catch (OperationCanceledException) {
                // No UI update on cancel, since the form is already closing.
                ExitCode = 2;
            } catch (Exception ex) {
                ExitCode = 1;
                // Without a visible window the error goes to the same result file as dry-run, with
                // the message passed through JavaScriptSerializer so quotes and newlines are
                // escaped, and the form closes with ExitCode 1.
                if (_silent || _dryRun) {
                    var dryOut = Environment.GetEnvironmentVariable("EVNEREX_BOOTSTRAP_DRYRUN_OUT");
                    if (!string.IsNullOrWhiteSpace(dryOut)) {
                        try { File.WriteAllText(dryOut, "{\"ok\":false,\"error\":" + new JavaScriptSerializer().Serialize(ex.Message) + "}"); } catch { }
                    }
                    Ui(() => Close());
                } else {
                    // Interactive mode keeps the window open, shows the message and offers Retry.
                    Ui(() => {
                        _bar.Indeterminate = false;
                        _bar.Value = 0;
                        _statusLbl.Text = T("下载或安装失败", "Download or installation failed");
                        _detailLbl.Text = ex.Message;
                        _retryBtn.Visible = true;
                        _cancelBtn.Enabled = true;
                    });
                }
            } finally {
                // Cleared on every exit path, including errors, so Retry works after a failure.
                _running = false;
            }
        }

        private string T(string zh, string en) {
            return _zh ? zh : en;
        }

        /// <summary>
        /// BeginInvoke queues the action without waiting, and its exceptions are swallowed, which
        /// covers the form being disposed between the check and the call. Continuations that
        /// already run on the UI thread execute the action directly.
        /// </summary>
        private void Ui(Action a) {
            if (_silent || _dryRun || IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired) {
                try { BeginInvoke(a); } catch { }
            } else {
                a();
            }
        }

        private string GetManifestUrl() {
            var env = Environment.GetEnvironmentVariable("EVNEREX_BOOTSTRAP_MANIFEST_URL");
            if (!string.IsNullOrWhiteSpace(env)) {
                if (env.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    env.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                    return env.Trim();
                }
            }
            return "https://update-api.example/v1/update/win";
        }

        private bool IsAllowedUrl(string raw, string manifestUrl) {
            Uri u;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out u)) return false;
            if (string.Equals(u.Scheme, "https", StringComparison.OrdinalIgnoreCase) && AllowedHosts.Contains(u.Host))
                return true;
            var envMan = Environment.GetEnvironmentVariable("EVNEREX_BOOTSTRAP_MANIFEST_URL");
            Uri mu;
            if (!string.IsNullOrWhiteSpace(envMan) && Uri.TryCreate(manifestUrl, UriKind.Absolute, out mu) &&
                string.Equals(u.Scheme, mu.Scheme, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(u.Host, mu.Host, StringComparison.OrdinalIgnoreCase) &&
                u.Port == mu.Port) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Missing or null fields become "" or 0. setupSize goes through Convert.ToInt64, so a
        /// number or numeric string works and anything else throws, ending in the generic failure
        /// path.
        /// </summary>
        private async Task<ManifestInfo> FetchManifestAsync(HttpClient http, string url, CancellationToken ct) {
            using (var resp = await http.GetAsync(url, ct)) {
                resp.EnsureSuccessStatusCode();
                string json = await resp.Content.ReadAsStringAsync();
                var ser = new JavaScriptSerializer();
                var d = ser.Deserialize<Dictionary<string, object>>(json);
                // Deserialize returns null when the JSON body is the literal null.
                if (d == null) throw new Exception(T("版本清单格式无效", "Invalid version manifest"));
                var m = new ManifestInfo {
                    Version = d.ContainsKey("version") && d["version"] != null ? d["version"].ToString() : "",
                    SetupUrl = d.ContainsKey("setupUrl") && d["setupUrl"] != null ? d["setupUrl"].ToString() : "",
                    SetupSha256 = d.ContainsKey("setupSha256") && d["setupSha256"] != null ? d["setupSha256"].ToString() : "",
                    SetupSize = d.ContainsKey("setupSize") && d["setupSize"] != null ? Convert.ToInt64(d["setupSize"]) : 0
                };
                if (string.IsNullOrWhiteSpace(m.SetupUrl))
                    throw new Exception(T("云端暂未配置在线安装地址", "Online installer URL is not configured yet"));
                return m;
            }
        }

        /// <summary>
        /// Tries up to three times with a 1.5 s pause between attempts. Each attempt resumes from
        /// the current length of the .part file with a Range header, so bytes written by a failed
        /// attempt are kept.
        /// </summary>
        private async Task DownloadWithResumeAsync(HttpClient http, ManifestInfo m, string partFile, CancellationToken ct) {
            Exception lastEx = null;
            for (int attempt = 1; attempt <= 3; attempt++) {
                ct.ThrowIfCancellationRequested();
                bool retrying = false;
                try {
                    long existing = File.Exists(partFile) ? new FileInfo(partFile).Length : 0L;
                    // A .part longer than the expected size can't be a prefix of the package, so
                    // it is discarded and the download restarts.
                    if (m.SetupSize > 0 && existing > m.SetupSize) { File.Delete(partFile); existing = 0; }
                    // The file is already complete from an earlier attempt, so no request is sent.
                    if (m.SetupSize > 0 && existing == m.SetupSize) return;
                    using (var req = new HttpRequestMessage(HttpMethod.Get, m.SetupUrl)) {
                        if (existing > 0) {
                            req.Headers.Range = new RangeHeaderValue(existing, null);
                        }
                        using (var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)) {
                            // Appending is done only when a range was asked for and the server
                            // answered 206. A 200 means the full body is coming, so the file is
                            // recreated and the count starts at 0; other statuses throw.
                            bool resuming = (resp.StatusCode == HttpStatusCode.PartialContent) && existing > 0;
                            if (!resuming && resp.StatusCode != HttpStatusCode.OK) {
                                resp.EnsureSuccessStatusCode();
                            }
                            long csize = resp.Content.Headers.ContentLength ?? 0L;
                            // The manifest size wins; otherwise, when resuming, the total is the
                            // existing bytes plus Content-Length, so 40 MB already on disk plus a
                            // 60 MB body gives 100 MB. With neither known, total is 0 and the
                            // percentage stays 0.
                            long total = m.SetupSize > 0 ? m.SetupSize : (resuming ? existing + csize : csize);
                            long soFar = resuming ? existing : 0L;
                            using (var rs = await resp.Content.ReadAsStreamAsync())
                            using (var fs = new FileStream(partFile, resuming ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 81920, true)) {
                                var buf = new byte[65536];
                                var sw = Stopwatch.StartNew();
                                long lastBytes = soFar;
                                long lastTick = 0;
                                int r;
                                while ((r = await rs.ReadAsync(buf, 0, buf.Length, ct)) > 0) {
                                    await fs.WriteAsync(buf, 0, r, ct);
                                    soFar += r;
                                    long now = sw.ElapsedMilliseconds;
                                    // Screen updates are throttled to one every 180 ms, plus one
                                    // when the total is reached.
                                    if (now - lastTick >= 180 || (total > 0 && soFar >= total)) {
                                        // Elapsed time is floored at 0.05 s so the speed never
                                        // divides by a near-zero interval; 3 MB over 0.2 s reads
                                        // as 15 MB/s.
                                        double dt = Math.Max(0.05, (now - lastTick) / 1000.0);
                                        double speedMb = ((soFar - lastBytes) / (1024.0 * 1024.0)) / dt;
                                        lastBytes = soFar;
                                        lastTick = now;
                                        // Capped at 99.9 so the bar reaches 100 only after the
                                        // loop, when the flow sets it; 50 of 200 MB shows 25.
                                        double pct = total > 0 ? Math.Min(99.9, soFar * 100.0 / total) : 0;
                                        double curMb = soFar / (1024.0 * 1024.0);
                                        double totMb = total / (1024.0 * 1024.0);
                                        // pct, curMb, totMb and speedMb are declared inside the
                                        // loop, so each queued update captures its own values even
                                        // though it runs later.
                                        Ui(() => {
                                            _bar.Value = pct;
                                            _statusLbl.Text = T($"正在下载组件 {pct:0}%…", $"Downloading components {pct:0}%...");
                                            if (total > 0) {
                                                _detailLbl.Text = $"{curMb:0.0} MB / {totMb:0.0} MB  ·  {speedMb:0.0} MB/s";
                                            } else {
                                                _detailLbl.Text = $"{curMb:0.0} MB  ·  {speedMb:0.0} MB/s";
                                            }
                                        });
                                    }
                                }
                                // A stream that ends early is treated as a network failure, so the
                                // next attempt resumes from what was written.
                                if (total > 0 && soFar < total) {
                                    throw new IOException($"Incomplete stream: {soFar}/{total}");
                                }
                            }
                        }
                    }
                    return;
                } catch (OperationCanceledException) {
                    throw;
                } catch (Exception ex) {
                    lastEx = ex;
                    if (attempt < 3) {
                        retrying = true;
                        Ui(() => _detailLbl.Text = T($"网络波动，正在断点续传重试（{attempt + 1}/3）…", $"Network interrupted, resuming ({attempt + 1}/3)..."));
                    }
                }
                // The delay uses the token, so cancelling during the pause ends the download
                // immediately.
                if (retrying) await Task.Delay(1500, ct);
            }
            throw lastEx ?? new Exception(T("下载失败", "Download failed"));
        }

        /// <summary>
        /// Hashes the file in 128 KB chunks on a pool thread, checking for cancellation after each
        /// read, and returns 64 lowercase hex characters that the callers compare
        /// case-insensitively.
        /// </summary>
        private static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct) {
            return await Task.Run(() => {
                using (var sha = SHA256.Create())
                using (var fs = File.OpenRead(filePath)) {
                    byte[] buf = new byte[131072];
                    int n;
                    while ((n = fs.Read(buf, 0, buf.Length)) > 0) {
                        ct.ThrowIfCancellationRequested();
                        sha.TransformBlock(buf, 0, n, null, 0);
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                }
            }, ct);
        }
    }
}
