/*
 * Builds a Windows Forms window that lists certificates in a grid, colours each row by its
 * chain-check state, and starts import, repair, rollback and export actions. _items is the shared
 * list behind the grid. Loading the local store clears and refills it, opening a file appends to
 * it, and RefreshGrid redraws every row from it, keeping each row's CertItem in its Tag.
 * Store-changing work goes through RunBackground, which disables the buttons, runs the work on a
 * worker thread and re-enables them on the UI thread. Worker code reports only through AppendLog
 * and reaches the grid only through BeginInvoke, as ReloadAsync does, because controls may be used
 * only on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SslChain.Core;

namespace SslChain.UI
{
    /// <summary>
    /// Main window: grid of certificates (local LocalMachine\My by default, plus optionally loaded
    /// from a file), action buttons and a log area.
    /// </summary>
    public class MainForm : Form
    {
        private DataGridView _grid;
        private TextBox _logBox;
        private Button _btnRefresh;
        private Button _btnOpen;
        private Button _btnImport;
        private Button _btnFix;
        private Button _btnRestore;
        /// <summary>
        /// Folder next to the executable. The conflict-root removal and the rollback both pass this
        /// same path to ChainFixer.
        /// </summary>
        private readonly string _backupDir;
        /// <summary>
        /// Backing list for the grid. Every change to it in this class happens on the UI thread: in
        /// the constructor, in click handlers or in BeginInvoke callbacks.
        /// </summary>
        private readonly List<CertItem> _items = new List<CertItem>();

        public MainForm()
        {
            _backupDir = Path.Combine(Application.StartupPath, "backup");
            InitUi();
            // Runs after InitUi because LoadLocalCerts writes to _grid and _logBox, which InitUi
            // creates.
            LoadLocalCerts();
        }

        private void InitUi()
        {
            Text = "sslchain - SSL 证书链修复工具";
            ClientSize = new Size(960, 620);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 9f);
            MinimumSize = new Size(720, 480);

            // ---- top button bar ----
            Panel topPanel = new Panel();
            topPanel.Dock = DockStyle.Top;
            topPanel.Height = 44;

            // Buttons sit 132 pixels apart. Each is 124 wide from the short MakeButton overload,
            // which leaves an 8-pixel gap: left edges at 8, 140 and 272.
            _btnRefresh = MakeButton("刷新本机证书", 8);
            _btnRefresh.Click += (s, e) => LoadLocalCerts();
            _btnOpen = MakeButton("打开证书文件...", 140);
            _btnOpen.Click += OnOpenFile;
            _btnImport = MakeButton("导入中间证书...", 272);
            _btnImport.Click += OnImportIntermediate;

            topPanel.Controls.Add(_btnRefresh);
            topPanel.Controls.Add(_btnOpen);
            topPanel.Controls.Add(_btnImport);

            // ---- grid ----
            _grid = new DataGridView();
            _grid.Dock = DockStyle.Fill;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.ReadOnly = true;
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.MultiSelect = true;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.BackgroundColor = SystemColors.Window;
            _grid.BorderStyle = BorderStyle.None;
            // Fill weights 28 + 30 + 16 + 14 + 12 add up to 100, so each value is that column's
            // percentage of the fill width.
            AddColumn("name", "证书 (CN)", 28);
            AddColumn("issuer", "颁发者", 30);
            AddColumn("expire", "有效期至", 16);
            AddColumn("state", "链状态", 14);
            AddColumn("source", "来源", 12);

            ContextMenuStrip ctx = new ContextMenuStrip();
            // Passes null as the sender. OnExportPem ignores its arguments and acts on the
            // selected row.
            ctx.Items.Add("导出完整链 PEM...", null, (s, e) => OnExportPem(null, EventArgs.Empty));
            _grid.ContextMenuStrip = ctx;
            // Right-clicking a row makes it the only selection, so the context-menu export acts on
            // the row under the pointer rather than an earlier selection. Header clicks (RowIndex
            // -1) are ignored.
            _grid.CellMouseClick += (sender, e) =>
            {
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
                {
                    _grid.ClearSelection();
                    _grid.Rows[e.RowIndex].Selected = true;
                }
            };

            // ---- main action bar ----
            Panel actionPanel = new Panel();
            actionPanel.Dock = DockStyle.Bottom;
            actionPanel.Height = 48;

            // These are wider buttons: 8 + 150 leaves a 10-pixel gap before the rollback button at
            // 168.
            _btnFix = MakeButton("一键修复", 8, 150);
            _btnFix.Click += OnFixGeneric;
            _btnRestore = MakeButton("回滚已删根证书", 168, 140);
            _btnRestore.Click += OnRestoreRoots;
            actionPanel.Controls.Add(_btnFix);
            actionPanel.Controls.Add(_btnRestore);

            // ---- log ----
            Panel logPanel = new Panel();
            logPanel.Dock = DockStyle.Bottom;
            logPanel.Height = 150;
            logPanel.Padding = new Padding(0, 4, 0, 0);
            _logBox = new TextBox();
            _logBox.Multiline = true;
            _logBox.ReadOnly = true;
            _logBox.ScrollBars = ScrollBars.Vertical;
            _logBox.Dock = DockStyle.Fill;
            _logBox.BackColor = Color.White;
            logPanel.Controls.Add(_logBox);

            // Docked controls are laid out from the last added to the first. topPanel takes the
            // top edge, logPanel takes the bottom edge before actionPanel (putting the action bar
            // above the log), and the Fill grid gets the space left over.
            Controls.Add(_grid);
            Controls.Add(actionPanel);
            Controls.Add(logPanel);
            Controls.Add(topPanel);
        }

        private Button MakeButton(string text, int left)
        {
            return MakeButton(text, left, 124);
        }

        private Button MakeButton(string text, int left, int width)
        {
            // Every button shares Top 8 and Height 30; only Left and Width vary by caller.
            return new Button { Text = text, Left = left, Top = 8, Width = width, Height = 30 };
        }

        private void AddColumn(string name, string header, int fillWeight)
        {
            DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn();
            col.Name = name;
            col.HeaderText = header;
            col.FillWeight = fillWeight;
            _grid.Columns.Add(col);
        }

        /// <summary>Reload certificates from LocalMachine\\My and evaluate chain state.</summary>
        private void LoadLocalCerts()
        {
            try
            {
                // Clearing first also drops certificates that were loaded from files, so a refresh
                // shows only what the store holds.
                _items.Clear();
                List<CertItem> certs = CertStore.EnumerateMyStore();
                foreach (CertItem item in certs)
                {
                    // Each chain is checked synchronously on the calling thread before the item
                    // joins the list.
                    item.State = ChainChecker.Check(item.Certificate);
                    item.StateText = ChainChecker.StateText(item.State);
                    _items.Add(item);
                }
                // The grid is rebuilt only after the whole list is filled. If enumeration or a
                // check throws, the catch logs it and RefreshGrid is not reached.
                RefreshGrid();
                AppendLog("已加载本机 LocalMachine\\My 证书 " + _items.Count + " 张。");
            }
            catch (Exception ex)
            {
                AppendLog("加载本机证书失败: " + ex.Message);
            }
        }

        private void RefreshGrid()
        {
            // Full rebuild: every row is removed and re-added from _items, so row order matches
            // list order.
            _grid.Rows.Clear();
            foreach (CertItem item in _items)
            {
                // The values must follow the column order set up in InitUi: name, issuer, expire,
                // state, source.
                int rowIdx = _grid.Rows.Add(new object[]
                {
                    item.DisplayName,
                    CertNaming.GetNameComponent(item.Issuer, "CN"),
                    item.NotAfter.ToString("yyyy-MM-dd"),
                    item.StateText,
                    item.Source
                });
                // This Tag link is how GetTargetCerts and GetSelectedItem map a selected row back
                // to its certificate.
                _grid.Rows[rowIdx].Tag = item;
                _grid.Rows[rowIdx].DefaultCellStyle.BackColor = StateColor(item.State);
            }
        }

        /// <summary>
        /// Green for Ok, grey for self-signed, red for the three chain-gap states, and pale orange
        /// for any other value, which includes Error.
        /// </summary>
        private static Color StateColor(ChainState state)
        {
            switch (state)
            {
                case ChainState.Ok: return Color.FromArgb(223, 245, 223);
                case ChainState.SelfSigned: return Color.FromArgb(240, 240, 240);
                case ChainState.MissingIntermediate:
                case ChainState.UntrustedRoot:
                case ChainState.Incomplete:
                    return Color.FromArgb(255, 230, 230);
                default: return Color.FromArgb(255, 245, 220);
            }
        }

        private void OnOpenFile(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            // The certificate filter lists .pfx but not .p12, so the .p12 branch below is reached
            // only through the all-files filter.
            dlg.Filter = "证书文件|*.cer;*.crt;*.pem;*.p7b;*.p7c;*.pfx|所有文件|*.*";
            dlg.Multiselect = false;
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            try
            {
                List<X509Certificate2> certs = new List<X509Certificate2>();
                string ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
                if (ext == ".pfx" || ext == ".p12")
                {
                    // PromptPassword returns an empty string when cancelled, so the PFX load is
                    // still attempted, with an empty password.
                    string pwd = PromptPassword("请输入 PFX 密码（无密码可留空）");
                    certs.Add(PemUtil.LoadPfx(dlg.FileName, pwd));
                }
                else
                {
                    // Other extensions go through LoadCertFile, which returns a list, so one
                    // bundle file can add several rows.
                    certs = PemUtil.LoadCertFile(dlg.FileName);
                }
                int count = 0;
                foreach (X509Certificate2 cert in certs)
                {
                    CertItem item = new CertItem();
                    item.Certificate = cert;
                    // The source column shows only the file name, not the full path.
                    item.Source = Path.GetFileName(dlg.FileName);
                    item.State = ChainChecker.Check(cert);
                    item.StateText = ChainChecker.StateText(item.State);
                    // Items are appended, not replaced: file certificates sit alongside store
                    // certificates until the next LoadLocalCerts clears them.
                    _items.Add(item);
                    count++;
                }
                RefreshGrid();
                AppendLog("从文件加载证书 " + count + " 张: " + dlg.FileName);
            }
            catch (Exception ex)
            {
                AppendLog("打开证书文件失败: " + ex.Message);
                MessageBox.Show(this, "打开失败: " + ex.Message, "sslchain", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Install user-chosen cert files (usually downloaded from the CA site) into the root / intermediate CA stores.</summary>
        private void OnImportIntermediate(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "证书文件|*.cer;*.crt;*.pem;*.p7b;*.p7c|所有文件|*.*";
            dlg.Multiselect = true;
            dlg.Title = "选择中间证书文件（可多选，通常从 CA 官网下载）";
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // The file names are captured on the UI thread, so the worker never reads the dialog.
            string[] files = dlg.FileNames;
            // The body runs on a worker thread. AppendLog can be called directly here, but the
            // grid is reloaded only through ReloadAsync.
            RunBackground("导入中间证书", delegate
            {
                int imported = 0;
                int rootsImported = 0;
                int failed = 0;
                foreach (string file in files)
                {
                    List<X509Certificate2> certs;
                    try
                    {
                        // A file that cannot be read counts as one failure, and the remaining
                        // files are still processed.
                        certs = PemUtil.LoadCertFile(file);
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        AppendLog("读取失败: " + file + ": " + ex.Message);
                        continue;
                    }
                    foreach (X509Certificate2 cert in certs)
                    {
                        try
                        {
                            // A certificate whose Subject string equals its Issuer string is
                            // treated as a root and goes to the Root store; any other certificate
                            // goes to the CertificateAuthority store. Only the name strings are
                            // compared here; no signature is checked.
                            if (cert.Subject == cert.Issuer)
                            {
                                // A false return is logged as already present and is not counted
                                // in any total.
                                if (CertStore.AddToStore(cert, StoreName.Root))
                                {
                                    rootsImported++;
                                    AppendLog("已安装根证书: " + cert.Subject);
                                }
                                else
                                {
                                    AppendLog("根证书已存在，跳过: " + cert.Subject);
                                }
                            }
                            else
                            {
                                if (CertStore.AddToStore(cert, StoreName.CertificateAuthority))
                                {
                                    imported++;
                                    AppendLog("已安装中间证书: " + cert.Subject);
                                }
                                else
                                {
                                    AppendLog("中间证书已存在，跳过: " + cert.Subject);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // failed counts two kinds of thing together: unreadable files and
                            // certificates that could not be installed.
                            failed++;
                            AppendLog("安装失败: " + cert.Subject + ": " + ex.Message);
                        }
                    }
                }
                AppendLog(string.Format("导入结果：中间 {0}，根 {1}，失败 {2}。", imported, rootsImported, failed));
                // The reload is posted to the UI thread, where it re-reads the store and rechecks
                // every chain.
                ReloadAsync();
            });
        }

        private void OnFixGeneric(object sender, EventArgs e)
        {
            // Targets are collected on the UI thread before the worker starts, because the grid
            // may only be read there.
            List<X509Certificate2> targets = GetTargetCerts();
            if (targets.Count == 0)
            {
                MessageBox.Show(this, "没有可修复的证书。", "sslchain");
                return;
            }
            RunBackground("一键修复", delegate
            {
                // The fixer's progress messages go to the log straight from the worker thread.
                ChainFixer fixer = new ChainFixer(msg => AppendLog(msg));
                FixResult result = fixer.FixGeneric(targets);
                AppendLog(string.Format("通用修复结果：检查 {0}，修复 {1}，失败 {2}。",
                    result.Checked, result.Fixed, result.Failed));

                // 检测到冲突根 -> 弹窗让用户逐个确认删除
                List<ConflictRoot> conflicts = null;
                // A detection failure is logged but does not stop the result dialogs; conflicts
                // then stays null.
                try
                {
                    List<ConflictRoot> found = ConflictRootDetector.Detect();
                    // An empty result is kept as null, so the UI callback tests a single
                    // condition.
                    if (found.Count > 0)
                    {
                        conflicts = found;
                    }
                }
                catch (Exception ex)
                {
                    AppendLog("检测冲突根失败: " + ex.Message);
                }

                // Copied into locals that the UI-thread closure below captures.
                int fixedCount = result.Fixed;
                int failedCount = result.Failed;
                // Everything below uses controls and message boxes, so it is posted to the UI
                // thread. Dialogs are chosen in order: conflicts, then fixed, then failed, then
                // all complete. For example, Fixed 2 and Failed 1 shows only the success box,
                // which still reports the failure count.
                BeginInvoke((Action)(delegate
                {
                    // The reload runs before any dialog, so the grid already shows post-fix states
                    // while the user decides.
                    LoadLocalCerts();
                    if (conflicts != null)
                    {
                        AppendLog("检测到可能的冲突根 " + conflicts.Count + " 个（最短链问题），请确认是否删除。");
                        ShowConflictRootDialog(conflicts);
                    }
                    else if (fixedCount > 0)
                    {
                        MessageBox.Show(this, "修复完成：成功 " + fixedCount + "，失败 " + failedCount + "。\r\n\r\n注意：IIS/SChannel 有缓存，请重新绑定站点证书或运行 iisreset，\r\n然后用 myssl.com 或 openssl s_client 复检证书链。",
                            "sslchain");
                    }
                    else if (failedCount > 0)
                    {
                        MessageBox.Show(this, "有 " + failedCount + " 张证书未能自动修复。\r\n\r\n常见原因：服务器无外网，AIA 下载失败。\r\n可在其他机器下载中间证书后，点顶部「导入中间证书...」手动补装。",
                            "sslchain");
                    }
                    else
                    {
                        MessageBox.Show(this, "所选证书链均完整，无需修复。", "sslchain");
                    }
                }));
            });
        }

        /// <summary>List suspected conflict roots (shortest-chain problem) for user confirmation before deletion.</summary>
        private void ShowConflictRootDialog(List<ConflictRoot> found)
        {
            // Modal dialog built in code. Every entry starts checked, so pressing OK without
            // changes removes every listed root.
            Form dlg = new Form();
            dlg.Text = "发现冲突根证书 - 请确认删除";
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.ClientSize = new Size(580, 400);
            dlg.MinimizeBox = false;
            dlg.MaximizeBox = false;
            dlg.Font = Font;

            Label hint = new Label();
            hint.Dock = DockStyle.Top;
            hint.Height = 86;
            hint.Padding = new Padding(10);
            hint.Text = "以下根证书存在交叉签名版本，保留它们会让 IIS 选择老客户端不信任的最短链。\r\n"
                      + "勾选要删除的根（删除前自动备份，可随时回滚）。\r\n"
                      + "删除后将禁用根证书自动更新，防止系统重新同步回被删的根。\r\n"
                      + "完成后请重绑 IIS 站点证书或运行 iisreset 使变更生效。";

            CheckedListBox list = new CheckedListBox();
            list.Dock = DockStyle.Fill;
            list.CheckOnClick = true;
            foreach (ConflictRoot r in found)
            {
                // List index i matches found[i]; the loop after ShowDialog depends on that to pick
                // roots.
                list.Items.Add(r.RootName + "    (删除后将走向: " + r.CrossIssuerName + ")", true);
            }

            Panel btns = new Panel();
            btns.Dock = DockStyle.Bottom;
            btns.Height = 46;
            Button okBtn = new Button();
            okBtn.Text = "删除所选并禁用自动更新";
            okBtn.Width = 210;
            okBtn.Height = 30;
            okBtn.Top = 8;
            okBtn.Left = 250;
            okBtn.DialogResult = DialogResult.OK;
            Button cancelBtn = new Button();
            cancelBtn.Text = "取消";
            cancelBtn.Width = 90;
            cancelBtn.Height = 30;
            cancelBtn.Top = 8;
            cancelBtn.Left = 470;
            cancelBtn.DialogResult = DialogResult.Cancel;
            btns.Controls.Add(okBtn);
            btns.Controls.Add(cancelBtn);

            // The list is added first and the hint last, so the hint and the button bar take their
            // edges before the list fills the rest.
            dlg.Controls.Add(list);
            dlg.Controls.Add(btns);
            dlg.Controls.Add(hint);
            dlg.AcceptButton = okBtn;
            dlg.CancelButton = cancelBtn;

            // Check marks are read only on OK; Cancel or Esc leaves toRemove empty.
            DialogResult dr = dlg.ShowDialog(this);
            List<X509Certificate2> toRemove = new List<X509Certificate2>();
            if (dr == DialogResult.OK)
            {
                for (int i = 0; i < found.Count; i++)
                {
                    if (list.GetItemChecked(i))
                    {
                        toRemove.Add(found[i].Root);
                    }
                }
            }
            // Disposed only after the check marks are read, because the list belongs to this
            // dialog.
            dlg.Dispose();

            // OK with nothing checked is logged the same way as Cancel.
            if (toRemove.Count == 0)
            {
                AppendLog("已取消删除冲突根。");
                return;
            }

            RunBackground("删除冲突根", delegate
            {
                ChainFixer fixer = new ChainFixer(msg => AppendLog(msg));
                // Passes _backupDir, the same folder OnRestoreRoots hands to RestoreRoots.
                FixResult res = fixer.RemoveConflictRoots(toRemove, _backupDir);
                AppendLog(string.Format("高级修复结果：删除 {0}，失败 {1}。", res.Fixed, res.Failed));
                AppendLog("请重绑 IIS 站点证书或运行 iisreset，然后复检证书链。");
                ReloadAsync();
            });
        }

        private void OnRestoreRoots(object sender, EventArgs e)
        {
            // Any answer other than Yes returns without starting work.
            if (MessageBox.Show(this, "将把 backup 目录中备份的根证书重新装回系统。确定？", "回滚",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            RunBackground("回滚根证书", delegate
            {
                ChainFixer fixer = new ChainFixer(msg => AppendLog(msg));
                FixResult result = fixer.RestoreRoots(_backupDir);
                AppendLog(string.Format("回滚结果：处理 {0}，恢复 {1}，失败 {2}。",
                    result.Checked, result.Fixed, result.Failed));
                ReloadAsync();
            });
        }

        private void OnExportPem(object sender, EventArgs e)
        {
            // Only SelectedRows[0] is exported, even when several rows are selected.
            CertItem item = GetSelectedItem();
            if (item == null)
            {
                MessageBox.Show(this, "请先在列表中选择一张证书（也可右键证书行导出）。", "sslchain");
                return;
            }
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "PEM 文件|*.pem|所有文件|*.*";
            // The suggested name replaces characters not allowed in file names. For example, a CN
            // of *.example.com becomes _.example.com-fullchain.pem.
            dlg.FileName = SafeFileName(item.DisplayName) + "-fullchain.pem";
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            try
            {
                string pem = BuildFullChainPem(item.Certificate);
                // UTF-8 without a byte-order mark, so the file begins directly with the PEM header
                // text.
                File.WriteAllText(dlg.FileName, pem, new UTF8Encoding(false));
                AppendLog("已导出完整链: " + dlg.FileName);
                MessageBox.Show(this, "导出成功: " + dlg.FileName, "sslchain");
            }
            catch (Exception ex)
            {
                AppendLog("导出失败: " + ex.Message);
                MessageBox.Show(this, "导出失败: " + ex.Message, "sslchain", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the chain against the machine's stores with revocation checking off, so no
        /// revocation lookups are made. The Build result is ignored: whatever elements were found
        /// are written leaf first even if the chain did not validate, and only the leaf is written
        /// when none were found.
        /// </summary>
        private static string BuildFullChainPem(X509Certificate2 leaf)
        {
            StringBuilder sb = new StringBuilder();
            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            try
            {
                chain.Build(leaf);
                if (chain.ChainElements.Count > 0)
                {
                    foreach (X509ChainElement element in chain.ChainElements)
                    {
                        sb.Append(PemUtil.ToPem(element.Certificate));
                    }
                }
                else
                {
                    sb.Append(PemUtil.ToPem(leaf));
                }
            }
            finally
            {
                // Reset in finally clears the chain's collected elements and status even when
                // Build or ToPem throws.
                chain.Reset();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Selected rows take priority. With no selection, every loaded certificate becomes a
        /// target, including ones opened from files.
        /// </summary>
        private List<X509Certificate2> GetTargetCerts()
        {
            List<X509Certificate2> list = new List<X509Certificate2>();
            if (_grid.SelectedRows.Count > 0)
            {
                foreach (DataGridViewRow row in _grid.SelectedRows)
                {
                    CertItem item = row.Tag as CertItem;
                    if (item != null && item.Certificate != null)
                    {
                        list.Add(item.Certificate);
                    }
                }
            }
            else
            {
                foreach (CertItem item in _items)
                {
                    if (item.Certificate != null)
                    {
                        list.Add(item.Certificate);
                    }
                }
            }
            return list;
        }

        private CertItem GetSelectedItem()
        {
            if (_grid.SelectedRows.Count > 0)
            {
                return _grid.SelectedRows[0].Tag as CertItem;
            }
            return null;
        }

        /// <summary>
        /// A null or empty CN falls back to cert, giving cert-fullchain.pem.
        /// </summary>
        private static string SafeFileName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "cert";
            }
            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (char c in invalid)
            {
                name = name.Replace(c, '_');
            }
            return name;
        }

        /// <summary>
        /// Disables the buttons and logs on the calling thread, so it must be called from the UI
        /// thread. The work delegate must not touch controls directly. The thread is a background
        /// thread with no join or cancellation, so it ends with the process. An exception escaping
        /// work is logged instead of ending the process.
        /// </summary>
        private void RunBackground(string actionName, ThreadStart work)
        {
            SetButtonsEnabled(false);
            AppendLog("=== 开始: " + actionName + " ===");
            Thread thread = new Thread(delegate()
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    AppendLog("错误: " + ex.Message);
                }
                finally
                {
                    AppendLog("=== 完成: " + actionName + " ===");
                    // This marshals to the UI thread. If the form has been closed by then,
                    // BeginInvoke throws; there are no buttons left to re-enable.
                    try { BeginInvoke((Action)(() => SetButtonsEnabled(true))); }
                    catch (InvalidOperationException) { }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Covers the five toolbar and action buttons; the grid's context menu is not part of this
        /// set.
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            _btnRefresh.Enabled = enabled;
            _btnOpen.Enabled = enabled;
            _btnImport.Enabled = enabled;
            _btnFix.Enabled = enabled;
            _btnRestore.Enabled = enabled;
        }

        /// <summary>
        /// Posts the reload to the UI thread and returns at once. The worker code that calls it
        /// does not wait for it.
        /// </summary>
        private void ReloadAsync()
        {
            BeginInvoke((Action)(delegate
            {
                LoadLocalCerts();
            }));
        }

        private void AppendLog(string msg)
        {
            // Callable from any thread; the call re-posts itself to the UI thread so lines keep
            // the order in which they were posted. Once the window is closed the line is dropped.
            if (_logBox.InvokeRequired)
            {
                try { _logBox.BeginInvoke((Action<string>)AppendLog, new object[] { msg }); }
                catch (InvalidOperationException) { }
                return;
            }
            // Prefixed with local time of day only, e.g. 14:05:09 followed by the message.
            string line = DateTime.Now.ToString("HH:mm:ss ") + msg;
            _logBox.AppendText(line + Environment.NewLine);
        }

        /// <summary>
        /// Returns the typed text only on OK. Cancel, Esc or closing the window returns an empty
        /// string, which the caller cannot tell apart from an empty password.
        /// </summary>
        private string PromptPassword(string title)
        {
            Form dlg = new Form();
            dlg.Text = title;
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.ClientSize = new Size(320, 96);
            dlg.MaximizeBox = false;
            dlg.MinimizeBox = false;
            TextBox box = new TextBox();
            // Input is masked, and Enter triggers OK through AcceptButton.
            box.UseSystemPasswordChar = true;
            box.Left = 12;
            box.Top = 16;
            box.Width = 296;
            Button ok = new Button();
            ok.Text = "确定";
            ok.DialogResult = DialogResult.OK;
            ok.Left = 152;
            ok.Top = 52;
            ok.Width = 72;
            Button cancel = new Button();
            cancel.Text = "取消";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Left = 236;
            cancel.Top = 52;
            cancel.Width = 72;
            dlg.Controls.Add(box);
            dlg.Controls.Add(ok);
            dlg.Controls.Add(cancel);
            dlg.AcceptButton = ok;
            dlg.CancelButton = cancel;
            string result = "";
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                result = box.Text;
            }
            // The text is read before Dispose, because the box is a child of the dialog.
            dlg.Dispose();
            return result;
        }
    }
}
