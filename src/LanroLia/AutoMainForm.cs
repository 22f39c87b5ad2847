/*
 * Drives automatic file sorting from a window and a tray icon. A 1.5-second timer calls Tick,
 * which refreshes router health now and then, asks the router whether new work arrived, scans the
 * inbox through the tracker on a worker thread, and moves each ready file to the folder the router
 * resolves for it. Room-to-folder rules live in the shared Settings object, and every edit runs
 * RoomRules, then router.UpdateSettings, then RefreshRooms so the router and the list agree.
 * Failed moves wait 30 seconds before a retry. The busy, wantExit and closing flags let a move in
 * progress finish before the form really closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace KakaoFolder {
    public class AutoMainForm : Form {
        readonly Settings settings;
        readonly AutoRouter router;
        readonly InboxTracker tracker = new InboxTracker();
        readonly Timer timer = new Timer();
        readonly NotifyIcon tray = new NotifyIcon();
        readonly ListView rooms = new ListView();
        readonly Label status = new Label();
        readonly Label defaultLabel = new Label();
        readonly Label live = new Label();
        readonly TextBox history = new TextBox();
        readonly CheckBox enabled = new CheckBox();
        readonly CheckBox startup = new CheckBox();
        /// <summary>
        /// Maps a file path to the earliest UTC time its next move attempt may run, ignoring case.
        /// An entry is dropped when the move succeeds or when the file no longer exists.
        /// </summary>
        readonly Dictionary<string, DateTime> retry = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        readonly NoticeThrottle notices = new NoticeThrottle();
        /// <summary>
        /// busy stops Tick from overlapping itself, since timer, Shown and Resize all await it.
        /// closing lets FormClosing go through. workPending starts true so the first Tick scans
        /// even without a router signal. wantExit asks for a close once the current Tick ends.
        /// </summary>
        bool busy, closing, workPending = true, wantExit;
        /// <summary>
        /// MinValue makes the first Tick refresh health and the room list at once.
        /// </summary>
        DateTime lastRefresh = DateTime.MinValue, lastHealth = DateTime.MinValue;
        string talkVersion, lastTalkVersion, lastWarning;
        readonly bool background;
        /// <summary>
        /// Lets Show display the window without taking focus from the active application.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        public AutoMainForm(Settings settings, bool background) {
            Icon = Program.AppIcon;
            this.settings = settings;
            // A background start is honoured only when the edition supports it; otherwise Shown
            // never hides the form.
            this.background = background && Edition.SupportsBackground;
            router = new AutoRouter(settings);
            Text = "깨톡 파일 분배기 · 무료판";
            Font = new Font(AppFont.Family, 10);
            BackColor = Color.White; Size = new Size(920, 890);
            MinimumSize = new Size(820, 800); StartPosition = FormStartPosition.CenterScreen;

            // Ten rows: the RowStyles below must be added in the same order as the row indexes
            // used in Controls.Add. Only row 4, the room list, stretches; the others have fixed
            // heights.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 10 };
            foreach (int h in new[] { 44,28,60,64 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            foreach (int h in new[] { 42,50,58,40,120 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            Controls.Add(layout);
            layout.Controls.Add(new Label { Text="채팅방마다 폴더 지정은 한 번만", Dock=DockStyle.Fill, Font=new Font(AppFont.Family,19,FontStyle.Bold) }, 0,0);
            layout.Controls.Add(new Label { Text="무료판은 최소화하면 정리가 멈추고, ×를 누르면 완전히 종료됩니다.", Dock=DockStyle.Fill }, 0,1);
            var defaultRow = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=2, RowCount=1 };
            defaultRow.RowStyles.Add(new RowStyle(SizeType.Percent,100)); defaultRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); defaultRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,136));
            defaultLabel.Dock=DockStyle.Fill; defaultLabel.AutoEllipsis=true; defaultLabel.BackColor=Color.FromArgb(241,245,250); defaultLabel.Padding=new Padding(7);
            defaultRow.Controls.Add(defaultLabel,0,0); defaultRow.Controls.Add(MakeButton("기본 폴더 변경", delegate{ EditDefault(); }),1,0);
            layout.Controls.Add(defaultRow,0,2);
            live.Dock=DockStyle.Fill; live.AutoEllipsis=true; live.Padding=new Padding(0,6,0,2); live.ForeColor=Color.FromArgb(30,90,185);
            layout.Controls.Add(live,0,3);

            rooms.Dock=DockStyle.Fill; rooms.View=View.Details; rooms.FullRowSelect=true; rooms.MultiSelect=false; rooms.HideSelection=false;
            rooms.Columns.Add("채팅방",245); rooms.Columns.Add("저장 폴더",390); rooms.Columns.Add("설정",125);
            // Splits the usable width 34/51/rest, with at least 500 pixels. Example: a client
            // width of 724 gives w=700, so the columns are 238, 357 and 700-238-357=105. The last
            // column takes the remainder, so integer truncation never leaves a gap.
            rooms.SizeChanged += delegate { int w=Math.Max(500,rooms.ClientSize.Width-24); rooms.Columns[0].Width=w*34/100; rooms.Columns[1].Width=w*51/100; rooms.Columns[2].Width=w-w*34/100-w*51/100; };
            rooms.DoubleClick += delegate { AssignFolder(); };
            layout.Controls.Add(rooms,0,4);

            var actions = new TableLayoutPanel { Dock=DockStyle.Fill, Padding=new Padding(0,5,0,0), ColumnCount=5, RowCount=1, Margin=Padding.Empty };
            var add = MakeButton("채팅방 추가", delegate { AddRoom(); }); add.BackColor=Color.FromArgb(32,93,201); add.ForeColor=Color.White;
            Button[] buttons = new[] { add, MakeButton("폴더 변경", delegate { AssignFolder(); }), MakeButton("연결 삭제", delegate { ClearRule(); }), MakeButton("연결 점검", delegate { CheckConnection(); }), MakeButton("저장 폴더 열기", delegate { OpenSelected(); }) };
            // Five equal 20% columns; only the last button has no right margin.
            for (int i=0;i<buttons.Length;i++) { actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20)); buttons[i].Dock=DockStyle.Fill; buttons[i].Margin=new Padding(0,0,i==4?0:6,0); actions.Controls.Add(buttons[i],i,0); }
            layout.Controls.Add(actions,0,5);

            status.Dock=DockStyle.Fill; status.AutoEllipsis=true; layout.Controls.Add(status,0,6);
            history.Dock=DockStyle.Fill; history.Multiline=true; history.ReadOnly=true; history.ScrollBars=ScrollBars.Vertical; history.BackColor=Color.FromArgb(248,250,252); history.Font=new Font(AppFont.Family,9);
            layout.Controls.Add(history,0,7);
            var options = new FlowLayoutPanel { Dock=DockStyle.Fill, Padding=new Padding(0,7,0,0), WrapContents=false };
            // Each toggle saves at once. The tray pause item works through this checkbox, so both
            // paths run the same save.
            enabled.Text="자동 정리 켜기"; enabled.AutoSize=true; enabled.Checked=settings.AutoEnabled; enabled.CheckedChanged += delegate { settings.AutoEnabled=enabled.Checked; SaveSettings(); }; options.Controls.Add(enabled);
            startup.Text="Windows 시작 시 실행"; startup.AutoSize=true; startup.Checked=StartupEnabled(); startup.CheckedChanged += delegate { SetStartup(startup.Checked); }; options.Controls.Add(startup);
            options.Controls.Add(MakeButton("사용 방법", delegate { Guide(); })); options.Controls.Add(MakeButton("완전히 종료", delegate { Quit(); }));
            layout.Controls.Add(options,0,8);
            layout.Controls.Add(new ChannelBanner(null),0,9);

            tray.Icon=Program.AppIcon; tray.Text="깨톡 파일 분배기 · 자동 저장"; tray.Visible=true;
            var tm=new ContextMenuStrip(); tm.Font=new Font(AppFont.Family,10); tm.Items.Add("방별 저장 폴더 설정", null, delegate{ ShowMain(); });
            tm.Items.Add("연결 점검 / 다시 연결", null, delegate { ShowMain(); CheckConnection(); });
            // The pause item is the inverse of the enabled checkbox. Setting that checkbox raises
            // its own CheckedChanged, which updates and saves the settings.
            var pause=new ToolStripMenuItem("자동 정리 일시정지") { CheckOnClick=true }; pause.CheckedChanged += delegate { enabled.Checked=!pause.Checked; }; tm.Items.Add(pause);
            // Syncs the item with the current setting before the menu shows. The CheckedChanged
            // this raises normally sets the checkbox to the value it already has, so nothing extra
            // is saved.
            tm.Opening += delegate { pause.Checked=!settings.AutoEnabled; };
            tm.Items.Add("받은 폴더 열기", null, delegate { OpenFolder(Store.Inbox); });
            tm.Items.Add("완전히 종료", null, delegate { Quit(); });
            tray.ContextMenuStrip=tm; tray.DoubleClick += delegate { ShowMain(); };
            tray.BalloonTipClicked += delegate { ShowMain(); };

            // A user close is cancelled unless closing is set. Editions with background support
            // only hide. Otherwise the form stops the timer and queues Quit through BeginInvoke,
            // so Close runs after this handler returns and not inside it.
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                if (e.CloseReason == CloseReason.UserClosing && !closing) {
                    e.Cancel = true;
                    if (Edition.SupportsBackground) { Hide(); }
                    else { wantExit = true; timer.Stop(); BeginInvoke(new Action(Quit)); }
                } };
            // Frees the timer, router and tray icon only after the form has really closed.
            FormClosed += delegate { timer.Stop(); timer.Dispose(); router.Dispose(); tray.Dispose(); };
            // Runs the first Tick at once instead of waiting 1.5 seconds; a background start hides
            // first.
            Shown += async delegate {
                if (this.background) Hide();
                await Tick();
            };
            // Matters only in editions without background support. Minimizing just updates the
            // status, since Tick skips minimized windows; restoring starts a Tick right away.
            Resize += async delegate {
                if (Edition.SupportsBackground) return;
                if (WindowState==FormWindowState.Minimized) { status.Text="무료판 최소화 · 정리 일시정지 (진행 중인 파일은 마무리합니다)"; return; }
                if (wantExit) return;
                await Tick();
            };
            // Ticks can arrive while an earlier Tick is still awaiting; the busy flag makes them
            // return.
            timer.Interval=1500; timer.Tick += async delegate { await Tick(); };
            timer.Start(); SetDefaultLabel(); RefreshRooms();
            history.Text="폴더를 지정한 방 → 지정 폴더 / 지정하지 않은 방 → 기본 폴더" + Environment.NewLine;
            status.Text="깨똑에서 파일을 저장하면 자동으로 처리합니다.";
            // Restores the last seen chat-client version so a change between runs still raises a
            // notice. A missing or unreadable file leaves it null.
            try { string f=Path.Combine(Store.DataDir,"kakao-version.txt"); if (File.Exists(f)) lastTalkVersion=File.ReadAllText(f).Trim(); } catch { }
            // Rewrites the startup entry when it is already on, which also recopies the running
            // executable into the bin folder.
            if (startup.Checked) SetStartup(true);
            AutoScaleDimensions = new SizeF(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi;
        }
        /// <summary>
        /// Builds the shared flat button style; callers may override Dock, Margin and colours
        /// afterwards.
        /// </summary>
        Button MakeButton(string text, EventHandler action) {
            var b=new Button { Text=text, Size=new Size(138,31), Margin=new Padding(0,0,7,0), FlatStyle=FlatStyle.Flat, BackColor=Color.FromArgb(241,245,250) };
            b.FlatAppearance.BorderColor=Color.FromArgb(211,220,231); b.Click += action; return b;
        }
        void SetDefaultLabel() { defaultLabel.Text="폴더를 지정하지 않은 채팅방의 기본 저장 위치\n" + settings.DestinationRoot; }
        /// <summary>
        /// The item Tag holds the room name; returns null when nothing is selected.
        /// </summary>
        string SelectedRoom() { return rooms.SelectedItems.Count==0 ? null : (string)rooms.SelectedItems[0].Tag; }
        /// <summary>
        /// Rebuilds the list from settings.Rooms with names deduplicated (exact, case-sensitive
        /// match) and sorted. The first rule for each name supplies the folder, and the earlier
        /// selection is restored by name. lastRefresh lets Tick limit how often this runs.
        /// </summary>
        void RefreshRooms() {
            string selected=SelectedRoom();
            var names=new HashSet<string>(settings.Rooms.Select(r=>r.Name), StringComparer.Ordinal);
            rooms.BeginUpdate(); rooms.Items.Clear();
            foreach (string name in names.OrderBy(n=>n)) {
                RoomRule rule=settings.Rooms.FirstOrDefault(x=>x.Name==name);
                // Marks a room as open when the router currently lists it among the open chat
                // windows.
                var item=new ListViewItem(name); item.Tag=name; item.SubItems.Add(rule.Folder); item.SubItems.Add(router.OpenNames.Contains(name) ? "지정됨 · 열림" : "지정됨");
                if (rule!=null) item.ForeColor=Color.FromArgb(20,80,175);
                rooms.Items.Add(item); if (name==selected) item.Selected=true;
            }
            rooms.EndUpdate(); lastRefresh=DateTime.UtcNow;
        }
        /// <summary>
        /// Stops at the first item whose Tag matches and scrolls it into view.
        /// </summary>
        void SelectRoom(string name) { foreach (ListViewItem i in rooms.Items) if ((string)i.Tag==name) { i.Selected=true; i.EnsureVisible(); break; } }
        /// <summary>
        /// Refreshes the router connection first so the dialog gets a current list of open rooms.
        /// On OK, the rule is stored, pushed to the router, and the list is rebuilt and reselected.
        /// Any failure in that chain is shown in a message box.
        /// </summary>
        void AddRoom() {
            router.RefreshConnection(false);
            using (var form=new AddRoomForm(router.OpenNames, settings)) {
                if (form.ShowDialog(this)!=DialogResult.OK) return;
                try { RoomRules.Set(settings,form.RoomName,form.Folder,true); router.UpdateSettings(settings); RefreshRooms(); SelectRoom(form.RoomName); status.Text="추가 완료: "+form.RoomName; Append("새 채팅방 연결: "+form.RoomName); }
                catch (Exception ex) { MessageBox.Show(this,"채팅방을 추가하지 못했습니다. "+ex.Message,"추가 확인"); }
            }
        }
        void AssignFolder() {
            string name=SelectedRoom();
            if (name==null) { MessageBox.Show(this,"목록에서 변경할 방을 선택해 주세요. 새 방은 ‘채팅방 추가’로 등록하세요.","저장 폴더 지정"); return; }
            RoomRule rule=settings.Rooms.FirstOrDefault(r=>r.Name==name);
            // With no rule yet, suggests a subfolder of the default root named by
            // Store.RoomFolderName.
            string initial = rule!=null ? rule.Folder : Path.Combine(settings.DestinationRoot, Store.RoomFolderName(name));
            using (var form=new PathForm(name+" · 저장 폴더 지정",initial)) {
                if (form.ShowDialog(this)!=DialogResult.OK) return;
                try { RoomRules.Set(settings,name,form.Folder,false); router.UpdateSettings(settings); RefreshRooms(); status.Text="지정 완료: "+name+" → "+form.Folder; Append("저장 폴더 변경: "+name); }
                catch (Exception ex) { MessageBox.Show(this,"폴더 연결을 저장하지 못했습니다. "+ex.Message,"저장 확인"); }
            }
        }
        /// <summary>
        /// Needs a selection and a Yes answer. After the removal the router gets the updated
        /// settings, so new files for this room fall back to the default folder.
        /// </summary>
        void ClearRule() {
            string name=SelectedRoom(); if (name==null) { MessageBox.Show(this,"목록에서 연결을 삭제할 방을 선택해 주세요."); return; }
            if (MessageBox.Show(this,"‘"+name+"’의 폴더 연결을 삭제할까요?\n\n이미 저장된 폴더와 파일은 삭제하지 않습니다. 앞으로 새로 받는 파일은 기본 폴더로 갑니다. 이미 다운로드 중인 파일은 기존 연결로 마무리합니다.","채팅방 연결 삭제",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return;
            try { RoomRules.Remove(settings,name); router.UpdateSettings(settings); RefreshRooms(); status.Text="연결 삭제 완료 · 이 방의 새 파일은 기본 폴더로 저장됩니다."; Append("채팅방 연결 삭제: "+name); }
            catch (Exception ex) { MessageBox.Show(this,"연결을 삭제하지 못했습니다. "+ex.Message); }
        }
        /// <summary>
        /// Puts the old root back if saving fails, so the in-memory settings keep the value that
        /// was last saved.
        /// </summary>
        void EditDefault() {
            using (var form=new PathForm("미지정 채팅방 · 기본 저장 폴더",settings.DestinationRoot)) {
                if (form.ShowDialog(this)!=DialogResult.OK) return;
                string old=settings.DestinationRoot; settings.DestinationRoot=form.Folder;
                if (!SaveSettings()) { settings.DestinationRoot=old; return; }
                SetDefaultLabel(); RefreshRooms();
            }
        }
        /// <summary>
        /// Saves to disk, then pushes the settings to the router. If Store.Save throws, the router
        /// is not updated; the user sees a message and gets false.
        /// </summary>
        bool SaveSettings() { try { Store.Save(settings); router.UpdateSettings(settings); return true; } catch (Exception ex) { MessageBox.Show(this,"설정을 저장하지 못했습니다. "+ex.Message); return false; } }
        /// <summary>
        /// NoticeThrottle limits repeats per key (version, connection, unknown, transfer,
        /// processing). This matters because ShowHealth and Tick can raise the same notice every
        /// 1.5 seconds. lastWarning keeps the newest one for the diagnostic report.
        /// </summary>
        void Notice(string key,string title,string detail) { if (!notices.Allow(key,DateTime.UtcNow)) return; lastWarning=DateTime.Now.ToString("HH:mm:ss")+" · "+title+"\n"+detail; Append("확인 필요 · "+title+" / "+detail); Store.Log("알림: "+title+" / "+detail); tray.ShowBalloonTip(6000,title,detail,ToolTipIcon.Warning); }
        /// <summary>
        /// repair is passed on to the router; Tick uses false every 60 seconds and CheckConnection
        /// uses true. The first version seen with none stored is recorded silently; only a change
        /// from a known version raises a notice. The new value is saved, and write errors are
        /// ignored.
        /// </summary>
        void RefreshHealth(bool repair) {
            router.RefreshConnection(repair);
            lastHealth=DateTime.UtcNow; talkVersion=ConnectionHealth.ReadTalkVersion();
            if (!string.IsNullOrEmpty(talkVersion) && talkVersion!=lastTalkVersion) {
                if (!string.IsNullOrEmpty(lastTalkVersion)) Notice("version","깨똑 버전이 바뀌었습니다","사진 한 장을 저장해 지정 폴더로 가는지 확인하세요. 문제가 있으면 ‘연결 점검’을 눌러 주세요.");
                lastTalkVersion=talkVersion;
                try { File.WriteAllText(Path.Combine(Store.DataDir,"kakao-version.txt"),talkVersion,Encoding.UTF8); } catch { }
            }
        }
        /// <summary>
        /// A watch error takes precedence over a recognition problem. Without either, the label
        /// shows the waiting text when no chat window is visible, otherwise the open-room count and
        /// the room currently recognised.
        /// </summary>
        void ShowHealth() {
            string issue=router.WatchError; if (string.IsNullOrEmpty(issue)) issue=router.RecognitionProblem;
            if (!string.IsNullOrEmpty(issue)) { live.ForeColor=Color.Firebrick; live.Text="연결 확인 필요: "+issue; Notice("connection","채팅방 연결을 확인해 주세요",issue); }
            else { live.ForeColor=Color.FromArgb(30,90,185); live.Text = router.VisibleWindows == 0 ? "대기 중 · 깨똑에서 채팅방을 열어 주세요. 닫힌 방의 설정도 유지됩니다." : "창 감시 작동 · 현재 열린 채팅방 " + router.OpenNames.Count + "개\n" + (router.CurrentRoom==null?"방을 직접 열면 인식 상태를 확인할 수 있습니다.":"현재 인식한 방: "+router.CurrentRoom); }
        }
        /// <summary>
        /// Forces a repairing refresh, then builds a copyable report with versions, counts, the
        /// first issue found, the inbox path and the latest notice.
        /// </summary>
        void CheckConnection() {
            RefreshHealth(true); RefreshRooms(); ShowHealth();
            string issue=router.WatchError; if (string.IsNullOrEmpty(issue)) issue=router.RecognitionProblem;
            string report="깨톡 파일 분배기 "+Application.ProductVersion+" / 깨똑 "+(talkVersion??"실행 안 됨 또는 버전 확인 불가")+"\n"+"등록한 방: "+settings.Rooms.Count+"개 / 열린 채팅방 인식: "+router.OpenNames.Count+"개\n\n"+(string.IsNullOrEmpty(issue)?"창·파일 감시를 다시 연결했습니다. 실제 저장 위치까지 확인된 것은 아닙니다.":"확인할 문제: "+issue)+"\n\n깨똑 설정 → 채팅 → 다운로드 폴더가 아래 위치인지 확인하세요.\n"+Store.Inbox+"\n\n등록한 채팅방에서 사진 한 장을 저장해 지정 폴더로 이동하는지 확인하세요. 다른 방 다운로드는 마친 후 진행해 주세요.\n업데이트 후에도 인식되지 않으면 아래 내용을 복사해 제작자에게 전달해 주세요. 자동으로 전송하지 않습니다."+(string.IsNullOrEmpty(lastWarning)?"":"\n\n최근 알림: "+lastWarning);
            // Normalises to bare LF first, so existing CRLF pairs do not turn into CR CR LF, then
            // uses Environment.NewLine, which a multiline TextBox needs to break lines.
            report=report.Replace("\r\n","\n").Replace("\n",Environment.NewLine);
            using (var dialog=new Form { Text="연결 점검 결과", Icon=Program.AppIcon, Font=this.Font, AutoScaleDimensions=new SizeF(96F,96F), AutoScaleMode=AutoScaleMode.Dpi, Size=new Size(730,510), MinimumSize=new Size(620,450), StartPosition=FormStartPosition.CenterParent }) {
                var text=new TextBox { Text=report, Multiline=true, ReadOnly=true, ScrollBars=ScrollBars.Vertical, Dock=DockStyle.Fill };
                // Clears the caret selection that a focused TextBox would otherwise show over the
                // whole report.
                dialog.Controls.Add(text); dialog.Shown += delegate { text.SelectionStart=0; text.SelectionLength=0; };
                var copy=new Button { Text="진단 내용 복사", Dock=DockStyle.Bottom, Height=40 };
                // Clipboard.SetText can throw when another process holds the clipboard; the user
                // is then asked to copy by hand.
                copy.Click += delegate { try { Clipboard.SetText(report); copy.Text="복사 완료"; } catch { MessageBox.Show(dialog,"내용을 직접 선택해 복사해 주세요."); } };
                dialog.Controls.Add(copy); dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// Skips when a Tick is already running, when closing, or, in editions without background
        /// support, when the window is hidden or minimized.
        /// </summary>
        async System.Threading.Tasks.Task Tick() {
            if (busy || closing || wantExit || (!Edition.SupportsBackground && (!Visible || WindowState==FormWindowState.Minimized))) return;
            // The finally block always clears busy, and if Quit was deferred it closes the form
            // after the current file is done.
            busy=true;
            try {
                if ((DateTime.UtcNow-lastHealth).TotalSeconds>=60) RefreshHealth(false);
                // The room list refreshes at most every 10 seconds, and not while the list has
                // focus or a dialog is open, so a selection or open dialog is not disturbed.
                ShowHealth(); if (Visible && (DateTime.UtcNow-lastRefresh).TotalSeconds>10 && !rooms.Focused && OwnedForms.Length==0) RefreshRooms();
                bool hasWork=router.TakeWork();
                // Without a new router signal and with no leftover files, no scan is needed.
                if (!hasWork && !workPending) return;
                // workPending stays true while paused, so turning sorting back on resumes the scan
                // even without new router work.
                if (!settings.AutoEnabled) { workPending=true; status.Text="자동 정리가 일시정지되었습니다. 다시 켜면 이어서 처리합니다."; return; }
                // The scan runs on the thread pool; the await resumes on the UI thread, so later
                // control updates are safe.
                var found=await System.Threading.Tasks.Task.Run(()=>tracker.Scan(DateTime.UtcNow));
                workPending=found.Count>0; var ready=found.Where(x=>x.Ready);
                foreach (var p in ready) {
                    // Conditions are checked again for each file because the user may pause,
                    // minimize or quit during an earlier await.
                    if (wantExit || !settings.AutoEnabled || (!Edition.SupportsBackground && (!Visible || WindowState==FormWindowState.Minimized))) break;
                    // Skips a file whose 30-second retry window has not passed yet.
                    DateTime next; if (retry.TryGetValue(p.Path,out next) && DateTime.UtcNow<next) continue;
                    AutoOrigin origin=router.GetOrigin(p.Path);
                    // An origin that needs attention still moves, to origin.Folder, after a
                    // throttled notice.
                    if (origin.NeedsAttention) Notice("unknown","저장한 파일의 채팅방을 확인하지 못했습니다","해당 파일은 기본 폴더로 정리합니다. 지정한 방의 파일이라면 ‘연결 점검’을 눌러 주세요.");
                    // On failure the file is left in place and its retry time is set 30 seconds
                    // ahead. History records only the first failure for a path, and the notice is
                    // throttled.
                    try {
                        status.Text="자동 저장 중: "+Path.GetFileName(p.Path);
                        string result=await System.Threading.Tasks.Task.Run(()=>Transfer.MoveVerified(p,origin.Folder,false));
                        // Reports completion to the router and clears the retry entry only after
                        // MoveVerified returns without throwing.
                        router.Completed(p.Path); retry.Remove(p.Path); Append((origin.Registered?origin.Room:"기본 폴더")+" ← "+Path.GetFileName(p.Path));
                        Store.Log("자동 분류 근거: "+origin.Evidence+" / 방: "+(origin.Room??"확인 안 됨")+" / 결과: "+result);
                    } catch (Exception ex) { bool first=!retry.ContainsKey(p.Path); retry[p.Path]=DateTime.UtcNow.AddSeconds(30); if (first) Append("저장 보류 · PC 원본 보관: "+Path.GetFileName(p.Path)+" / "+ex.Message); Notice("transfer","지정 폴더에 저장하지 못했습니다","PC 원본은 보관하고 재시도합니다. 폴더 연결·쓰기 권한·저장 공간을 확인하세요. "+ex.Message); }
                }
                // Counts scanned files still on disk after the moves, covering both unfinished
                // downloads and failed moves, so the next Tick scans again while any remain.
                int waiting=found.Count(x=>File.Exists(x.Path)); workPending=waiting>0;
                status.Text = waiting==0 ? "자동 정리 켜짐 · 다음 파일을 기다리고 있습니다." : "자동 정리 켜짐 · " + waiting + "개 다운로드 / 재시도 대기";
                // Drops retry entries whose files are gone, whether moved elsewhere or deleted;
                // ToArray is needed before removing while enumerating.
                foreach (string k in retry.Keys.Where(p=>!File.Exists(p)).ToArray()) retry.Remove(k);
                status.ForeColor = retry.Count>0 ? Color.Firebrick : Color.FromArgb(40,55,70);
                // A pending retry replaces the normal status with the error text.
                if (retry.Count>0) status.Text="저장 오류 · "+retry.Count+"개 원본 보관 / 30초 뒤 재시도\n저장 폴더의 연결·권한·남은 공간을 확인하세요.";
            } catch (Exception ex) { status.ForeColor=Color.Firebrick; status.Text="확인 필요: "+ex.Message; workPending=true; Notice("processing","자동 정리 중 문제가 생겼습니다",ex.Message+" · 원본 파일을 확인하고 ‘연결 점검’을 눌러 주세요."); }
            finally { busy=false; if (wantExit) { closing=true; Close(); } }
        }
        /// <summary>
        /// Keeps the latest 40 non-empty lines: with 40 lines already, adding one gives 41, so
        /// Skip(1) drops the oldest. It then scrolls to the end.
        /// </summary>
        void Append(string text) { string[] lines=history.Lines.Where(x=>!string.IsNullOrEmpty(x)).Concat(new[]{DateTime.Now.ToString("HH:mm:ss")+"  "+text}).ToArray(); history.Lines=lines.Skip(Math.Max(0,lines.Length-40)).ToArray(); history.SelectionStart=history.TextLength; history.ScrollToCaret(); }
        /// <summary>
        /// Restores and focuses the window, then refreshes the connection, list and health label so
        /// the view is current.
        /// </summary>
        public void ShowMain() { Show(); WindowState=FormWindowState.Normal; Activate(); router.RefreshConnection(false); RefreshRooms(); ShowHealth(); }
        /// <summary>
        /// With no selection or no rule, opens the default root.
        /// </summary>
        void OpenSelected() { string name=SelectedRoom(); RoomRule rule=settings.Rooms.FirstOrDefault(x=>x.Name==name); OpenFolder(rule==null?settings.DestinationRoot:rule.Folder); }
        /// <summary>
        /// Trims a trailing backslash because a backslash just before the closing quote would
        /// escape the quote in the argument. A missing folder gets an explanation instead of an
        /// Explorer error.
        /// </summary>
        void OpenFolder(string path) { try { if (!Directory.Exists(path)) { MessageBox.Show(this,"아직 파일을 저장하지 않아 폴더가 없거나, 저장장치 연결 또는 접근 권한을 확인해야 합니다."); return; } Process.Start(new ProcessStartInfo("explorer.exe","\""+path.TrimEnd('\\')+"\"") { UseShellExecute=true }); } catch (Exception ex) { MessageBox.Show(this,ex.Message); } }
        /// <summary>
        /// While a Tick is running, only marks the exit request and stops the timer; the Tick's
        /// finally block performs the close.
        /// </summary>
        void Quit() { if (busy) { wantExit=true; timer.Stop(); status.Text="현재 파일을 마무리한 뒤 종료합니다."; return; } closing=true; Close(); }
        /// <summary>
        /// Counts as enabled only when the Run value exactly matches the quoted bin copy plus
        /// --background (case ignored), so an entry pointing elsewhere reads as off.
        /// </summary>
        bool StartupEnabled() { using (var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) { string value=key==null?null:key.GetValue("KakaoFolderSorter") as string; string expected="\""+Path.Combine(Store.DataDir,"bin","Kkaettok.exe")+"\" --background"; return string.Equals(value,expected,StringComparison.OrdinalIgnoreCase); } }
        /// <summary>
        /// Turning it on copies the running executable into the bin folder, unless it already runs
        /// from there, and points the Run value at that copy. Turning it off ignores a missing
        /// value. Errors are shown, not thrown.
        /// </summary>
        void SetStartup(bool on) {
            try { using (var key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) {
                    if (on) { string dir=Path.Combine(Store.DataDir,"bin"); Directory.CreateDirectory(dir); string exe=Path.Combine(dir,"Kkaettok.exe"); if (!Application.ExecutablePath.Equals(exe,StringComparison.OrdinalIgnoreCase)) File.Copy(Application.ExecutablePath,exe,true); key.SetValue("KakaoFolderSorter","\""+exe+"\" --background"); }
                    else key.DeleteValue("KakaoFolderSorter",false);
                } } catch (Exception ex) { MessageBox.Show(this,"자동 실행 설정 실패: "+ex.Message); }
        }
        void Guide() { MessageBox.Show(this,
            "폴더 지정은 채팅방마다 처음 한 번만 합니다.\n\n" +
            "1. ‘채팅방 추가’를 누릅니다.\n" +
            "2. 열린 방을 선택하거나 깨똑의 방 이름을 정확히 입력합니다.\n" +
            "3. 저장할 폴더를 찾아 ‘추가’를 누릅니다.\n\n" +
            "변경: 목록에서 방 선택 → ‘폴더 변경’\n" +
            "삭제: 목록에서 방 선택 → ‘연결 삭제’\n" +
            "연결을 삭제해도 기존 파일·폴더는 보존하며, 새 파일은 기본 폴더로 갑니다.\n\n" +
            "새 PC에서는 깨똑 설정 → 채팅 → 다운로드 폴더를 아래 위치로 지정합니다.\n" + Store.Inbox +
            "\n\n받는 동안 PC에 잠시 보관하고, 완료되면 지정 폴더로 이동합니다. 저장 오류가 나면 원본을 보관하고 재시도합니다.\n\n" +
            "연결이 의심되면 ‘연결 점검’을 누르세요. 감시를 다시 연결하고 진단 내용을 복사할 수 있습니다. 방 인식 실패·저장 오류·깨똑 버전 변경은 알림과 기록으로 안내합니다. 버전 확인은 실행 중 약 1분 간격이며, 업데이트에 맞춰 프로그램 자체를 자동 수정하는 기능은 없습니다.\n\n" +
            "자동 구분은 저장 시 열린 방과 그 방에서 연 사진창을 기준으로 합니다. 이름이 같으면 닫았다가 다시 열어도 연결을 유지합니다. 이름이 바뀌면 새 이름으로 추가한 뒤 예전 연결을 삭제하세요. 다른 방의 동시 다운로드는 구분이 부정확할 수 있으니 한 방씩 저장하세요.\n\n" +
            "전용 받은 폴더 밖에 저장한 파일은 처리하거나 감지하지 못합니다. 첨부파일 저장 버튼은 깨똑에서 직접 눌러 주세요.\n\n" +
            "무료판은 최소화하면 정리가 멈추고, ×를 누르면 완전히 종료됩니다.\n" +
            "종료 후 받은 파일은 자동 정리되지 않습니다. 다시 실행해도 출처가 확인되지 않는 파일은 기본 폴더로 갈 수 있습니다.","깨톡 파일 분배기 · 사용 방법"); }
    }
}
