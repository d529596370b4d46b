/*
 * Shows a full-screen, borderless status window that follows one game launch: stage, item
 * progress, elapsed time, process memory, configured heap limit, the newest log lines and a
 * summary of issues found in the log. Snapshots enter through UpdateSnapshot from any thread, and
 * only those carrying this window's session id are used. A snapshot that arrives off the UI thread
 * is parked in a single pending slot, and it is applied on the UI thread either through
 * BeginInvoke or once the handle is created. Apply rewrites every label and both bars, ApplyIssues
 * fills the lower-right panel, and OnLayout recomputes all bounds from the client size and the DPI
 * scale. Nested owner-drawn controls paint the capsule bars, the animated central mark and log
 * text clipped to one line per entry.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SYRONEX {

/// <summary>SC-11 第一阶段：同一原生窗口从 UiBoot 交接到游戏线程。</summary>
internal sealed class GameStartupWindow : Form {
    /// <summary>
    /// Snapshots whose SessionId differs from this value (ordinal comparison) are ignored, so
    /// output from another launch cannot overwrite this window.
    /// </summary>
    private readonly string sessionId;
    /// <summary>
    /// Managed id of the constructing thread; UpdateSnapshot compares the caller's id against it.
    /// </summary>
    private readonly int uiThread;
    private readonly LauncherTheme theme;
    /// <summary>
    /// Guards only the pending field, which is read and written from both the UI thread and worker
    /// threads.
    /// </summary>
    private readonly object pendingGate = new object();
    /// <summary>
    /// Holds at most one snapshot: a newer off-thread snapshot replaces an older one that has not
    /// been drained yet, so intermediate snapshots can be skipped but the latest one is kept.
    /// </summary>
    private GameStartupSnapshot pending;

    private readonly Label stage;
    private readonly Label message;
    private readonly Label count;
    private readonly Label memory;
    private readonly Label heap;
    private readonly Label elapsed;
    private readonly Label status;
    private readonly StartupProgress progress;
    private readonly StartupProgress memoryBar;
    private readonly Label log;
    private readonly Panel issuesPanel;
    private readonly Label issueHeader;
    private readonly Label issueTitle;
    private readonly Label issueMeaning;
    private readonly Label issueFrame;
    private readonly Label issueEvidence;
    private readonly Button issueDetails;
    /// <summary>
    /// Holds the last non-empty issue list; a snapshot with null or empty Issues leaves it as it
    /// was instead of clearing it.
    /// </summary>
    private GameLogIssue[] observedIssues = new GameLogIssue[0];
    private readonly OrangeMark brand;
    private readonly Button minimize;
    private readonly Button close;
    /// <summary>
    /// The four fonts and the icon are created here and released in Dispose; appIcon stays null if
    /// extraction fails.
    /// </summary>
    private readonly Font contentFont;
    private readonly Font headingFont;
    private readonly Font smallFont;
    private readonly Font logFont;
    private readonly Icon appIcon;
    /// <summary>
    /// One shared tooltip shows the full text of labels that are clipped with an ellipsis.
    /// </summary>
    private readonly ToolTip messageTip = new ToolTip {
        AutoPopDelay = 15000,
        InitialDelay = 400,
        ReshowDelay = 150,
        ShowAlways = true
    };

    /// <summary>
    /// A null launch throws, and a null theme falls back to LauncherTheme.Create(false); the rest
    /// of the constructor builds the controls and then applies an initial snapshot synchronously.
    /// </summary>
    public GameStartupWindow(GameStartupLaunch launch, LauncherTheme theme) {
        if (launch == null) throw new ArgumentNullException("launch");
        this.theme = theme ?? LauncherTheme.Create(false);
        sessionId = launch.SessionId;
        uiThread = Thread.CurrentThread.ManagedThreadId;

        Text = "OZL · 游戏启动";
        Name = "game-startup-window";
        contentFont = new Font("Segoe UI", 10F);
        Font = contentFont;
        BackColor = this.theme.Background;
        ForeColor = this.theme.Text;
        headingFont = new Font(Font.FontFamily, 10F, FontStyle.Bold);
        smallFont = new Font(Font.FontFamily, 9F);
        // The log font is sized in pixels, so its height does not follow the point-based DPI
        // scaling; OnLayout derives the detail line height from it.
        logFont = new Font("Consolas", 12F, FontStyle.Regular, GraphicsUnit.Pixel);
        // 高分屏下标题等字号显著膨胀的根因是 WinForms 的 Dpi 字体缩放。
        // 根窗口必须与 UiBoot 共用缩放模式，否则交接后会立即切换字号。
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        try {
            appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Icon = appIcon;
        } catch {
            // 图标失败不影响启动反馈。
        }
        // Manual placement with no border, sized to the full bounds of the screen under the cursor
        // rather than its working area, so the window covers that whole monitor.
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        Bounds = Screen.FromPoint(Cursor.Position).Bounds;
        TopMost = false;
        DoubleBuffered = true;
        // KeyPreview lets the form see Escape even while a button has focus; Escape closes the
        // window.
        KeyPreview = true;
        KeyDown += delegate(object s, KeyEventArgs e) {
            if (e.KeyCode == Keys.Escape) {
                e.Handled = true;
                Close();
            }
        };

        stage = Label("startup-stage", "准备启动", this.theme.Text);
        stage.Font = headingFont;
        count = Label("startup-count", "等待真实加载进度", this.theme.Muted);
        count.TextAlign = ContentAlignment.MiddleRight;
        count.Font = smallFont;
        // Starts indeterminate, because no item counts exist until a snapshot supplies them.
        progress = new StartupProgress(this.theme.Light) {
            Name = "startup-progress",
            BackColor = BackColor,
            ForeColor = this.theme.Accent,
            Indeterminate = true
        };
        Controls.Add(progress);
        memory = Label("startup-memory", "进程物理内存 · 等待进程采样", this.theme.Muted);
        memory.TextAlign = ContentAlignment.MiddleCenter;
        heap = Label("startup-heap", "Java 堆上限（配置） · 未知", this.theme.Muted);
        heap.Font = smallFont;
        heap.TextAlign = ContentAlignment.MiddleCenter;
        // Maximum 1000 makes the value a per-mille share of physical memory, computed in Apply.
        memoryBar = new StartupProgress(this.theme.Light) {
            Name = "startup-memory-bar",
            Maximum = 1000,
            BackColor = BackColor,
            ForeColor = this.theme.Accent,
            AccessibleName = "游戏进程物理内存占系统内存的比例"
        };
        Controls.Add(memoryBar);
        brand = new OrangeMark(this.theme, appIcon) { Name = "startup-brand" };
        Controls.Add(brand);
        // Initial text comes from the launch message, or a default when it is null.
        message = Label("startup-message", launch.Message ?? "正在准备游戏启动", this.theme.Muted);
        message.TextAlign = ContentAlignment.MiddleCenter;
        message.Font = logFont;
        status = Label("startup-status", "正在等待游戏进程与新日志", this.theme.Muted);
        status.Font = smallFont;
        status.TextAlign = ContentAlignment.MiddleCenter;
        log = Label("startup-log", "等待本次启动的游戏日志…", this.theme.Muted);
        log.Font = logFont;
        log.TextAlign = ContentAlignment.BottomLeft;
        issuesPanel = new Panel {
            Name = "startup-issues",
            BackColor = BackColor,
            BorderStyle = BorderStyle.None,
            Padding = Padding.Empty,
            AccessibleName = "本次启动发现的问题"
        };
        Controls.Add(issuesPanel);
        issueHeader = IssueLabel("startup-issue-heading", "日志分析 · 正在观察", this.theme.Muted);
        issueHeader.Font = logFont;
        issueTitle = IssueLabel("startup-issue-title", "暂未发现需关注的日志", this.theme.Text);
        issueTitle.Font = logFont;
        issueMeaning = IssueLabel("startup-issue-meaning", "持续观察本次新日志；错误记录不会中断启动。", this.theme.Muted);
        issueMeaning.Font = logFont;
        issueFrame = IssueLabel("startup-issue-frame", "脚本位置 · 等待日志", this.theme.Muted);
        issueFrame.Font = logFont;
        issueEvidence = IssueLabel("startup-issue-evidence", "原始依据将在这里显示", this.theme.Muted);
        issueEvidence.Font = logFont;
        issueDetails = Button("startup-issue-details", "查看全部问题与原始日志");
        // The Button helper already added this button to the form; adding it to issuesPanel moves
        // it, because a control can only belong to one parent.
        issuesPanel.Controls.Add(issueDetails);
        issueDetails.BackColor = BackColor;
        issueDetails.Font = logFont;
        issueDetails.Padding = Padding.Empty;
        issueDetails.Margin = Padding.Empty;
        issueDetails.FlatAppearance.MouseOverBackColor = BackColor;
        issueDetails.FlatAppearance.MouseDownBackColor = BackColor;
        issueDetails.ForeColor = this.theme.Accent;
        issueDetails.TextAlign = ContentAlignment.MiddleLeft;
        // Each click builds a fresh details dialog, shows it modally over this window and disposes
        // it once it closes.
        issueDetails.Click += delegate(object sender, EventArgs args) {
            using (Form detail = CreateIssueDetails()) {
                detail.ShowDialog(this);
            }
        };
        // Stays disabled until ApplyIssues has kept at least one issue.
        issueDetails.Enabled = false;

        elapsed = Label("startup-elapsed", "已用时  0:00", this.theme.Muted);
        elapsed.Font = smallFont;
        elapsed.TextAlign = ContentAlignment.MiddleRight;
        // Both footer buttons only close this window.
        minimize = Button("startup-minimize", "查看游戏");
        minimize.Click += delegate(object s, EventArgs e) { Close(); };
        close = Button("startup-close", "Esc 返回游戏");
        close.Click += delegate(object s, EventArgs e) { Close(); };
        // The initial snapshot uses this window's own session id, so it passes the session check,
        // and because the constructor runs on the UI thread it is applied at once; Failed is set
        // only when the launch stage is exactly "failed".
        UpdateSnapshot(new GameStartupSnapshot {
            SessionId = sessionId,
            Stage = launch.Stage,
            Message = launch.Message,
            Failed = launch.Stage == "failed"
        });
        // Raises the issues panel in the z-order so it is drawn above any sibling it overlaps,
        // such as the brand mark.
        issuesPanel.BringToFront();
        PerformLayout();
    }

    /// <summary>
    /// Every form-level label is created here; only "startup-log" gets the single-line subclass.
    /// All of them clip with an ellipsis and keep '&amp;' literal because mnemonics are off.
    /// </summary>
    private Label Label(string name, string text, Color color) {
        Label label = name == "startup-log" ? new SingleLineLogLabel() : new Label();
        label.Name = name;
        label.Text = text;
        label.ForeColor = color;
        label.BackColor = BackColor;
        label.TextAlign = ContentAlignment.MiddleLeft;
        label.AutoEllipsis = true;
        label.UseMnemonic = false;
        label.Margin = Padding.Empty;
        Controls.Add(label);
        return label;
    }

    /// <summary>
    /// Same as Label but parents the label to issuesPanel and aligns it to the top right; the title
    /// and evidence lines get the single-line subclass.
    /// </summary>
    private Label IssueLabel(string name, string text, Color color) {
        // 证据行继续表达最新真实日志，但不把换行、长路径或水平滚动转嫁给用户。
        Label label = name == "startup-issue-evidence" || name == "startup-issue-title" ? new SingleLineLogLabel() : new Label();
        label.Name = name;
        label.Text = text;
        label.ForeColor = color;
        label.BackColor = BackColor;
        label.TextAlign = ContentAlignment.TopRight;
        label.AutoEllipsis = true;
        label.UseMnemonic = false;
        label.Margin = Padding.Empty;
        issuesPanel.Controls.Add(label);
        return label;
    }

    /// <summary>
    /// Flat buttons with no border whose hover colour is the theme surface; each one is added to
    /// the form's Controls.
    /// </summary>
    private Button Button(string name, string text) {
        Button button = new Button {
            Name = name,
            Text = text,
            FlatStyle = FlatStyle.Flat,
            BackColor = BackColor,
            ForeColor = theme.Muted,
            Font = smallFont,
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = theme.Surface;
        Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Layout runs for the whole screen-sized client area: a header block at the top, the brand
    /// mark in the middle, log text at the bottom left, the issues panel at the bottom right and a
    /// footer row.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs e) {
        base.OnLayout(e);
        // Base Form construction can trigger layout before the fields exist; close is assigned
        // after every other positioned control, so a non-null close means all of them are ready.
        if (close == null) return;
        // 渲染进程的字号必须和窗口坐标使用同一个 DPI 比例。
        float scale = Math.Max(1F, Font.Size / 10F);
        if (IsHandleCreated) {
            using (Graphics g = CreateGraphics()) scale = Math.Max(scale, g.DpiX / 96F);
        }
        Func<int, int> Px = delegate(int value) { return (int)(value * scale); };
        int width = ClientSize.Width, height = ClientSize.Height;
        // Margin is the larger of a scaled 28 px and 3.5 % of the width; at a width of 1920 and
        // scale 1 that is max(28, 67) = 67.
        int margin = Math.Max(Px(28), (int)(width * 0.035));
        int top = Px(18);
        stage.SetBounds(margin, top, width / 2, Px(26));
        count.SetBounds(width / 2, top, width / 2 - margin, Px(26));
        progress.SetBounds(margin, top + Px(30), width - margin * 2, 14);
        memory.SetBounds(margin, top + Px(52), width - margin * 2, Px(26));
        heap.SetBounds(margin, top + Px(78), width - margin * 2, Px(25));
        // The memory bar is a 260-unit strip centred horizontally under the heap line; its 8 px
        // height is not scaled.
        memoryBar.SetBounds(width / 2 - Px(130), top + Px(108), Px(260), 8);

        // Each layout pass enforces logFont on the detail controls and smallFont on the footer
        // controls, and it assigns only when the reference differs, so an unchanged font is not
        // set again.
        Control[] detailControls = new Control[] { message, log, status, issueHeader, issueTitle,
            issueMeaning, issueFrame, issueEvidence, issueDetails };
        for (int i = 0; i < detailControls.Length; i++) {
            Control control = detailControls[i];
            if (!ReferenceEquals(control.Font, logFont)) control.Font = logFont;
        }
        Control[] footerControls = new Control[] { elapsed, minimize, close };
        for (int i = 0; i < footerControls.Length; i++) {
            Control control = footerControls[i];
            if (!ReferenceEquals(control.Font, smallFont)) control.Font = smallFont;
        }

        // 日志区固定在左下角，问题面板固定在右下角。
        // 右侧不能延伸到标准 1920 宽度以外，避免用户横向拖动才能看见模组。
        int panelWidth = (int)(width * 0.32);
        // One display line is the log font height rounded up plus 2 px; all detail rows are
        // multiples of it.
        int lineHeight = (int)Math.Ceiling(logFont.GetHeight()) + 2;
        // detailBottom is the shared bottom edge of the log column and the issues panel, 16 px
        // above the bottom margin.
        int detailBottom = height - margin - 16;
        // The panel holds six rows (header, title, meaning, frame, evidence, details button) and
        // is bottom-aligned to detailBottom at the right margin.
        issuesPanel.SetBounds(width - margin - panelWidth, detailBottom - lineHeight * 6,
            panelWidth, lineHeight * 6);
        issueHeader.SetBounds(0, 0, panelWidth, lineHeight);
        issueTitle.SetBounds(0, lineHeight, panelWidth, lineHeight);
        issueMeaning.SetBounds(0, lineHeight * 2, panelWidth, lineHeight);
        issueFrame.SetBounds(0, lineHeight * 3, panelWidth, lineHeight);
        issueEvidence.SetBounds(0, lineHeight * 4, panelWidth, lineHeight);
        issueDetails.SetBounds(0, lineHeight * 5, panelWidth, lineHeight);
        issueDetails.TextAlign = ContentAlignment.MiddleRight;
        Label[] issueLines = new Label[] { issueHeader, issueTitle, issueMeaning, issueFrame, issueEvidence };
        for (int i = 0; i < issueLines.Length; i++) { Label line = issueLines[i]; line.TextAlign = ContentAlignment.TopRight; }
        // The log takes four line heights ending at detailBottom, matching the four entries Apply
        // keeps.
        log.SetBounds(margin, detailBottom - lineHeight * 4, panelWidth, lineHeight * 4);
        log.TextAlign = ContentAlignment.BottomLeft;
        // The message sits one line above the log, and the two-line status block sits above the
        // message with a 4 px gap.
        message.SetBounds(margin, log.Top - lineHeight, panelWidth, lineHeight);
        message.TextAlign = ContentAlignment.TopLeft;
        status.SetBounds(margin, message.Top - lineHeight * 2 - 4, panelWidth, lineHeight * 2);
        status.TextAlign = ContentAlignment.BottomLeft;
        // The brand mark starts at 20 % of the height or below the memory bar, whichever is lower,
        // and ends at 64 % of the height or 24 px above the issues panel, whichever is higher; its
        // height never drops below 80 px.
        int markTop = Math.Max((int)(height * 0.2), top + Px(126));
        int markBottom = Math.Min((int)(height * 0.64), issuesPanel.Top - 24);
        brand.SetBounds((int)(width * 0.2), markTop, (int)(width * 0.6), Math.Max(80, markBottom - markTop));
        // Footer items use fixed, unscaled sizes and start 4 px below the bottom margin line; the
        // two buttons are right-aligned with a 2 px gap between them.
        elapsed.SetBounds(margin, height - margin + 4, 200, 24);
        elapsed.TextAlign = ContentAlignment.MiddleLeft;
        minimize.SetBounds(width - margin - 224, height - margin + 4, 102, 24);
        close.SetBounds(width - margin - 122, height - margin + 4, 122, 24);
    }

    /// <summary>
    /// "continue" or "save" maps to the continue-save label, "server" or "connect" maps to the
    /// server label, and any other value, null included, maps to the main-menu label.
    /// </summary>
    private static string TargetLabel(string target) {
        return target == "continue" || target == "save" ? "继续存档"
            : target == "server" || target == "connect" ? "连接服务器" : "进入主菜单";
    }

    /// <summary>
    /// Safe to call from any thread; null snapshots, snapshots for another session and calls after
    /// disposal are ignored.
    /// </summary>
    public void UpdateSnapshot(GameStartupSnapshot snapshot) {
        if (snapshot == null || IsDisposed || Disposing) return;
        if (!string.Equals(snapshot.SessionId, sessionId, StringComparison.Ordinal)) return;
        if (Thread.CurrentThread.ManagedThreadId == uiThread) {
            // On the UI thread the pending slot is cleared first, so an older queued snapshot
            // cannot overwrite this newer one when a later DrainPending runs.
            lock (pendingGate) pending = null;
            Apply(snapshot);
            return;
        }
        // Off the UI thread only the latest snapshot is stored; before the handle exists,
        // OnHandleCreated drains it instead of BeginInvoke.
        lock (pendingGate) pending = snapshot;
        if (!IsHandleCreated) return;
        // BeginInvoke throws InvalidOperationException if the handle is gone between the check and
        // the call, and the snapshot is then dropped. Several queued drains are harmless, because
        // the later ones find pending empty.
        try { BeginInvoke(new MethodInvoker(DrainPending)); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Returning true lets the window appear without taking focus from the game window.
    /// </summary>
    protected override bool ShowWithoutActivation {
        get { return true; }
    }

    /// <summary>
    /// Applies a snapshot that was stored before any handle existed.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        DrainPending();
    }

    /// <summary>
    /// Takes and clears the slot under the lock, then applies it outside the lock so that worker
    /// threads never wait on UI work.
    /// </summary>
    private void DrainPending() {
        GameStartupSnapshot snapshot;
        lock (pendingGate) {
            snapshot = pending;
            pending = null;
        }
        if (snapshot != null && !IsDisposed && !Disposing) Apply(snapshot);
    }

    /// <summary>
    /// Rewrites every status element from one snapshot. For the stage text, Failed beats Complete,
    /// Complete beats WaitingForInput, and only otherwise is the stage key translated.
    /// </summary>
    private void Apply(GameStartupSnapshot snapshot) {
        if (IsDisposed || Disposing) return;
        bool terminal = snapshot.Failed || snapshot.Complete;
        stage.Text = "当前阶段 · " + (snapshot.Failed ? "启动失败"
            : (snapshot.Complete ? "游戏已就绪" : (snapshot.WaitingForInput ? "等待游戏授权" : StageLabel(snapshot.Stage))));
        // The failure colour is chosen separately for light and dark themes; every other state
        // uses the normal text colour.
        stage.ForeColor = snapshot.Failed ? (theme.Light ? Color.FromArgb(170,57,39) : Color.FromArgb(245,153,119)) : theme.Text;
        // The message is capped at 1024 characters with NULs removed, a blank result falls back to
        // a failure- or waiting-specific text, and the tooltip repeats the full capped text.
        message.Text = Bound(snapshot.Message, 1024);
        if (string.IsNullOrWhiteSpace(message.Text))
            message.Text = snapshot.Failed ? "启动未能完成，最近日志已保留" : "等待本次启动的游戏输出";
        messageTip.SetToolTip(message, message.Text);

        // Counts are used only when both exist, the total is positive and 0 <= completed <= total;
        // 37 of 120 gives "37 / 120 项", while 130 of 120 falls back to the unquantified texts.
        bool quantified = snapshot.CompletedItems.HasValue && snapshot.TotalItems.HasValue
            && snapshot.TotalItems.Value > 0 && snapshot.CompletedItems.Value >= 0
            && snapshot.CompletedItems.Value <= snapshot.TotalItems.Value;
        progress.VisualState = snapshot.Failed ? "failed"
            : (snapshot.Complete ? "complete" : (snapshot.WaitingForInput ? "waiting" : "loading"));
        // Indeterminate motion is shown only while loading without counts; terminal and waiting
        // states get a static bar.
        progress.Indeterminate = !quantified && !terminal && !snapshot.WaitingForInput;
        if (quantified) {
            // Maximum is set before Value because the Value setter clamps to the current maximum:
            // with an old maximum of 100, a new total of 120 and 110 done, setting Value first
            // would store 100.
            progress.Value = 0; progress.Maximum = snapshot.TotalItems.Value;
            progress.Value = snapshot.CompletedItems.Value;
            count.Text = snapshot.CompletedItems.Value + " / " + snapshot.TotalItems.Value + " 项";
        } else {
            progress.Value = 0;
            count.Text = snapshot.Failed ? "最近输出已保留" : (snapshot.Complete ? "主菜单已就绪" :
                (snapshot.WaitingForInput ? "请在游戏中完成确认" : "正在处理 · 请稍候"));
        }
        progress.AccessibleDescription = stage.Text + " · " +
            (quantified ? count.Text : "总量未知；状态由当前日志证据确认") + " · " + progress.VisualState;
        // NaN, infinities and negatives become 0 and very large values are capped. Under an hour
        // the format is m:ss (75 s gives "1:15"); from an hour on it is h:mm:ss (3725 s gives
        // "1:02:05").
        double seconds = double.IsNaN(snapshot.ElapsedSeconds) || double.IsInfinity(snapshot.ElapsedSeconds) ? 0
            : Math.Max(0, Math.Min(snapshot.ElapsedSeconds, 315360000.0));
        TimeSpan span = TimeSpan.FromSeconds(seconds);
        elapsed.Text = "已用时  " + (span.TotalHours >= 1
            ? ((int)span.TotalHours).ToString(CultureInfo.InvariantCulture) + ":" + span.Minutes.ToString("00") + ":" + span.Seconds.ToString("00")
            : ((int)span.TotalMinutes).ToString(CultureInfo.InvariantCulture) + ":" + span.Seconds.ToString("00"));
        // A working set of 0 still counts as sampled, but a system total of 0 counts as unknown,
        // which also keeps the ratio below from dividing by zero.
        bool hasMemory = snapshot.WorkingSetBytes.HasValue && snapshot.WorkingSetBytes.Value >= 0;
        bool hasPhysical = snapshot.TotalPhysicalBytes.HasValue && snapshot.TotalPhysicalBytes.Value > 0;
        memory.Text = "进程物理内存 · " + (hasMemory
            ? (Bytes(snapshot.WorkingSetBytes.Value, 2) + (hasPhysical ?
                " / 系统 " + Bytes(snapshot.TotalPhysicalBytes.Value, 1) : " / 系统总量未知"))
            : "等待进程采样");
        // Per-mille share clamped to 0..1000: 4 GiB used out of 16 GiB gives 250; an unknown value
        // gives 0.
        memoryBar.Value = hasMemory && hasPhysical ? (int)Math.Min(1000,
            Math.Max(0, snapshot.WorkingSetBytes.Value / (double)snapshot.TotalPhysicalBytes.Value * 1000.0)) : 0;
        memoryBar.AccessibleDescription = hasMemory && hasPhysical
            ? "进程物理内存占系统总内存的实际比例；与 Java 堆上限分别展示" : "物理内存数据尚未采样，比例未知";
        // Only a positive heap limit is shown; null, zero or negative shows as unknown.
        heap.Text = "Java 堆上限（配置） · " + (snapshot.HeapLimitBytes.HasValue && snapshot.HeapLimitBytes.Value > 0
            ? Bytes(snapshot.HeapLimitBytes.Value, 2) : "未知");
        // The status text is always updated, but the block is visible only while failed or waiting
        // for input.
        status.Text = snapshot.Failed ? "最近日志已保留，可关闭此窗口查看或重试"
            : (snapshot.WaitingForInput ? "请在游戏窗口完成授权或确认"
                : (snapshot.Complete ? "游戏已进入主菜单"
                    : (snapshot.ProcessId.HasValue ? "游戏进程 PID " + snapshot.ProcessId.Value : "正在等待游戏进程与新日志")));
        status.Visible = snapshot.Failed || snapshot.WaitingForInput;
        // The log text is replaced only when the snapshot carries lines; null or empty keeps the
        // previous tail on screen.
        if (snapshot.Lines != null && snapshot.Lines.Length > 0) {
            int start = Math.Max(0, snapshot.Lines.Length - 4);
            // 只显示最新四行；每个文本只被视为独立日志行，
            // 不能被放大为条目内的多行诊断块。
            string[] tail = new string[snapshot.Lines.Length - start];
            // Each kept entry is capped at 512 characters and has CR and LF turned into spaces, so
            // that the NewLine join below is the only line separator SingleLineLogLabel splits on.
            for (int i = 0; i < tail.Length; i++)
                tail[i] = Bound(snapshot.Lines[start + i], 512).Replace("\r", " ").Replace("\n", " ");
            log.Text = string.Join(Environment.NewLine, tail);
        }
        messageTip.SetToolTip(log, log.Text);
        // Issues are refreshed before the final layout pass.
        ApplyIssues(snapshot.Issues);
        PerformLayout();
    }

    /// <summary>
    /// A non-empty input replaces the kept list: null entries are dropped, at most the first 24
    /// remain, and each is passed through GameStartupReducer.DisplayIssue. Null or empty input
    /// keeps the earlier list.
    /// </summary>
    private void ApplyIssues(GameLogIssue[] values) {
        if (values != null && values.Length > 0) {
            observedIssues = values.Where(delegate(GameLogIssue x) { return x != null; })
                .Take(24).Select(GameStartupReducer.DisplayIssue).ToArray();
        }
        issueDetails.Enabled = observedIssues.Length > 0;
        if (observedIssues.Length == 0) return;
        // An issue counts as primary when attention is empty or "primary"; the first such issue in
        // list order fills the panel.
        GameLogIssue item = observedIssues.FirstOrDefault(delegate(GameLogIssue x) {
            return string.IsNullOrEmpty(x.attention) || x.attention == "primary";
        });
        // With no primary issue the panel shows a neutral summary that counts every kept issue,
        // blanks the frame and evidence rows, and resets their tooltips so older text does not
        // linger.
        if (item == null) {
            issueHeader.Text = "日志分析 · " + observedIssues.Count() + " 类辅助记录";
            issueTitle.Text = "暂未识别到明确的功能故障";
            issueMeaning.Text = "资源与待核对记录";
            issueFrame.Text = "";
            issueEvidence.Text = "";
            Label[] neutralLines = new Label[] { issueTitle, issueFrame, issueMeaning, issueEvidence };
            for (int i = 0; i < neutralLines.Length; i++) {
                Label line = neutralLines[i];
                messageTip.SetToolTip(line, line.Text);
            }
            return;
        }
        // With a primary issue the header counts only the primary issues, not every kept one.
        issueHeader.Text = "日志分析 · " + observedIssues.Count(delegate(GameLogIssue x) {
            return string.IsNullOrEmpty(x.attention) || x.attention == "primary";
        }) + " 类需关注问题";
        // At most two mod names are shown; with mods a, b and c the text is "a、b 等 3 个". The
        // tooltip set below lists all of them.
        issueTitle.Text = "相关模组：" + (item.mods.Length == 0 ? "未定位到模组" : string.Join("、", item.mods.Take(2).ToArray())
            + (item.mods.Length > 2 ? " 等 " + item.mods.Length + " 个" : ""));
        issueMeaning.Text = (string.IsNullOrWhiteSpace(item.title) ? "日志记录" : item.title)
            + " · " + (string.IsNullOrWhiteSpace(item.meaning) ? "暂无解析结果" : item.meaning);
        // The first two frames appear as file:line, with the line number left out when it is 0 or
        // negative.
        issueFrame.Text = item.frames.Length > 0
            ? string.Join(" · ", item.frames.Take(2).Select(delegate(GameLogFrame x) {
                return x.file + (x.line > 0 ? ":" + x.line : "");
            }).ToArray())
            : "脚本位置：尚未定位";
        // Only the first evidence entry is shown here; the details dialog lists every entry.
        issueEvidence.Text = item.evidence.Length > 0 ? item.evidence[0].text : "原始依据：等待完整日志";
        messageTip.SetToolTip(issueTitle, "相关模组：" + (item.mods.Length == 0 ? "未定位到模组" : string.Join("、", item.mods)));
        messageTip.SetToolTip(issueFrame, issueFrame.Text);
        messageTip.SetToolTip(issueMeaning, issueMeaning.Text);
        messageTip.SetToolTip(issueEvidence, issueEvidence.Text);
    }

    /// <summary>
    /// Builds a new, unowned details dialog each time; the caller shows it modally and disposes it.
    /// The size is capped at 920×680 or the working area minus 60 px, with a 640×420 minimum.
    /// </summary>
    private Form CreateIssueDetails() {
        Form detail = new Form {
            Name = "startup-issue-dialog",
            Text = "本次启动 · 问题与原始日志",
            BackColor = theme.Background,
            ForeColor = theme.Text,
            Font = Font,
            StartPosition = FormStartPosition.CenterParent,
            ShowInTaskbar = false,
            MinimizeBox = false,
            MaximizeBox = false,
            MinimumSize = new Size(640, 420),
            Size = new Size(Math.Min(920, Screen.FromControl(this).WorkingArea.Width - 60),
                Math.Min(680, Screen.FromControl(this).WorkingArea.Height - 60))
        };
        System.Text.StringBuilder report = new System.Text.StringBuilder();
        report.AppendLine("本次启动日志");
        report.AppendLine();
        for (int i = 0; i < observedIssues.Length; i++) {
            GameLogIssue item = observedIssues[i];
            // A severity of exactly "warning" is labelled as a reminder, and every other value,
            // null included, is labelled as an error.
            report.AppendLine((i + 1) + ". " + item.title + " · " + (item.severity == "warning" ? "提醒" : "错误")
                + " · 片段内记录 " + item.count + " 次");
            report.AppendLine("中文含义：" + item.meaning);
            report.AppendLine("相关模组：" + (item.mods.Length > 0 ? string.Join("、", item.mods) : "未定位到模组"));
            if (!string.IsNullOrWhiteSpace(item.advice)) report.AppendLine("排查建议：" + item.advice);
            report.AppendLine("原始日志依据：");
            foreach (GameLogEvidence evidence in item.evidence)
                report.AppendLine("[" + evidence.source + " · 片段第 " + evidence.line + " 行] " + evidence.text);
            report.AppendLine();
            // The report stops taking further issues once it passes 60000 characters, and Bound
            // below cuts the final text at 65536.
            if (report.Length > 60000) break;
        }
        TextBox text = new TextBox {
            Name = "startup-issue-detail-text",
            ReadOnly = true,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            BorderStyle = BorderStyle.None,
            BackColor = theme.Surface,
            ForeColor = theme.Text,
            Font = log.Font,
            Text = Bound(report.ToString(), 65536),
            Dock = DockStyle.Fill,
            AccessibleName = "问题中文含义、相关模组和原始日志依据"
        };
        Button done = new Button {
            Name = "startup-issue-detail-close",
            Text = "关闭",
            Dock = DockStyle.Bottom,
            Height = 42,
            FlatStyle = FlatStyle.Flat,
            BackColor = theme.Background,
            ForeColor = theme.Text
        };
        done.Click += delegate(object sender, EventArgs args) { detail.Close(); };
        detail.Padding = new Padding(18);
        // The Fill text box is added before the bottom-docked button; WinForms docks the later
        // control first, so the button claims its strip and the text box fills what remains.
        detail.Controls.Add(text);
        detail.Controls.Add(done);
        // CancelButton lets Escape close the dialog.
        detail.CancelButton = done;
        // Selecting a zero-length range at 0 when the dialog appears puts the caret at the start
        // instead of leaving the whole report selected.
        detail.Shown += delegate(object sender, EventArgs args) { text.Select(0, 0); };
        return detail;
    }

    /// <summary>
    /// Null becomes empty, text longer than the limit is cut, and NULs are then removed, so the
    /// result can be shorter than the limit; Bound("abc", 2) gives "ab".
    /// </summary>
    private static string Bound(string value, int limit) {
        if (value == null) return "";
        return (value.Length > limit ? value.Substring(0, limit) : value).Replace("\0", "");
    }
    /// <summary>
    /// Divides by 1024³ and formats with the invariant culture: 2147483648 bytes with 2 decimals
    /// gives "2.00 GB".
    /// </summary>
    private static string Bytes(long value, int decimals) {
        return (value / 1073741824.0).ToString("F" + decimals, CultureInfo.InvariantCulture) + " GB";
    }
    /// <summary>
    /// Unknown or null stage keys fall to the generic default; "booting" and "initializing" share
    /// one label.
    /// </summary>
    private static string StageLabel(string value) {
        switch (value) {
            case "preflight": return "核对启动条件";
            case "preparing": return "准备启动";
            case "submitted": return "等待游戏启动";
            case "loading": return "正在加载游戏";
            case "mods": return "正在加载模组";
            case "scripts": return "正在加载游戏脚本";
            case "lua": return "正在加载 Lua 与界面";
            case "clothing": return "正在加载服装资源";
            case "models": return "正在加载模型与动画";
            case "textures": return "正在加载贴图资源";
            case "booting":
            case "initializing": return "正在完成初始化";
            case "connecting": return "正在连接服务器";
            case "waiting": return "等待游戏输出";
            default: return "正在启动游戏";
        }
    }

    /// <summary>
    /// Clearing pending means any drain still queued finds nothing; the tooltip, fonts and icon
    /// owned by this form are released here.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            lock (pendingGate) pending = null;
            messageTip.Dispose();
            headingFont.Dispose();
            smallFont.Dispose();
            logFont.Dispose();
            contentFont.Dispose();
            if (appIcon != null) appIcon.Dispose();
        }
        base.Dispose(disposing);
    }

    // ------------------------------------------------------------------
    // 启动画面进度条：无边框三态进度 + 信号渐变，比厚紫色长条更有质感。
    internal class StartupProgress : Control {
        /// <summary>
        /// light selects the track colour, and motion records whether the system allows animation.
        /// </summary>
        private readonly bool light, motion;
        /// <summary>
        /// The setters keep maximum at 1 or above and value within 0..maximum, so OnPaint can
        /// divide by maximum.
        /// </summary>
        private int maximum = 100, value;
        private bool indeterminate;
        private string visualState = "loading";
        /// <summary>
        /// The timer only invalidates; the bar's position comes from clock, so late ticks do not
        /// shift the animation phase.
        /// </summary>
        private readonly System.Windows.Forms.Timer animation =
            new System.Windows.Forms.Timer { Interval = 40 };
        private readonly Stopwatch clock = Stopwatch.StartNew();

        // SPI_GETCLIENTAREAANIMATION：用户关闭窗口动画时，静态条仍完整表达状态。
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
        private static extern bool SystemParametersInfo(uint action, uint param, [MarshalAs(UnmanagedType.Bool)] out bool value, uint flags);

        /// <summary>
        /// If the system query fails, motion is treated as enabled.
        /// </summary>
        public StartupProgress(bool light) {
            this.light = light;
            bool animations;
            motion = !SystemParametersInfo(0x1042, 0, out animations, 0) || animations;
            // Painting is fully owner-drawn and double-buffered so that the 40 ms repaints do not
            // flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            AccessibleRole = AccessibleRole.ProgressBar;
            AccessibleName = "游戏启动加载状态";
            animation.Tick += delegate { Invalidate(); };
        }

        public bool MotionEnabled { get { return motion; } }
        // 动画只能表示真实启动工作；完成/失败/等待时立即回到稳定的静态证据。
        public bool Indeterminate {
            get { return indeterminate; }
            set { indeterminate = value; RefreshAnimation(); Invalidate(); }
        }
        public string VisualState {
            get { return visualState; }
            // Null falls back to "loading".
            set { visualState = value ?? "loading"; RefreshAnimation(); Invalidate(); }
        }
        public int Maximum {
            get { return maximum; }
            // A maximum of 0 or less becomes 1, and the current value is clamped again to the new
            // maximum.
            set { maximum = Math.Max(1, value); this.value = Math.Min(this.value, maximum); Invalidate(); }
        }
        public int Value {
            get { return value; }
            set { this.value = Math.Max(0, Math.Min(maximum, value)); Invalidate(); }
        }

        /// <summary>
        /// The timer runs only when motion is allowed, the control is visible, the bar is
        /// indeterminate and the state is "loading"; every other combination stops it.
        /// </summary>
        private void RefreshAnimation() {
            if (motion && Visible && indeterminate && visualState == "loading") {
                animation.Start();
            } else {
                animation.Stop();
            }
        }

        protected override void OnVisibleChanged(EventArgs e) {
            base.OnVisibleChanged(e);
            RefreshAnimation();
        }

        /// <summary>
        /// Two semicircles whose diameter is the smaller side are joined by CloseFigure into a
        /// capsule; a zero-size rectangle yields an empty path.
        /// </summary>
        private static GraphicsPath Capsule(RectangleF bounds) {
            GraphicsPath path = new GraphicsPath();
            float diameter = Math.Min(bounds.Height, bounds.Width);
            if (diameter <= 0f) return path;
            path.AddArc(bounds.X, bounds.Y, diameter, diameter, 90f, 180f);
            path.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270f, 180f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// The track is at most 10 px thick (and at least 2 px thinner than the control), centred
        /// vertically and 1 px narrower than the control so its right end is not clipped.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (Width < 2 || Height < 2) return;
            int thickness = Math.Min(10, Height - 2);
            RectangleF track = new RectangleF(0, (Height - thickness) / 2F, Width - 1, thickness);
            // 先画轨道再裁出胶囊，避免 FillRectangle 的尖角覆盖亮色顶边与圆端。
            using (GraphicsPath trackPath = Capsule(track))
            using (SolidBrush brush = new SolidBrush(light ? Color.FromArgb(218,226,236) : Color.FromArgb(47,52,60))) {
                g.FillPath(brush, trackPath);
            }
            // Fill width per state: complete fills the track, failed shows a single cap-sized dot,
            // waiting uses 18 % up to 140 px, indeterminate uses 20 % with a 72 px minimum, and
            // otherwise it is proportional; 400 px wide with 30 of 120 gives 100.
            float fill = visualState == "complete" ? track.Width
                : (visualState == "failed" ? thickness
                    : (visualState == "waiting" ? Math.Min(140F, track.Width * .18F)
                        : (indeterminate ? Math.Max(72F, track.Width * .20F)
                            : track.Width * value / maximum)));
            // A zero value leaves only the track drawn.
            if (fill <= 0) return;
            float left = track.X;
            if (visualState == "waiting") {
                left = (track.Width - fill) / 2F;
            } else if (indeterminate) {
                // 正弦往返在两端减速并反向；关闭动画时固定在中段。
                double phase = motion ? (Math.Sin(clock.Elapsed.TotalSeconds * 1.15) + 1.0) / 2.0 : .5;
                left = (float)((track.Width - fill) * phase);
            }
            // Width is capped to the track, because the 72 px indeterminate minimum can exceed a
            // narrow track.
            RectangleF active = new RectangleF(left, track.Y, Math.Min(track.Width, fill), thickness);
            Color start = visualState == "failed" ? Color.FromArgb(207,77,59) : Color.FromArgb(237,133,35);
            Color end = visualState == "failed" ? Color.FromArgb(244,135,104) : Color.FromArgb(255,205,102);
            // Windows 11 进度条式底色保留品牌缘起，厚度和胶囊形体降低熬夜/长时间观察的视觉疲劳。
            using (GraphicsPath path = Capsule(active))
            using (LinearGradientBrush brush = new LinearGradientBrush(active, start, end, LinearGradientMode.Horizontal)) {
                brush.GammaCorrection = true;
                g.FillPath(brush, path);
                // Waiting adds two short vertical strokes at the segment centre, and complete adds
                // a three-point tick near the right end.
                if (visualState == "waiting") {
                    float midpoint = active.X + active.Width / 2F;
                    using (Pen pen = new Pen(Color.FromArgb(235,255,247,228), 1.4F)) {
                        g.DrawLine(pen, midpoint - 2F, track.Y + 3F, midpoint - 2F, track.Bottom - 3F);
                        g.DrawLine(pen, midpoint + 2F, track.Y + 3F, midpoint + 2F, track.Bottom - 3F);
                    }
                } else if (visualState == "complete") {
                    float inset = track.Right - 10F;
                    using (Pen pen = new Pen(Color.White, 1.5F)) g.DrawLines(pen,
                        new[] { new PointF(inset - 4, track.Y + 5), new PointF(inset - 1, track.Y + 7),
                            new PointF(inset + 4, track.Y + 2) });
                }
            }
        }

        /// <summary>
        /// Screen readers get a textual Value derived from the state and counts; the Value setter
        /// ignores writes.
        /// </summary>
        protected override AccessibleObject CreateAccessibilityInstance() {
            return new StartupProgressAccessibility(this);
        }

        private sealed class StartupProgressAccessibility : Control.ControlAccessibleObject {
            private readonly StartupProgress owner;
            public StartupProgressAccessibility(StartupProgress owner) : base(owner) {
                this.owner = owner;
            }
            public override string Value {
                get {
                    return owner.visualState == "complete" ? "主菜单已就绪"
                        : (owner.visualState == "failed" ? "启动失败"
                            : (owner.visualState == "waiting" ? "等待用户操作"
                                : (owner.indeterminate ? "加载中，总量未知" : owner.value + " / " + owner.maximum)));
                }
                set { }
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) animation.Dispose();
            base.Dispose(disposing);
        }
    }

    // 用精确单行 GDI 文本绘制即可保持跨框架一致：不会被标签多行文本属性重新撑高。
    private sealed class SingleLineLogLabel : Label {
        /// <summary>
        /// Base painting is skipped: the text is split on NewLine and each part is drawn in an
        /// equal horizontal slice, clipped to one line with an ending ellipsis. Any right-side
        /// alignment draws right-aligned and everything else draws left-aligned; with two lines in
        /// a four-line-high label, each gets two line heights and is centred in its slice.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            // 物理保留四个用户日志语义行；条目内部换行拆开，不能把某一条变成长块。
            string[] lines = Text.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            int height = Math.Max(1, Height / Math.Max(1, lines.Length));
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding
                | (TextAlign == ContentAlignment.TopRight || TextAlign == ContentAlignment.MiddleRight || TextAlign == ContentAlignment.BottomRight
                    ? TextFormatFlags.Right : TextFormatFlags.Left);
            for (int i = 0; i < lines.Length; i++)
                TextRenderer.DrawText(e.Graphics, lines[i], Font, new Rectangle(0, i * height, Width, height), ForeColor, flags);
        }
    }

    // ------------------------------------------------------------------
    // 启动台标识：
    // 1. 使用正式 UI 的 WebView2 视觉语言：外圈细线 + 橙色扇形旋转弧；
    // 2. OZL 正圆就是客户端小纹章，因此直接绘制当前正式 PNG；
    // 3. PNG 无法读取时退回程序图标，再不行则绘制橙体矢量标识。
    // ------------------------------------------------------------------
    private sealed class OrangeMark : Control {
        private readonly LauncherTheme theme;
        /// <summary>
        /// Set from the embedded PNG, otherwise from the icon bitmap; it stays null when both fail,
        /// and OnPaint then draws the vector fallback.
        /// </summary>
        private readonly Bitmap logo;
        private readonly bool animated;

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
        private static extern bool SystemParametersInfo(uint action, uint param, [MarshalAs(UnmanagedType.Bool)] out bool value, uint flags);

        private readonly System.Windows.Forms.Timer animation =
            new System.Windows.Forms.Timer { Interval = 33 };
        private readonly Stopwatch elapsed = Stopwatch.StartNew();

        public OrangeMark(LauncherTheme theme, Icon icon) {
            this.theme = theme;
            try {
                using (var stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("OrangeAppLogo.png")) {
                    if (stream != null) {
                        // Copying into a new Bitmap makes the image independent of the resource
                        // stream, which is disposed at the end of the using block.
                        using (var source = Image.FromStream(stream))
                            logo = new Bitmap(source);
                    }
                }
            } catch {
                logo = null;
            }
            // 启动器程序图标与启动台正为同一位图；任何资源异常只回到可见 O。
            if (logo == null && icon != null) {
                try { logo = icon.ToBitmap(); } catch { }
            }
            bool animations;
            // Same system animation query as the progress bar; a failed query counts as animation
            // enabled.
            animated = !SystemParametersInfo(0x1042, 0, out animations, 0) || animations;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            AccessibleName = "OZL 橙子标识";
            animation.Tick += delegate { Invalidate(); };
        }

        /// <summary>
        /// The 33 ms repaint timer runs only while the control is visible and animation is allowed.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e) {
            base.OnVisibleChanged(e);
            if (Visible && animated) animation.Start();
            else animation.Stop();
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            // The logo is at most 230 px and 57 % of the height, centred horizontally at 40 % of
            // the height; the ring sits 24 px outside it on every side.
            float size = Math.Min(230F, Height * 0.57F), cx = Width / 2F, cy = Height * 0.40F;
            double seconds = animated ? elapsed.Elapsed.TotalSeconds : 0;
            // 18 degrees per second gives one full turn every 20 s; with animation off everything
            // stays at time 0.
            float rotation = (float)(seconds * 18.0) % 360F;
            RectangleF ring = new RectangleF(cx - size / 2F - 24F, cy - size / 2F - 24F,
                size + 48F, size + 48F);
            using (Pen dashed = new Pen(Color.FromArgb(24, theme.Accent), 1F))
                g.DrawEllipse(dashed, ring);

            // 四段橙色弧线缓慢旋转并呼吸。
            int alpha = animated ? (int)(108 + Math.Sin(seconds * 1.4) * 35) : 110;
            using (Pen pen = new Pen(Color.FromArgb(alpha, theme.Accent), 2F)) {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                // Four 24-degree arcs are spaced 90 degrees apart on the ring.
                for (int i = 0; i < 4; i++) g.DrawArc(pen, ring, rotation + i * 90F, 24F);
            }

            if (logo != null) {
                g.DrawImage(logo, new RectangleF(cx - size / 2F, cy - size / 2F, size, size));
            } else {
                // The fallback is drawn in a 100-unit box scaled to size; the Alternate fill mode
                // turns the inner polygon into a hole, and the saved state is restored so the text
                // below is drawn untransformed.
                GraphicsState state = g.Save();
                g.TranslateTransform(cx - size / 2F, cy - size / 2F);
                g.ScaleTransform(size / 100F, size / 100F);
                using (GraphicsPath path = new GraphicsPath(FillMode.Alternate)) {
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(246, 156, 35))) {
                        path.AddPolygon(new[] { new PointF(50,10), new PointF(91,33), new PointF(91,79),
                            new PointF(50,100), new PointF(9,79), new PointF(9,33) });
                        path.AddPolygon(new[] { new PointF(50,39), new PointF(67,48), new PointF(67,66),
                            new PointF(50,76), new PointF(33,66), new PointF(33,48) });
                        g.FillPath(brush, path);
                    }
                }
                using (SolidBrush leaf = new SolidBrush(Color.FromArgb(127, 172, 74)))
                    g.FillPolygon(leaf, new[] { new PointF(77,17), new PointF(80,4), new PointF(95,0),
                        new PointF(91,12) });
                g.Restore(state);
            }

            // The title sits 7 % of the height below the logo, at most 31 px tall, and the 9 px
            // subtitle sits 1.4 title sizes below it; both are centred on cx.
            float textTop = cy + size / 2F + Height * 0.07F;
            float titleSize = Math.Min(31F, Height * 0.09F);
            using (Font font = new Font("Segoe UI", titleSize, FontStyle.Bold, GraphicsUnit.Pixel))
            using (SolidBrush brush = new SolidBrush(theme.Text)) {
                SizeF size2 = g.MeasureString("OZL", font);
                g.DrawString("OZL", font, brush, cx - size2.Width / 2F, textTop);
            }
            using (Font font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Pixel))
            using (SolidBrush brush = new SolidBrush(theme.Muted)) {
                SizeF size2 = g.MeasureString("ORANGE ZOMBOID LAUNCHER", font);
                g.DrawString("ORANGE ZOMBOID LAUNCHER", font, brush, cx - size2.Width / 2F,
                    textTop + titleSize * 1.4F);
            }
        }

        /// <summary>
        /// Releases the timer and the logo bitmap this control created.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                animation.Dispose();
                if (logo != null) logo.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
}
