/*
 * Drives the main window through the UI as a user would, then checks the files, settings and
 * registry left behind. Pump runs the message loop until a condition holds or 20 seconds pass, and
 * Find searches the control tree by type and text. Answer arms a timer that acts on the next modal
 * dialog. Answer must be called before the click that opens the dialog, because that click blocks
 * until the dialog closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace KakaoFolder.Tests {
    // 사용자가 하는 일 그대로: 창을 띄우고 버튼·확인란을 누르고, 뜬 대화 상자에 답합니다.
    public class JobTests : TempData {
        /// <summary>
        /// Fails the test if the condition is still false after 20 seconds; DoEvents lets timers
        /// and queued events reach the form meanwhile.
        /// </summary>
        static void Pump(Func<bool> done) { var until = DateTime.UtcNow.AddSeconds(20); while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(20); } Assert.True(done()); }
        static T Find<T>(Control c, string text = null) where T : Control {
            // Depth-first search, so the first match in control order wins; with several
            // TextBoxes, the first one found is returned.
            foreach (Control x in c.Controls) { var hit = x is T && (text == null || x.Text == text) ? (T)x : Find<T>(x, text); if (hit != null) return hit; }
            return null;
        }
        // 다음에 뜨는 대화 상자에 답합니다.
        static void Answer(Action<Form> act) {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            // Checks every 100 ms for the last open modal form, and disposes itself before acting
            // so it answers exactly one dialog.
            timer.Tick += delegate { var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal); if (f == null) return; timer.Dispose(); act(f); };
            timer.Start();
        }
        /// <summary>
        /// Opens the form with background off and waits until it is visible.
        /// </summary>
        static AutoMainForm Open(Settings settings) { var form = new AutoMainForm(settings, false); form.Show(); Pump(() => form.Visible); return form; }

        /// <summary>
        /// The room list is the first ListView found in the form.
        /// </summary>
        static ListView Rooms(Form form) { return Find<ListView>(form); }

        [Fact]
        public void SortsAFinishedFileIntoTheRoomInFrontOrElseTheDefaultFolder() {
            var settings = NewSettings(); string family = Path.Combine(Root, "가족 폴더");
            settings.Rooms.Add(new RoomRule { Name = "가족", Folder = family });
            // Lists one chat window titled 가족 for the room lookup.
            Windows("KkaeTalkChat\t가족\t0");
            using (var form = Open(settings)) {
                var history = Find<TextBox>(form);
                File.WriteAllText(Path.Combine(Store.Inbox, "사진.jpg"), "가족 사진");
                // The history line appears only after the file has settled and been moved.
                Pump(() => history.Text.Contains("가족 ← 사진.jpg"));
                Assert.Equal("가족 사진", File.ReadAllText(Path.Combine(family, "사진.jpg")));
                Assert.Equal("지정됨 · 열림", Rooms(form).Items[0].SubItems[2].Text);
                // An empty window list leaves no room, so the next file goes to the default folder
                // and is flagged.
                Windows();
                File.WriteAllText(Path.Combine(Store.Inbox, "문서.txt"), "어느 방인지 모름");
                Pump(() => history.Text.Contains("기본 폴더 ← 문서.txt"));
                Assert.True(File.Exists(Path.Combine(settings.DestinationRoot, "문서.txt")));
                Assert.Contains("확인 필요 · 저장한 파일의 채팅방을 확인하지 못했습니다", history.Text);
                // Both files have left the inbox.
                Assert.Empty(Directory.GetFiles(Store.Inbox));
            }
        }

        [Fact]
        public void AddRoomRegistersAnOpenRoomWithTheProposedFolder() {
            var settings = NewSettings();
            Windows("KkaeTalkChat\t동창: 모임\t0");
            using (var form = Open(settings)) {
                // Armed before the click: it picks the first offered room and presses 추가.
                Answer(d => { Find<ComboBox>(d).SelectedIndex = 0; Find<Button>(d, "추가").PerformClick(); });
                Find<Button>(form, "채팅방 추가").PerformClick();
                // The proposed folder name has ':' replaced by '_', as RoomFolderName does.
                Assert.Equal(Path.Combine(settings.DestinationRoot, "동창_ 모임"), Store.Load().Rooms.Single(r => r.Name == "동창: 모임").Folder);
                Assert.Equal("지정됨 · 열림", Rooms(form).Items[0].SubItems[2].Text);
            }
        }

        [Fact]
        public void ChangeFolderRemoveLinkAndDefaultFolderAreSaved() {
            var settings = NewSettings(); string moved = Path.Combine(Root, "새 폴더"), root = Path.Combine(Root, "새 기본");
            settings.Rooms.Add(new RoomRule { Name = "회사", Folder = Path.Combine(Root, "회사") });
            using (var form = Open(settings)) {
                // Folder change acts on the selected room.
                Rooms(form).Items[0].Selected = true;
                Answer(d => { Find<TextBox>(d).Text = moved; Find<Button>(d, "확인").PerformClick(); });
                Find<Button>(form, "폴더 변경").PerformClick();
                Assert.Equal(moved, Store.Load().Rooms.Single().Folder);
                Answer(d => { Find<TextBox>(d).Text = root; Find<Button>(d, "확인").PerformClick(); });
                Find<Button>(form, "기본 폴더 변경").PerformClick();
                Assert.Equal(root, Store.Load().DestinationRoot);
                // Confirms the removal prompt with Yes.
                Answer(d => Find<Button>(d, "Yes").PerformClick());
                Find<Button>(form, "연결 삭제").PerformClick();
                Assert.Empty(Store.Load().Rooms); Assert.Empty(Rooms(form).Items);
            }
        }

        [Fact]
        public void AnEmptyFolderIsRefusedAndTheDialogStaysOpen() {
            using (var dialog = new PathForm("기본 폴더", "")) {
                dialog.Show();
                // Closes the empty-folder message box that the OK click below opens.
                Answer(box => box.Close());
                Find<Button>(dialog, "확인").PerformClick();
                // The refused OK leaves DialogResult at None and the dialog visible.
                Assert.Equal(DialogResult.None, dialog.DialogResult); Assert.True(dialog.Visible);
            }
        }

        [Fact]
        public void AutoSortingSwitchAndStartupAreKept() {
            using (var form = Open(NewSettings())) {
                Find<CheckBox>(form, "자동 정리 켜기").Checked = false;
                Find<CheckBox>(form, "Windows 시작 시 실행").Checked = true;
                string exe = Path.Combine(Store.DataDir, "bin", "Kkaettok.exe");
                // Turning startup on is expected to write a Run value that points to a program
                // copy under DataDir with --background.
                using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) Assert.Equal("\"" + exe + "\" --background", run.GetValue("KakaoFolderSorter"));
                Assert.True(File.Exists(exe));
            }
            // A second form built from the saved settings must show both switches as they were
            // left.
            using (var form = Open(Store.Load())) {
                Assert.False(Find<CheckBox>(form, "자동 정리 켜기").Checked);
                var startup = Find<CheckBox>(form, "Windows 시작 시 실행"); Assert.True(startup.Checked);
                startup.Checked = false;
                // Unchecking startup must remove the Run value.
                using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) Assert.Null(run.GetValue("KakaoFolderSorter"));
            }
        }

        [Fact]
        public void ConnectionCheckReportsTheTalkVersionAndAChangedVersionIsNoticed() {
            // A stored 3.9.0 against 4.1.2 in the registry should produce the changed-version
            // notice.
            Directory.CreateDirectory(Store.DataDir); File.WriteAllText(Path.Combine(Store.DataDir, "kakao-version.txt"), "3.9.0");
            Registry.SetValue(ConnectionHealth.TalkKey, ConnectionHealth.TalkValue, "4.1.2");
            using (var form = Open(NewSettings())) {
                Pump(() => Find<TextBox>(form).Text.Contains("깨똑 버전이 바뀌었습니다"));
                string report = null;
                // Reads the report, presses copy, checks the button label, and closes the
                // diagnostics dialog.
                Answer(d => { report = Find<TextBox>(d).Text; var copy = Find<Button>(d, "진단 내용 복사"); copy.PerformClick(); Assert.Equal("복사 완료", copy.Text); d.Close(); });
                Find<Button>(form, "연결 점검").PerformClick();
                Assert.Contains("깨똑 4.1.2", report); Assert.Contains(Store.Inbox, report);
                // The stored version is updated to the registry value.
                Assert.Equal("4.1.2", File.ReadAllText(Path.Combine(Store.DataDir, "kakao-version.txt")));
            }
        }

        [Fact]
        public void FreeEditionQuitsOnClose() {
            var form = Open(NewSettings());
            form.Close();
            // Closing must dispose the form, not just hide it.
            Pump(() => form.IsDisposed);
        }
    }
}
