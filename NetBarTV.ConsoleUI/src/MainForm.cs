/*
 * Builds a fixed-size admin window where the operator sets the server host, port and admin token.
 * From there the operator can preview and copy the TV page address, upload an MP4 to the server
 * and watch the server's machine and report counts. Settings are loaded into the controls once at
 * construction and written back only when Save is clicked. Status queries and uploads read the
 * current text boxes directly, so unsaved edits take effect at once. A WinForms timer, the Shown
 * event, the Test button and a finished upload all call RefreshAsync, which the _busy flag limits
 * to one query at a time. Uploads are guarded the same way by _uploading, and share a cancellation
 * source that closing the form cancels.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace NetBarTV.ConsoleUI
{
    /// <summary>管理端主窗口。</summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Set by SelectVideo; UploadVideoAsync checks again that the file still exists before
        /// using it.
        /// </summary>
        private string? _selectedVideoPath;
        /// <summary>
        /// True when the probe did not report H.264; it sends UploadVideoAsync through the
        /// transcoding branch before the upload.
        /// </summary>
        private bool _selectedNeedsTranscode;
        /// <summary>
        /// Re-entry guard for UploadVideoAsync. It is set before the first await and cleared in
        /// finally, so a second click during an upload returns at once.
        /// </summary>
        private bool _uploading;
        /// <summary>
        /// A new source is created for each upload and the previous one is disposed. Its token goes
        /// to both the transcoder and the upload call, and OnFormClosed cancels it.
        /// </summary>
        private CancellationTokenSource? _uploadCts;
        /// <summary>
        /// One client serves both status polling and uploads; it is disposed in OnFormClosed.
        /// </summary>
        private readonly ServerClient _client = new();
        /// <summary>
        /// A WinForms timer raises Tick on the UI thread, so its handler can update controls
        /// directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer _refreshTimer = new();
        private readonly TextBox _txtHost = new();
        private readonly NumericUpDown _numPort = new();
        private readonly TextBox _txtToken = new();
        private readonly CheckBox _chkShowToken = new();
        private readonly Button _btnSave = new();
        private readonly Button _btnTest = new();
        private readonly TextBox _txtTvUrl = new();
        private readonly Button _btnCopy = new();
        private readonly Button _btnSelect = new();
        private readonly Button _btnUpload = new();
        private readonly Label _lblFile = new();
        private readonly ProgressBar _progress = new();
        private readonly Label _lblUploadResult = new();
        private readonly CheckBox _chkAutoRefresh = new();
        private readonly Label _lblConnection = new();
        private readonly Label _lblOnline = new();
        private readonly Label _lblTotal = new();
        private readonly Label _lblUsage = new();
        private readonly Label _lblReports = new();
        private readonly Label _lblServerInfo = new();
        private readonly Label _lblLastRefresh = new();
        private readonly TextBox _txtError = new();
        private readonly StatusStrip _statusStrip = new();
        /// <summary>
        /// Every operation overwrites this text with its latest outcome.
        /// </summary>
        private readonly ToolStripStatusLabel _statusLabel = new("就绪");
        /// <summary>
        /// Re-entry guard for RefreshAsync. Timer ticks, Shown, the Test button and the refresh
        /// after an upload all go through it, and overlapping calls are dropped, not queued.
        /// </summary>
        private bool _busy;

        public MainForm()
        {
            // The controls must exist and be parented before LoadSettingsIntoUi writes the saved
            // values into them.
            BuildUi();
            LoadSettingsIntoUi();

            // 5000 ms matches the "5 seconds" caption on the auto-refresh check box.
            _refreshTimer.Interval = 5000;
            // The timer keeps ticking; the check box only decides whether a tick does anything, so
            // unchecking pauses polling without stopping the timer.
            _refreshTimer.Tick += async (_, _) =>
            {
                if (_chkAutoRefresh.Checked) await RefreshAsync(false);
            };
            _refreshTimer.Start();

            // Runs the first status query as soon as the window is visible, so the panel does not
            // wait for the first tick; false gives it the automatic-refresh status wording.
            Shown += async (_, _) => await RefreshAsync(false);
        }

        /// <summary>
        /// Places four group boxes and the status strip at absolute pixel positions inside a
        /// 760×776 client area. Moving one control means checking its neighbours in the same box by
        /// hand.
        /// </summary>
        private void BuildUi()
        {
            Text = "嗨族TV 吧台控制台 1.0";
            ClientSize = new Size(760, 776);
            // A fixed border and no maximize box keep the absolute layout from being stretched.
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 9F);
            BackColor = Color.FromArgb(246, 247, 249);

            // ---------- 连接区 ----------
            var gbConnection = new GroupBox
            {
                Text = "服务端连接",
                Left = 12,
                Top = 12,
                Width = 736,
                Height = 176
            };
            gbConnection.Controls.Add(MakeLabel("服务端 IP：", 18, 35));
            _txtHost.Left = 120;
            _txtHost.Top = 31;
            _txtHost.Width = 260;
            gbConnection.Controls.Add(_txtHost);

            gbConnection.Controls.Add(MakeLabel("端口：", 398, 35));
            _numPort.Left = 450;
            _numPort.Top = 31;
            _numPort.Width = 80;
            // 1–65535 is the valid TCP port range. LoadSettingsIntoUi clamps stored ports into the
            // same range, because NumericUpDown throws for a value outside Minimum and Maximum.
            _numPort.Minimum = 1;
            _numPort.Maximum = 65535;
            // Shown only until LoadSettingsIntoUi replaces it with the stored port.
            _numPort.Value = 5080;
            gbConnection.Controls.Add(_numPort);

            gbConnection.Controls.Add(MakeLabel("管理员 Token：", 18, 75));
            _txtToken.Left = 120;
            _txtToken.Top = 71;
            _txtToken.Width = 300;
            // The token is masked by default.
            _txtToken.UseSystemPasswordChar = true;
            gbConnection.Controls.Add(_txtToken);

            _chkShowToken.Text = "显示";
            _chkShowToken.Left = 430;
            _chkShowToken.Top = 73;
            _chkShowToken.AutoSize = true;
            // The mask is the inverse of the check box, so ticking it reveals the token.
            _chkShowToken.CheckedChanged += (_, _) => _txtToken.UseSystemPasswordChar = !_chkShowToken.Checked;
            gbConnection.Controls.Add(_chkShowToken);

            _btnSave.Text = "保存设置";
            _btnSave.Left = 120;
            _btnSave.Top = 116;
            _btnSave.Width = 110;
            _btnSave.Height = 34;
            // Saving is explicit; Test and Upload already use whatever is typed, saved or not.
            _btnSave.Click += (_, _) => SaveSettings();
            gbConnection.Controls.Add(_btnSave);

            _btnTest.Text = "测试连接";
            _btnTest.Left = 244;
            _btnTest.Top = 116;
            _btnTest.Width = 110;
            _btnTest.Height = 34;
            // The manual test uses the same RefreshAsync as auto refresh; true only changes the
            // status bar wording.
            _btnTest.Click += async (_, _) => await RefreshAsync(true);
            gbConnection.Controls.Add(_btnTest);

            var lblSecurity = MakeLabel("Token 使用 Windows DPAPI 加密保存（仅当前用户可解密）。", 372, 124);
            lblSecurity.ForeColor = Color.Gray;
            gbConnection.Controls.Add(lblSecurity);

            // ---------- 电视访问区 ----------
            var gbTv = new GroupBox
            {
                Text = "电视访问",
                Left = 12,
                Top = 196,
                Width = 736,
                Height = 88
            };
            gbTv.Controls.Add(MakeLabel("电视访问地址：", 18, 31));
            _txtTvUrl.Left = 130;
            _txtTvUrl.Top = 27;
            _txtTvUrl.Width = 500;
            // Read-only because UpdateTvUrl derives the address from the host and port.
            _txtTvUrl.ReadOnly = true;
            _txtTvUrl.BackColor = Color.White;
            gbTv.Controls.Add(_txtTvUrl);

            _btnCopy.Text = "复制地址";
            _btnCopy.Left = 642;
            _btnCopy.Top = 25;
            _btnCopy.Width = 80;
            _btnCopy.Height = 28;
            _btnCopy.Click += (_, _) => CopyTvUrl();
            gbTv.Controls.Add(_btnCopy);

            var lblTvTip = MakeLabel("大电视浏览器打开该地址即可显示机位大屏（只读接口，不需要 Token）。", 130, 58);
            lblTvTip.ForeColor = Color.Gray;
            gbTv.Controls.Add(lblTvTip);

            // ---------- 视频上传区 ----------
            var gbUpload = new GroupBox
            {
                Text = "视频上传（MP4，最长 30 秒，H.264）",
                Left = 12,
                Top = 292,
                Width = 736,
                Height = 126
            };

            _btnSelect.Text = "选择视频";
            _btnSelect.Left = 18;
            _btnSelect.Top = 26;
            _btnSelect.Width = 110;
            _btnSelect.Height = 32;
            _btnSelect.Click += (_, _) => SelectVideo();
            gbUpload.Controls.Add(_btnSelect);

            _btnUpload.Text = "上传视频";
            _btnUpload.Left = 136;
            _btnUpload.Top = 26;
            _btnUpload.Width = 110;
            _btnUpload.Height = 32;
            // Disabled until SelectVideo picks a file; the finally block of UploadVideoAsync turns
            // it back on after each attempt.
            _btnUpload.Enabled = false;
            _btnUpload.Click += async (_, _) => await UploadVideoAsync();
            gbUpload.Controls.Add(_btnUpload);

            _lblFile.Text = "尚未选择视频";
            _lblFile.Left = 262;
            _lblFile.Top = 33;
            _lblFile.Width = 450;
            // AutoEllipsis cuts a long info line short instead of letting it run over the progress
            // bar.
            _lblFile.AutoEllipsis = true;
            gbUpload.Controls.Add(_lblFile);

            gbUpload.Controls.Add(MakeLabel("上传进度：", 18, 71));
            _progress.Left = 100;
            _progress.Top = 66;
            _progress.Width = 610;
            _progress.Height = 20;
            _progress.Minimum = 0;
            // The bar shows a percentage, and the progress callback clamps reported values into
            // this range before assigning them.
            _progress.Maximum = 100;
            gbUpload.Controls.Add(_progress);

            _lblUploadResult.Text = "选择视频后可上传，成功后会加入大屏播放列表。";
            _lblUploadResult.Left = 18;
            _lblUploadResult.Top = 96;
            _lblUploadResult.Width = 700;
            _lblUploadResult.AutoEllipsis = true;
            _lblUploadResult.ForeColor = Color.FromArgb(80, 80, 80);
            gbUpload.Controls.Add(_lblUploadResult);

            // ---------- 状态区 ----------
            var gbStatus = new GroupBox
            {
                Text = "服务端状态",
                Left = 12,
                Top = 426,
                Width = 736,
                Height = 300
            };

            _chkAutoRefresh.Text = "自动刷新（5 秒）";
            _chkAutoRefresh.Left = 560;
            _chkAutoRefresh.Top = 22;
            _chkAutoRefresh.Width = 160;
            // Checked by default, so polling runs from the first tick.
            _chkAutoRefresh.Checked = true;
            gbStatus.Controls.Add(_chkAutoRefresh);

            // Each row puts its caption at x=20 and its value at x=180, with rows 30 px apart
            // starting at 54.
            AddStatusRow(gbStatus, "连接状态：", 54, _lblConnection);
            AddStatusRow(gbStatus, "在线机器：", 84, _lblOnline);
            AddStatusRow(gbStatus, "机器总数 / 离线：", 114, _lblTotal);
            AddStatusRow(gbStatus, "空闲 / 使用中：", 144, _lblUsage);
            AddStatusRow(gbStatus, "上报接收 / 拒绝：", 174, _lblReports);
            AddStatusRow(gbStatus, "服务端版本 / 时间：", 204, _lblServerInfo);
            AddStatusRow(gbStatus, "最后刷新：", 234, _lblLastRefresh);

            var lblErr = MakeLabel("失败原因：", 20, 266);
            gbStatus.Controls.Add(lblErr);
            _txtError.Left = 110;
            _txtError.Top = 264;
            _txtError.Width = 600;
            _txtError.Height = 24;
            _txtError.ReadOnly = true;
            _txtError.BackColor = Color.White;
            _txtError.BorderStyle = BorderStyle.FixedSingle;
            gbStatus.Controls.Add(_txtError);

            // Fills the panel with placeholders until the first query completes.
            ResetStatusValues();

            // ---------- 状态栏 ----------
            _statusStrip.Items.Add(_statusLabel);
            // The grip is hidden because the form cannot be resized.
            _statusStrip.SizingGrip = false;

            Controls.Add(gbConnection);
            Controls.Add(gbTv);
            Controls.Add(gbUpload);
            Controls.Add(gbStatus);
            Controls.Add(_statusStrip);

            // Pressing Enter in the form runs a connection test.
            AcceptButton = _btnTest;

            // 监听输入变化以刷新电视地址预览
            _txtHost.TextChanged += (_, _) => UpdateTvUrl();
            // Host and port edits recompute the TV address at once; the token plays no part in it.
            _numPort.ValueChanged += (_, _) => UpdateTvUrl();
        }

        /// <summary>
        /// Auto-sized so each caption's width follows its text; value labels are sized by
        /// AddStatusRow instead.
        /// </summary>
        private static Label MakeLabel(string text, int left, int top)
        {
            return new Label
            {
                Text = text,
                Left = left,
                Top = top,
                AutoSize = true
            };
        }

        private static void AddStatusRow(Control parent, string caption, int top, Label value)
        {
            // The caption sits 3 px lower so it lines up with the fixed-height value label placed
            // at top.
            parent.Controls.Add(MakeLabel(caption, 20, top + 3));
            value.Left = 180;
            value.Top = top;
            value.Width = 530;
            // A fixed 530×20 box keeps long values from resizing the label and shifting the
            // column.
            value.AutoSize = false;
            value.Height = 20;
            value.ForeColor = Color.FromArgb(60, 60, 60);
            parent.Controls.Add(value);
        }

        private void LoadSettingsIntoUi()
        {
            // Any warning from Load is shown in the error box and status bar, and the returned
            // settings are still applied.
            var settings = ConsoleSettings.Load(out var loadWarning);
            // A blank stored host falls back to the loopback address.
            _txtHost.Text = string.IsNullOrWhiteSpace(settings.Host) ? "127.0.0.1" : settings.Host;
            // Clamped because NumericUpDown throws outside its range; for example a stored 0
            // becomes 1 and 70000 becomes 65535.
            _numPort.Value = Math.Min(Math.Max(settings.Port, 1), 65535);
            // A null token becomes empty so the text box never receives null.
            _txtToken.Text = settings.AdminToken ?? string.Empty;
            if (!string.IsNullOrEmpty(loadWarning))
            {
                _txtError.Text = loadWarning;
                _statusLabel.Text = "配置提示";
            }
            // Refreshes the address from the loaded values whichever change events fired during
            // loading.
            UpdateTvUrl();
        }

        private void SaveSettings()
        {
            // Only the host is required; an empty token is saved as is, and the port control
            // already bounds the port.
            var host = _txtHost.Text.Trim();
            if (host.Length == 0)
            {
                MessageBox.Show(this, "请填写服务端 IP。", "无法保存", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Trimmed values are saved, so surrounding spaces never reach the settings.
            var settings = new ConsoleSettings
            {
                Host = host,
                Port = (int)_numPort.Value,
                AdminToken = _txtToken.Text.Trim()
            };

            try
            {
                // UpdateTvUrl and the success message run only if Save returns without throwing.
                settings.Save();
                UpdateTvUrl();
                _statusLabel.Text = "设置已保存";
                MessageBox.Show(this,
                    "设置已保存到：" + Environment.NewLine + ConsoleSettings.SettingsPath +
                    Environment.NewLine + Environment.NewLine +
                    "管理员 Token 已使用 Windows DPAPI 加密保存（仅当前 Windows 用户可解密）。",
                    "已保存", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // On failure the typed values stay in the controls so the user can retry.
                MessageBox.Show(this, "保存失败：" + ex.Message, "保存失败", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Probes the chosen file and shows its codec, duration and size. It also sets
        /// _selectedNeedsTranscode for the upload step. The upload button is enabled whichever
        /// message is shown; the messages only warn.
        /// </summary>
        private void SelectVideo()
        {
            using var dlg = new OpenFileDialog
            {
                Title = "选择要上传的视频",
                Filter = "MP4 视频 (*.mp4)|*.mp4",
                CheckFileExists = true,
                Multiselect = false
            };
            // Cancelling the dialog keeps the previous selection and flags unchanged.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            _selectedVideoPath = dlg.FileName;
            var info = new FileInfo(_selectedVideoPath);
            var probe = Mp4Probe.Probe(_selectedVideoPath);
            // A non-positive probe duration counts as unknown, so the 30-second check below is
            // skipped for it.
            var duration = probe.DurationSeconds > 0d ? probe.DurationSeconds : (double?)null;
            var durationText = duration.HasValue ? duration.Value.ToString("0.0") + " 秒" : "未知";
            // The codec is shown in upper case, or as "unknown" when the probe found none.
            var codecText = string.IsNullOrEmpty(probe.Codec) ? "未知" : probe.Codec!.ToUpperInvariant();
            // Any file the probe does not report as H.264 is marked for transcoding.
            _selectedNeedsTranscode = !probe.IsH264;

            _lblFile.Text = info.Name + "    编码：" + codecText + "    时长：" + durationText +
                            "    大小：" + FormatSize(info.Length);
            _lblFile.ForeColor = Color.FromArgb(60, 60, 60);
            // Clears the bar left over from an earlier upload.
            _progress.Value = 0;
            _btnUpload.Enabled = true;

            // The codec warning takes priority, so duration is not checked for files that need
            // transcoding.
            if (_selectedNeedsTranscode)
            {
                _lblUploadResult.ForeColor = Color.FromArgb(170, 100, 0);
                _lblUploadResult.Text = "检测到 " + codecText + " 编码，本公开候选暂不支持自动转码。请先准备 H.264、最长30秒的MP4。";
                return;
            }

            // 30.5 allows half a second over the 30-second limit. For example, 30.4 s gets the
            // normal message, while 30.6 s gets the red warning but can still be uploaded.
            if (duration.HasValue && duration.Value > 30.5)
            {
                _lblUploadResult.ForeColor = Color.FromArgb(190, 40, 40);
                _lblUploadResult.Text = $"该视频约 {duration.Value:0.0} 秒，超过 30 秒限制，服务端会拒绝。";
                return;
            }

            _lblUploadResult.ForeColor = Color.FromArgb(80, 80, 80);
            _lblUploadResult.Text = "编码兼容，点击“上传视频”开始。";
        }

        private async System.Threading.Tasks.Task UploadVideoAsync()
        {
            // A click during a running upload is ignored.
            if (_uploading) return;
            // The file may have been moved or deleted since it was selected, so it is checked
            // again here.
            if (string.IsNullOrWhiteSpace(_selectedVideoPath) || !File.Exists(_selectedVideoPath))
            {
                MessageBox.Show(this, "请先选择视频文件。", "未选择视频", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The token comes from the text box, not from the saved settings.
            var token = _txtToken.Text.Trim();
            if (token.Length == 0)
            {
                MessageBox.Show(this, "请先填写管理员 Token。", "缺少 Token", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Flags and buttons change before the first await, so neither a second upload nor a
            // manual test can start meanwhile. Timer ticks can still refresh through RefreshAsync.
            _uploading = true;
            _btnSelect.Enabled = false;
            _btnUpload.Enabled = false;
            _btnTest.Enabled = false;
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = 0;
            _lblUploadResult.ForeColor = Color.FromArgb(60, 60, 60);
            _lblUploadResult.Text = "正在准备上传…";
            _statusLabel.Text = "正在准备上传…";
            // The previous source is disposed before being replaced; OnFormClosed cancels
            // whichever one is current.
            _uploadCts?.Dispose();
            _uploadCts = new CancellationTokenSource();

            // Starts as the original file and is swapped for the converted output only after a
            // successful conversion.
            var uploadPath = _selectedVideoPath!;
            // Set only once a temp name is chosen; finally uses it to decide whether to delete a
            // file.
            string? transcodePath = null;
            // Only changes the wording of the success message.
            var transcoded = false;

            try
            {
                if (_selectedNeedsTranscode)
                {
                    // With no ffmpeg found, the method returns before any upload, and finally
                    // still restores the buttons.
                    if (FfmpegLocator.Find() == null)
                    {
                        _lblUploadResult.ForeColor = Color.FromArgb(190, 40, 40);
                        _lblUploadResult.Text = "公开候选版暂缓自动转码：第三方再分发材料待补齐。请选择已编码为 H.264、最长30秒的MP4。";
                        _statusLabel.Text = "自动转码暂缓，未上传";
                        return;
                    }

                    // Marquee, because the transcoder call takes no progress reporter.
                    _progress.Style = ProgressBarStyle.Marquee;
                    _lblUploadResult.ForeColor = Color.FromArgb(170, 100, 0);
                    _lblUploadResult.Text = "正在转换视频（H.264 / yuv420p / faststart）…";
                    _statusLabel.Text = "正在转换视频…";

                    // A subfolder of the user's temp path; CreateDirectory does nothing if it
                    // already exists.
                    var tempDir = Path.Combine(Path.GetTempPath(), "NetBarTV", "transcode");
                    Directory.CreateDirectory(tempDir);
                    // The cleaned original name plus the first 8 hex digits of a new GUID keeps
                    // repeated conversions from colliding. For example, "clip 1.mp4" becomes
                    // "clip_1_" followed by 8 hex digits and "_h264.mp4".
                    var safeName = MakeSafeBaseName(Path.GetFileNameWithoutExtension(_selectedVideoPath!));
                    transcodePath = Path.Combine(tempDir,
                        safeName + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + "_h264.mp4");

                    // Marquee 进度条下无法准确显示百分比，此处仅显示状态文字。
                    var transcodeResult = await FfmpegTranscoder.TranscodeAsync(
                        _selectedVideoPath!, transcodePath, _uploadCts.Token);

                    // Back to continuous so the upload percentage can be shown.
                    _progress.Style = ProgressBarStyle.Continuous;

                    // On failure the source is untouched and nothing is uploaded; finally still
                    // deletes any partial output.
                    if (!transcodeResult.Success)
                    {
                        _lblUploadResult.ForeColor = Color.FromArgb(190, 40, 40);
                        _lblUploadResult.Text = "转码失败：" + transcodeResult.Error + "（原始视频未修改）";
                        _statusLabel.Text = "转码失败，未上传";
                        return;
                    }

                    // The upload uses the output path the transcoder reports, not transcodePath.
                    uploadPath = transcodeResult.OutputPath!;
                    transcoded = true;
                    _progress.Value = 0;
                    _lblUploadResult.Text = "转换完成，正在上传视频…";
                    _statusLabel.Text = "正在上传视频…";
                }
                else
                {
                    _lblUploadResult.Text = "正在上传视频…";
                    _statusLabel.Text = "正在上传视频…";
                }

                // Progress<T> captures the UI context when it is created here and posts each
                // report back to it, so the lambda can set the bar directly. Clamping keeps values
                // inside the 0–100 range the bar accepts.
                var progress = new Progress<int>(value =>
                {
                    _progress.Value = Math.Min(100, Math.Max(0, value));
                });

                // Host and port are read again at call time, so edits made before the click apply.
                var result = await _client.UploadVideoAsync(
                    _txtHost.Text.Trim(),
                    (int)_numPort.Value,
                    token,
                    uploadPath,
                    progress,
                    _uploadCts.Token);

                if (result.Success)
                {
                    // Forced to 100 in case the last progress report fell short of it.
                    _progress.Value = 100;
                    _lblUploadResult.ForeColor = Color.FromArgb(0, 140, 60);
                    _lblUploadResult.Text = $"上传成功：{result.Title}（H.264，{result.DurationSeconds:0.0} 秒，{FormatSize(result.SizeBytes)}）" +
                                            (transcoded ? "，已自动转码并加入播放列表" : "，已加入播放列表") +
                                            $"（共 {result.PlaylistCount} 段）。";
                    _statusLabel.Text = "上传成功，已加入播放列表";
                    // Updates the status panel after the upload; the refresh is dropped if another
                    // one is still running.
                    await RefreshAsync(false);
                }
                else
                {
                    _progress.Value = 0;
                    _lblUploadResult.ForeColor = Color.FromArgb(190, 40, 40);
                    _lblUploadResult.Text = "上传失败：" + result.Message;
                    _statusLabel.Text = "上传失败";
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelling the source, as OnFormClosed does, ends up here. This catch comes
                // before the general one, which would otherwise take it.
                _lblUploadResult.ForeColor = Color.FromArgb(190, 40, 40);
                _lblUploadResult.Text = "操作已取消，未上传。";
                _statusLabel.Text = "已取消";
            }
            catch (Exception ex)
            {
                // Any other exception is shown with its type name and message, and the bar is
                // reset.
                _progress.Value = 0;
                _lblUploadResult.ForeColor = Color.FromArgb(190, 40, 40);
                _lblUploadResult.Text = "上传失败：" + ex.GetType().Name + " " + ex.Message;
                _statusLabel.Text = "上传失败";
            }
            finally
            {
                // Resets the style in case an exception left the bar in Marquee mid-conversion.
                _progress.Style = ProgressBarStyle.Continuous;
                // The temp file is removed on every exit path once a name was chosen, including
                // failed or cancelled conversions.
                if (!string.IsNullOrEmpty(transcodePath))
                {
                    try
                    {
                        if (File.Exists(transcodePath)) File.Delete(transcodePath);
                    }
                    catch (Exception)
                    {
                        // 清理临时文件失败不影响主流程
                    }
                }
                // All three buttons come back; Upload stays enabled so the same file can be sent
                // again.
                _uploading = false;
                _btnSelect.Enabled = true;
                _btnUpload.Enabled = true;
                _btnTest.Enabled = true;
            }
        }

        /// <summary>生成便于在临时文件名中使用的安全基础名（仅保留常规字符）。</summary>
        private static string MakeSafeBaseName(string name)
        {
            // Keeps letters, digits, '-', '_' and any character above 127, and turns everything
            // else into '_'. It then trims '_' and spaces from both ends. For example, "my video!"
            // becomes "my_video_" and then "my_video", while "!!!" trims to empty and falls back
            // to "video".
            var sb = new System.Text.StringBuilder();
            foreach (var ch in name)
            {
                if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch > 127)
                {
                    sb.Append(ch);
                }
                else
                {
                    sb.Append('_');
                }
                // Checked after appending, so the name is at most 40 characters before trimming.
                if (sb.Length >= 40) break;
            }
            var result = sb.ToString().Trim('_', ' ');
            return result.Length == 0 ? "video" : result;
        }

        private static string FormatSize(long bytes)
        {
            // Uses 1024-based units and one decimal below a GiB. For example, 1,572,864 bytes
            // shows "1.5 MB", and 512 bytes shows "0.5 KB" because anything under 1 MiB is in KB.
            if (bytes >= 1024L * 1024 * 1024) return (bytes / 1024.0 / 1024 / 1024).ToString("0.00") + " GB";
            if (bytes >= 1024L * 1024) return (bytes / 1024.0 / 1024).ToString("0.0") + " MB";
            return (bytes / 1024.0).ToString("0.0") + " KB";
        }

        private async System.Threading.Tasks.Task RefreshAsync(bool manual)
        {
            // The flag is set before any await, so a tick arriving while a request is pending
            // returns here at once.
            if (_busy) return;
            _busy = true;
            // Disabled while querying; a manual click would be dropped by _busy anyway.
            _btnTest.Enabled = false;
            _statusLabel.Text = "正在连接服务端…";

            var host = _txtHost.Text.Trim();
            var port = (int)_numPort.Value;
            var token = _txtToken.Text.Trim();

            // This early return sits outside the try/finally, so it restores the button and the
            // flag itself.
            if (host.Length == 0)
            {
                _lblConnection.Text = "未配置服务端 IP";
                _lblConnection.ForeColor = Color.FromArgb(190, 40, 40);
                _txtError.Text = "请填写服务端 IP 后点击“测试连接”。";
                _statusLabel.Text = "请先填写服务端 IP";
                _btnTest.Enabled = true;
                _busy = false;
                return;
            }

            try
            {
                // The token is sent even if empty. The result marks a rejected token through
                // Unauthorized, which ApplyFailure shows separately; only the finally below guards
                // this call.
                var result = await _client.GetStatusAsync(host, port, token);
                // A success without a status body is treated as a failure.
                if (result.Success && result.Status != null)
                {
                    ApplyStatus(result.Status);
                    _statusLabel.Text = manual ? "测试连接成功" : "状态已刷新";
                }
                else
                {
                    ApplyFailure(result);
                    _statusLabel.Text = manual ? "测试连接失败" : "自动刷新失败";
                }
                // Set on failures too, so this marks the last attempt, not the last success.
                _lblLastRefresh.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            finally
            {
                _btnTest.Enabled = true;
                _busy = false;
            }
        }

        private void ApplyStatus(ServerStatus status)
        {
            _lblConnection.Text = "正常（管理员鉴权通过）";
            _lblConnection.ForeColor = Color.FromArgb(0, 140, 60);
            _lblOnline.Text = $"{status.OnlineCount} 台";
            _lblTotal.Text = $"{status.MachineCount} 台 / 离线 {status.OfflineCount} 台";
            _lblUsage.Text = $"空闲 {status.IdleCount} 台 / 使用中 {status.InUseCount} 台";
            _lblReports.Text = $"接收 {status.ReportsAccepted} 次 / 拒绝 {status.ReportsRejected} 次";
            // No version shows a dash even if a time exists. With a version but no ServerTime, the
            // time part is left empty.
            _lblServerInfo.Text = string.IsNullOrEmpty(status.Version)
                ? "—"
                : $"{status.Version} / {status.ServerTime?.ToLocalTime():yyyy-MM-dd HH:mm:ss}";
            // Clears any error left from an earlier failed query.
            _txtError.Text = string.Empty;
        }

        private void ApplyFailure(ServerQueryResult result)
        {
            // A rejected token gets its own wording, and any other failure is a generic connection
            // error with details in the error box. All counts go back to dashes so stale numbers
            // never sit beside a failure.
            _lblConnection.Text = result.Unauthorized ? "管理员 Token 被拒绝" : "连接失败";
            _lblConnection.ForeColor = Color.FromArgb(190, 40, 40);
            _lblOnline.Text = "—";
            _lblTotal.Text = "—";
            _lblUsage.Text = "—";
            _lblReports.Text = "—";
            _lblServerInfo.Text = "—";
            _txtError.Text = result.Message;
        }

        private void ResetStatusValues()
        {
            // Unlike ApplyFailure, this also clears the last-refresh time and uses the neutral
            // colour.
            _lblConnection.Text = "尚未连接";
            _lblConnection.ForeColor = Color.FromArgb(60, 60, 60);
            _lblOnline.Text = "—";
            _lblTotal.Text = "—";
            _lblUsage.Text = "—";
            _lblReports.Text = "—";
            _lblServerInfo.Text = "—";
            _lblLastRefresh.Text = "—";
            _txtError.Text = string.Empty;
        }

        private void UpdateTvUrl()
        {
            var host = _txtHost.Text.Trim();
            if (host.Length == 0)
            {
                _txtTvUrl.Text = string.Empty;
                return;
            }
            // 去除协议与路径后构造电视访问地址
            if (host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                host = host.Substring("https://".Length);
            else if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                host = host.Substring("http://".Length);
            host = host.TrimEnd('/');
            var slashIndex = host.IndexOf('/');
            if (slashIndex >= 0) host = host.Substring(0, slashIndex);
            _txtTvUrl.Text = host.Length == 0
                ? string.Empty
                : $"http://{host}:{(int)_numPort.Value}/";
        }

        private void CopyTvUrl()
        {
            // An empty address means the host is blank or held only a scheme, hence the request
            // for the IP.
            if (string.IsNullOrWhiteSpace(_txtTvUrl.Text))
            {
                MessageBox.Show(this, "请先填写服务端 IP。", "没有可复制的地址", MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            try
            {
                // Clipboard access can fail, for example while another process holds the
                // clipboard, so errors are shown in a message box instead of escaping.
                Clipboard.SetText(_txtTvUrl.Text);
                _statusLabel.Text = "电视地址已复制到剪贴板";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "复制失败：" + ex.Message, "复制失败", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                // Stops a running conversion or upload; anything thrown by Cancel is ignored so
                // teardown continues.
                _uploadCts?.Cancel();
            }
            catch (Exception)
            {
                // 取消失败无需处理
            }
            _uploadCts?.Dispose();
            // Stopped so no further tick calls RefreshAsync after the window closes.
            _refreshTimer.Stop();
            _refreshTimer.Dispose();
            // Releases the client shared by polling and uploads.
            _client.Dispose();
            base.OnFormClosed(e);
        }
    }
}
