/*
 * Tests the rule, inbox, transfer, notice and window logic without the main window. Each test gets
 * fresh data folders from TempData. Scan is driven with chosen times, so no real waiting is
 * needed. The window test sets the window list through TempData.Windows and polls TakeWork until
 * the watcher has fired.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace KakaoFolder.Tests {
    public class RuleTests : TempData {
        [Fact]
        public void RoomRulesRefuseAnEmptyNameARelativeFolderAndADuplicateRoom() {
            var settings = NewSettings(); string folder = Path.Combine(Root, "방");
            // A blank name and a relative folder are refused before anything is saved.
            Assert.Throws<ArgumentException>(() => RoomRules.Set(settings, " ", folder, true));
            Assert.Throws<ArgumentException>(() => RoomRules.Set(settings, "방", "상대/경로", true));
            RoomRules.Set(settings, "방", folder, true);
            // A second add for the same name throws, and the stored folder stays the first one.
            Assert.Throws<InvalidOperationException>(() => RoomRules.Set(settings, "방", folder + "2", true));
            Assert.Equal(folder, Store.Load().Rooms.Single().Folder);
            Assert.Equal("a_b_c", Store.RoomFolderName(" a:b/c. "));
        }

        [Fact]
        public void AFileIsReadyOnlyOnceItStopsGrowingAndNobodyHoldsIt() {
            Directory.CreateDirectory(Store.Inbox); string path = Path.Combine(Store.Inbox, "영상.mp4");
            var tracker = new InboxTracker(); var now = DateTime.UtcNow;
            File.WriteAllText(path, "12");
            // The first scan starts the clock, so a new file is never ready at once.
            Assert.False(tracker.Scan(now).Single().Ready);
            File.AppendAllText(path, "34");
            // Growth restarts the clock at 10 s, so the file is not ready yet.
            Assert.False(tracker.Scan(now.AddSeconds(10)).Single().Ready);
            // At 20 s the file has been unchanged for 10 s, but the open handle still blocks it.
            using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) Assert.False(tracker.Scan(now.AddSeconds(20)).Single().Ready);
            // With the handle closed at the same time, the file is ready with all 4 bytes.
            var item = tracker.Scan(now.AddSeconds(20)).Single();
            Assert.True(item.Ready); Assert.Equal(4, item.Length);
        }

        [Fact]
        public void ATakenNameGetsANumberAndAFailedMoveKeepsTheOriginal() {
            string folder = Path.Combine(Root, "방"), source = Path.Combine(Root, "사진.jpg");
            Directory.CreateDirectory(folder); File.WriteAllText(Path.Combine(folder, "사진.jpg"), "먼저 받은 사진"); File.WriteAllText(source, "새 사진");
            var item = new InboxItem { Path = source, Length = new FileInfo(source).Length, Ready = true };
            // The taken name gets " (2)", and the source is deleted after the copy is verified.
            Assert.Equal(Path.Combine(folder, "사진 (2).jpg"), Transfer.MoveVerified(item, folder, false));
            Assert.Equal("새 사진", File.ReadAllText(Path.Combine(folder, "사진 (2).jpg"))); Assert.False(File.Exists(source));
            File.WriteAllText(source, "또 다른 사진");
            // Using a file path as the folder makes CreateDirectory throw before any copy, so the
            // source is untouched.
            Assert.ThrowsAny<IOException>(() => Transfer.MoveVerified(item, Path.Combine(folder, "사진.jpg"), false));
            Assert.Equal("또 다른 사진", File.ReadAllText(source));
        }

        [Fact]
        public void ANoticeIsAllowedOnceInTenMinutesForEachKey() {
            var notices = new NoticeThrottle(); var now = DateTime.UtcNow;
            Assert.True(notices.Allow("transfer", now));
            // Nine minutes is still inside the window.
            Assert.False(notices.Allow("transfer", now.AddMinutes(9)));
            // A different key is counted separately.
            Assert.True(notices.Allow("unknown", now));
            // Exactly ten minutes is allowed again because the check uses "<", and the refused
            // call at nine minutes did not move the time.
            Assert.True(notices.Allow("transfer", now.AddMinutes(10)));
        }

        [Fact]
        public void APhotoViewerInFrontGivesItsOwnersRoomWhichIsKeptUntilItsWindowCloses() {
            var settings = NewSettings(); settings.Rooms.Add(new RoomRule { Name = "가족", Folder = Path.Combine(Root, "가족") });
            Windows("KkaeTalkViewer\t사진 보기\t3", "KkaeTalkChat\t회사\t0", "KkaeTalkChat\t가족\t0");
            using (var router = new AutoRouter(settings)) {
                // Expected: the viewer's owner room 가족, three counted windows, and both chat
                // titles.
                Assert.Equal("가족", router.CurrentRoom); Assert.Equal(3, router.VisibleWindows); Assert.Equal(new[] { "가족", "회사" }, router.OpenNames.OrderBy(n => n));
                // Clears the flag the constructor set, so the loop below waits for the watcher
                // event itself.
                string path = Path.Combine(Store.Inbox, "사진.jpg"); router.TakeWork(); File.WriteAllText(path, "");
                // Waits up to 5 seconds in 50 ms steps.
                for (int i = 0; i < 100 && !router.TakeWork(); i++) Thread.Sleep(50);
                var origin = router.GetOrigin(path);
                Assert.True(origin.Registered); Assert.False(origin.NeedsAttention); Assert.Equal(Path.Combine(Root, "가족"), origin.Folder);
                Windows("Notepad\t메모\t0", "KkaeTalkChat\t가족\t0");
                // A non-chat window in front keeps the last room while its chat is still open.
                router.TakeWork(); Assert.Equal("가족", router.CurrentRoom);
                Windows("Notepad\t메모\t0", "KkaeTalkChat\t\t0");
                // With 가족 no longer open, the room is cleared, and the untitled chat is reported.
                router.TakeWork(); Assert.Null(router.CurrentRoom); Assert.NotNull(router.RecognitionProblem);
            }
        }

        [Fact]
        public void RepairBringsARemovedInboxBackAndClearsTheWatchError() {
            using (var router = new AutoRouter(NewSettings())) {
                // A file where the inbox folder should be makes CreateDirectory fail during
                // repair.
                Directory.Delete(Store.Inbox); File.WriteAllText(Store.Inbox, "폴더 자리에 생긴 파일");
                router.RefreshConnection(true); Assert.NotNull(router.WatchError);
                File.Delete(Store.Inbox);
                router.RefreshConnection(true);
                // Once the file is gone, repair recreates the folder and clears the error.
                Assert.True(Directory.Exists(Store.Inbox)); Assert.Null(router.WatchError);
            }
        }
    }
}
