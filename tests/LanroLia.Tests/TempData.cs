/*
 * Base class for tests: it gives each test its own temp root and deletes that root, along with the
 * test registry key, afterwards. Parallel runs are turned off because environment variables and
 * the current-user registry are shared by every test.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KakaoFolder.Tests {
    // 테스트마다 새 임시 폴더를 프로그램 데이터 폴더(XDG_DATA_HOME)와 깨똑 창 목록(TALK_WINDOWS)으로 씁니다.
    public abstract class TempData : IDisposable {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "kkaettok-" + Guid.NewGuid().ToString("N"));
        protected TempData() {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("TALK_WINDOWS", Path.Combine(Root, "windows.txt"));
        }
        protected void Windows(params string[] lines) { Directory.CreateDirectory(Root); File.WriteAllLines(Path.Combine(Root, "windows.txt"), lines); }
        protected Settings NewSettings() { var settings = Store.Load(); settings.DestinationRoot = Path.Combine(Root, "기본"); return settings; }
        /// <summary>
        /// The false argument makes deleting a missing key a no-op; a failed folder delete is
        /// ignored.
        /// </summary>
        public void Dispose() { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Kkaetalk", false); try { Directory.Delete(Root, true); } catch { } }
    }
}
