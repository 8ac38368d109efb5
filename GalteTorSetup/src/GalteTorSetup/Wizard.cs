using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace GalteTorSetup
{
    /// <summary>
    /// 安装向导：欢迎、WebView2 检测、安装目录、安装进度、完成，共五页。
    /// </summary>
    internal sealed class SetupForm : Form
    {
        private int _page;
        private bool _busy;
        private readonly StringBuilder _log = new StringBuilder();
        private readonly BaHeader _header = new BaHeader();
        private readonly HeaderOverlay _band = new HeaderOverlay();
        private readonly Label _title = new Label();
        private readonly Label _body = new Label();
        private readonly Label _status = new Label();
        private readonly RoundBox _box = new RoundBox();
        private readonly TextBox _dir = new TextBox();
        private readonly FlatTextButton _browse = new FlatTextButton();
        private readonly BaBar _bar = new BaBar();
        private readonly TextBox _logView = new TextBox();
        private readonly CheckBox _run = new CheckBox();
        private readonly FlatTextButton _retry = new FlatTextButton();
        private readonly FlatTextButton _detail = new FlatTextButton();
        private readonly FlatTextButton _saveLog = new FlatTextButton();
        private readonly FlatTextButton _copyLog = new FlatTextButton();
        private readonly FlatTextButton _cancel = new FlatTextButton();
        private readonly FlatTextButton _back = new FlatTextButton();
        private readonly GoldButton _next = new GoldButton();

        public SetupForm()
        {
            Text = string.Format(Lang.LogTitle, Lang.AppName + " " + Lang.ProductVersion);
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            ClientSize = new Size(Dpi.Px(640), Dpi.Px(470));
            Font = new Font("Microsoft YaHei UI", 9.5f);
            try
            {
                using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(SetupProgram.ResIcon))
                {
                    if (s != null)
                    {
                        Icon = new Icon(s);
                    }
                }
            }
            catch
            {
            }

            _header.SetBounds(0, 0, ClientSize.Width, Dpi.Px(120));
            _band.SetBounds(0, 0, ClientSize.Width, Dpi.Px(56));
            _title.SetBounds(Dpi.Px(32), Dpi.Px(132), Dpi.Px(576), Dpi.Px(32));
            _title.Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold);
            _title.ForeColor = Color.FromArgb(30, 42, 60);
            _body.SetBounds(Dpi.Px(32), Dpi.Px(170), Dpi.Px(576), Dpi.Px(150));
            _body.ForeColor = Color.FromArgb(60, 70, 88);
            _status.SetBounds(Dpi.Px(32), Dpi.Px(330), Dpi.Px(576), Dpi.Px(40));
            _status.ForeColor = Color.FromArgb(104, 118, 140);
            _box.SetBounds(Dpi.Px(32), Dpi.Px(270), Dpi.Px(576), Dpi.Px(48));
            _dir.SetBounds(Dpi.Px(12), Dpi.Px(13), Dpi.Px(460), Dpi.Px(24));
            _dir.BorderStyle = BorderStyle.None;
            _dir.BackColor = Color.FromArgb(242, 244, 248);
            _dir.Text = Installer.RegisteredDir();
            _browse.SetBounds(Dpi.Px(480), Dpi.Px(8), Dpi.Px(88), Dpi.Px(32));
            _browse.BackColor = Color.FromArgb(242, 244, 248);
            _browse.Text = Lang.BtnBrowse;
            _browse.Click += delegate { Browse(); };
            _box.Controls.Add(_dir);
            _box.Controls.Add(_browse);
            _bar.SetBounds(Dpi.Px(32), Dpi.Px(280), Dpi.Px(576), Dpi.Px(6));
            _logView.SetBounds(Dpi.Px(32), Dpi.Px(130), Dpi.Px(576), Dpi.Px(250));
            _logView.Multiline = true;
            _logView.ReadOnly = true;
            _logView.ScrollBars = ScrollBars.Vertical;
            _run.SetBounds(Dpi.Px(32), Dpi.Px(330), Dpi.Px(400), Dpi.Px(24));
            _run.Text = string.Format(Lang.ChkRun, Lang.AppName);
            _run.Checked = true;
            _retry.SetBounds(Dpi.Px(24), Dpi.Px(412), Dpi.Px(220), Dpi.Px(36));
            _retry.Text = Lang.BtnDownload;
            _retry.Click += delegate { CheckRuntime(); };
            _detail.SetBounds(Dpi.Px(24), Dpi.Px(412), Dpi.Px(120), Dpi.Px(36));
            _detail.Text = Lang.BtnDetail;
            _detail.Click += delegate { ToggleLog(!_logView.Visible); };
            _saveLog.SetBounds(Dpi.Px(32), Dpi.Px(366), Dpi.Px(130), Dpi.Px(30));
            _saveLog.Text = Lang.BtnSaveLog;
            _saveLog.Click += delegate { SaveLog(); };
            _copyLog.SetBounds(Dpi.Px(170), Dpi.Px(366), Dpi.Px(100), Dpi.Px(30));
            _copyLog.Text = Lang.BtnCopyLog;
            _copyLog.Click += delegate
            {
                Clipboard.SetText(_log.ToString());
                MessageBox.Show(this, Lang.MsgCopied, Lang.P5Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            _cancel.SetBounds(Dpi.Px(288), Dpi.Px(412), Dpi.Px(90), Dpi.Px(36));
            _cancel.Text = Lang.BtnCancel;
            _cancel.Click += delegate { Close(); };
            _back.SetBounds(Dpi.Px(386), Dpi.Px(412), Dpi.Px(110), Dpi.Px(36));
            _back.Text = Lang.BtnBack;
            _back.Click += delegate { ShowPage(_page - 1); };
            _next.SetBounds(Dpi.Px(504), Dpi.Px(412), Dpi.Px(116), Dpi.Px(36));
            _next.Click += delegate { Next(); };

            Controls.AddRange(new Control[] { _band, _header, _title, _body, _box, _bar, _status, _logView, _run,
                _retry, _detail, _saveLog, _copyLog, _cancel, _back, _next });
            FormClosing += delegate(object s, FormClosingEventArgs e) { e.Cancel = _busy; };
            ShowPage(0);
        }

        private void ShowPage(int page)
        {
            _page = page;
            _header.Visible = page == 0;
            _band.Visible = page != 0;
            int top = page == 0 ? Dpi.Px(132) : Dpi.Px(72);
            _title.Top = top;
            _body.Top = top + Dpi.Px(40);
            _box.Visible = page == 2;
            _bar.Visible = page == 1 || page == 3;
            _status.Visible = page == 1 || page == 3;
            _run.Visible = _saveLog.Visible = _copyLog.Visible = page == 4;
            _retry.Visible = false;
            _detail.Visible = page == 3;
            _cancel.Visible = page != 4 && page != 3;
            _back.Enabled = page == 1 || page == 2;
            _back.Visible = page != 4;
            _next.Enabled = true;
            _next.Text = page == 2 ? Lang.BtnInstall : (page == 4 ? Lang.BtnFinish : Lang.BtnNext);
            ToggleLog(false);
            switch (page)
            {
                case 0:
                    _title.Text = Lang.P1Title;
                    _body.Text = Lang.P1Warn + "\r\n\r\n" + Lang.P1Body;
                    break;
                case 1:
                    _title.Text = Lang.P2Title;
                    CheckRuntime();
                    break;
                case 2:
                    _title.Text = Lang.P3Title;
                    _body.Text = string.Format(Lang.P3Body, Lang.AppName);
                    string rt = RuntimeLocator.Find();
                    _body.Text += "\r\n\r\n" + string.Format(Lang.P3Env, Environment.Is64BitOperatingSystem ? 64 : 32,
                        string.IsNullOrEmpty(rt) ? "✖" : rt);
                    break;
                case 3:
                    _title.Text = Lang.P4Title;
                    _body.Text = Lang.P4Body;
                    Install();
                    break;
                case 4:
                    _title.Text = Lang.P5Title;
                    _body.Text = string.Format(Lang.P5Body, Lang.AppName, _dir.Text.Trim(), Lang.ProductVersion, Lang.CompanyName);
                    break;
            }
        }

        private void Next()
        {
            if (_page == 2)
            {
                string dir = _dir.Text.Trim();
                bool valid = dir.Length > 0;
                try
                {
                    valid = valid && Path.IsPathRooted(dir) && Path.GetFullPath(dir).Length > 0;
                }
                catch
                {
                    valid = false;
                }
                if (!valid)
                {
                    MessageBox.Show(this, Lang.MsgBadDir, Lang.MsgBadDirTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            if (_page == 4)
            {
                if (_run.Checked)
                {
                    Installer.Launch(_dir.Text.Trim());
                }
                Close();
                return;
            }
            ShowPage(_page + 1);
        }

        private void Log(string line)
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action<string>)Log, line);
                return;
            }
            _log.AppendLine(line);
            _logView.AppendText(line + "\r\n");
            // 第 4 页状态栏跟随安装步骤
            if (line == Lang.LogPayload)
            {
                _status.Text = Lang.StatusExtracting;
            }
            else if (line == Lang.LogShortcut)
            {
                _status.Text = Lang.StatusShortcut;
            }
            else if (line == Lang.LogRegistry)
            {
                _status.Text = Lang.StInstalling;
            }
        }

        private void ToggleLog(bool on)
        {
            _logView.Visible = on;
            _logView.BringToFront();
            _detail.Text = on ? Lang.BtnDetailClose : Lang.BtnDetail;
        }

        // 第 2 页：检测 WebView2，缺失时自动下载安装（工作线程）
        private void CheckRuntime()
        {
            _busy = true;
            _next.Enabled = _back.Enabled = _retry.Visible = false;
            _body.Text = Lang.P2Checking;
            _status.Text = "";
            _bar.Style = ProgressBarStyle.Marquee;
            new Thread(delegate()
            {
                string found = RuntimeLocator.Find();
                if (string.IsNullOrEmpty(found))
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        _body.Text = Lang.P2Missing + "\r\n\r\n" + Lang.P2Note;
                        _status.Text = Lang.StRuntimeMissing;
                    });
                }
                string err;
                bool ok = Installer.EnsureWebView2(Log, delegate(long done, long total)
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        _bar.Style = ProgressBarStyle.Continuous;
                        _bar.Value = total > 0 ? (int)(done * 100 / total) : 0;
                        _status.Text = string.Format(Lang.StatusDownloadFmt, done / 1024 + " KB", total > 0 ? total / 1024 + " KB" : "?");
                    });
                }, out err);
                BeginInvoke((MethodInvoker)delegate
                {
                    _busy = false;
                    _bar.Style = ProgressBarStyle.Continuous;
                    _bar.Value = ok ? 100 : 0;
                    _back.Enabled = true;
                    _next.Enabled = ok;
                    _retry.Visible = !ok;
                    _cancel.Visible = ok;
                    if (ok)
                    {
                        _body.Text = string.IsNullOrEmpty(found)
                            ? Lang.P2Installed
                            : (found.Trim().Length > 0 ? string.Format(Lang.P2Found, found) : Lang.P2FoundNoVer);
                        _status.Text = "";
                        return;
                    }
                    _body.Text = string.Format(Lang.P2Failed, err);
                    _status.Text = err == Lang.StNoNet ? Lang.StNoNet : Lang.StRuntimeFail;
                    if (err == Lang.StNoNet)
                    {
                        MessageBox.Show(this, Lang.MsgNoNet, Lang.MsgNoNetTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                });
            }) { IsBackground = true }.Start();
        }

        // 第 4 页：在工作线程安装，完成后进入第 5 页
        private void Install()
        {
            _busy = true;
            _next.Enabled = _back.Enabled = false;
            _status.Text = Lang.StInstalling;
            _bar.Style = ProgressBarStyle.Marquee;
            string dir = _dir.Text.Trim();
            new Thread(delegate()
            {
                bool ok = Installer.Run(dir, Log);
                BeginInvoke((MethodInvoker)delegate
                {
                    _busy = false;
                    _bar.Style = ProgressBarStyle.Continuous;
                    _bar.Value = ok ? 100 : 0;
                    if (ok)
                    {
                        _status.Text = Lang.StatusDone;
                        ShowPage(4);
                        return;
                    }
                    _back.Enabled = true;
                    _cancel.Visible = true;
                    ToggleLog(true);
                    MessageBox.Show(this, _log.ToString(), Lang.MsgFailTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                });
            }) { IsBackground = true }.Start();
        }

        private void Browse()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.SelectedPath = _dir.Text.Trim();
                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.SelectedPath.Length > 0)
                {
                    _dir.Text = dlg.SelectedPath;
                }
            }
        }

        private void SaveLog()
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = Lang.MsgSaveLogTitle;
                dlg.Filter = Lang.MsgSaveLogFilter;
                dlg.FileName = "setup-log.txt";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    File.WriteAllText(dlg.FileName, _log.ToString(), new UTF8Encoding(false));
                }
            }
        }
    }
}
