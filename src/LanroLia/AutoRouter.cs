/*
 * Records which chat room window was in front when each file appeared in the inbox folder, and
 * reports which folder that room's files belong in. A FileSystemWatcher on Store.Inbox calls Saw
 * on each create or rename. Saw re-reads the visible windows through user32 and stores the current
 * room and a reason string in origins, keyed by path without regard to case. A caller polls
 * TakeWork to learn whether anything happened, asks GetOrigin for each file, and calls Completed
 * once the file is handled. All shared state is guarded by one lock, and UpdateSettings can
 * replace the settings at any time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace KakaoFolder {
    /// <summary>
    /// Room is null when no room was recorded for the path; in that case NeedsAttention is true and
    /// Folder falls back to the default root.
    /// </summary>
    public class AutoOrigin { public string Room, Folder, Evidence; public bool Registered, NeedsAttention; }

    // 받은 폴더에 파일이 생길 때 깨똑에서 앞에 있던 채팅방을 기록하고, 그 방의 저장 폴더를 알려 줍니다.
    public class AutoRouter : IDisposable {
        // 깨똑 채팅방 창과, 채팅방에서 연 사진 보기 창(소유자가 채팅방 창)의 클래스 이름
        public const string ChatClass = "KkaeTalkChat", ViewerClass = "KkaeTalkViewer";
        /// <summary>
        /// GetWindow command that returns the owner window; it maps a photo viewer window to the
        /// chat window that opened it.
        /// </summary>
        const uint GW_OWNER = 4;
        readonly object gate = new object();
        /// <summary>
        /// Path to {room, reason}, captured when the file appeared; an entry stays until Completed
        /// removes it.
        /// </summary>
        readonly Dictionary<string, string[]> origins = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// work is set by every watcher event and by each watcher rebuild, and only TakeWork clears
        /// it; how holds the reason text for the current CurrentRoom.
        /// </summary>
        Settings settings; FileSystemWatcher watcher; bool work; string how;
        public HashSet<string> OpenNames { get; private set; }
        public int VisibleWindows { get; private set; }
        public string CurrentRoom { get; private set; }
        public string RecognitionProblem { get; private set; }
        public string WatchError { get; private set; }

        /// <summary>
        /// Reading the windows here means CurrentRoom is already known before the first file
        /// arrives.
        /// </summary>
        public AutoRouter(Settings settings) { this.settings = settings; OpenNames = new HashSet<string>(); RefreshConnection(true); }
        /// <summary>
        /// Refreshes the window state, then returns and clears the flag, so each batch of events is
        /// reported once; a second call with no new event returns false.
        /// </summary>
        public bool TakeWork() { lock (gate) { ReadWindows(); bool had = work; work = false; return had; } }
        public AutoOrigin GetOrigin(string path) {
            string[] o; lock (gate) origins.TryGetValue(path, out o);
            // Room names are matched exactly and case-sensitively; a recorded room with no rule
            // gives Registered false and the default root as Folder.
            RoomRule rule = o == null ? null : settings.Rooms.FirstOrDefault(r => r.Name == o[0]);
            return new AutoOrigin { Room = o == null ? null : o[0], Registered = rule != null, Folder = rule != null ? rule.Folder : settings.DestinationRoot,
                Evidence = o == null ? "저장 당시 채팅방을 확인하지 못함" : o[1], NeedsAttention = o == null };
        }
        /// <summary>
        /// Saw skips paths it already holds, so this removal lets a later file with the same path
        /// get a fresh origin.
        /// </summary>
        public void Completed(string path) { lock (gate) origins.Remove(path); }
        public void UpdateSettings(Settings settings) { this.settings = settings; }
        /// <summary>
        /// With repair false, an enabled watcher with no recorded error is kept; otherwise the
        /// watcher is rebuilt, which also recreates a deleted inbox. work is set so the caller
        /// rescans even if no event arrives.
        /// </summary>
        public void RefreshConnection(bool repair) {
            lock (gate) {
                ReadWindows();
                if (!repair && watcher != null && watcher.EnableRaisingEvents && WatchError == null) return;
                if (watcher != null) watcher.Dispose();
                watcher = null; work = true;
                try {
                    Directory.CreateDirectory(Store.Inbox);
                    watcher = new FileSystemWatcher(Store.Inbox) { NotifyFilter = NotifyFilters.FileName };
                    watcher.Created += (s, e) => Saw(e.FullPath); watcher.Renamed += (s, e) => Saw(e.FullPath);
                    // This runs on a watcher thread and only records the message; because
                    // WatchError is then non-null, the next RefreshConnection call rebuilds the
                    // watcher.
                    watcher.Error += (s, e) => WatchError = "받은 폴더 감시가 끊겼습니다: " + e.GetException().Message;
                    // WatchError is cleared only after events are enabled; any exception above
                    // leaves the message set by the catch instead.
                    watcher.EnableRaisingEvents = true; WatchError = null;
                } catch (Exception ex) { WatchError = "받은 폴더를 감시하지 못했습니다: " + ex.Message; }
            }
        }
        void Saw(string path) {
            // The first event for a path wins, so a later rename or create of the same path keeps
            // the room seen first. If no room is known, nothing is stored and GetOrigin later
            // reports NeedsAttention.
            lock (gate) { work = true; if (origins.ContainsKey(path)) return; ReadWindows(); if (CurrentRoom != null) origins[path] = new[] { CurrentRoom, how }; }
        }
        /// <summary>
        /// Lists top-level windows, keeps the visible ones whose class is ChatClass or ViewerClass,
        /// and picks CurrentRoom from the foreground window. Every caller in this class calls it
        /// while holding gate.
        /// </summary>
        void ReadWindows() {
            try {
                var chats = new Dictionary<IntPtr, string>(); var viewers = new List<IntPtr>(); int untitled = 0;
                if (!EnumWindows((h, l) => {
                    string cls = IsWindowVisible(h) ? Read(h, GetClassName) : null;
                    if (cls == ViewerClass) viewers.Add(h);
                    else if (cls == ChatClass) { string title = Read(h, GetWindowText); if (title.Length == 0) untitled++; else chats[h] = title; }
                    return true; }, IntPtr.Zero)) throw new InvalidOperationException("EnumWindows 호출 실패");
                // Untitled chat windows are counted in VisibleWindows but not named; chats with
                // equal titles become a single entry in OpenNames.
                VisibleWindows = chats.Count + viewers.Count + untitled; OpenNames = new HashSet<string>(chats.Values);
                // Choice order: a foreground chat window gives its own title; a foreground viewer
                // gives its owner chat's title; otherwise the previous room is kept while a chat
                // with that title is still open, and cleared when none is. Example: a viewer in
                // front owned by the chat titled 가족 gives CurrentRoom 가족.
                IntPtr front = GetForegroundWindow(); string room;
                if (chats.TryGetValue(front, out room)) { CurrentRoom = room; how = "저장할 때 앞에 있던 채팅방 창"; }
                else if (viewers.Contains(front) && chats.TryGetValue(GetWindow(front, GW_OWNER), out room)) { CurrentRoom = room; how = "저장할 때 앞에 있던 사진 보기 창의 채팅방"; }
                else if (CurrentRoom != null && !OpenNames.Contains(CurrentRoom)) CurrentRoom = null;
                // Any chat window with an empty title sets this message; a successful pass with no
                // untitled chat window clears it.
                RecognitionProblem = untitled > 0 ? "깨똑 채팅방 창의 이름을 읽지 못했습니다. 깨똑이 업데이트되었는지 확인해 주세요." : null;
            } catch (Exception ex) { RecognitionProblem = "깨똑 창 목록을 읽지 못했습니다: " + ex.Message; }
        }
        public void Dispose() { lock (gate) { if (watcher != null) watcher.Dispose(); watcher = null; } }

        delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Auto)] static extern bool EnumWindows(EnumProc proc, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Auto)] static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Auto)] static extern int GetClassName(IntPtr hWnd, StringBuilder text, int max);
        [DllImport("user32.dll", CharSet = CharSet.Auto)] static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int max);
        [DllImport("user32.dll", CharSet = CharSet.Auto)] static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);
        [DllImport("user32.dll", CharSet = CharSet.Auto)] static extern IntPtr GetForegroundWindow();
        /// <summary>
        /// The 512-character buffer holds at most 511 characters plus the terminator, so a longer
        /// class name or title is cut off.
        /// </summary>
        static string Read(IntPtr hWnd, Func<IntPtr, StringBuilder, int, int> get) { var text = new StringBuilder(512); get(hWnd, text, text.Capacity); return text.ToString(); }
    }

    public static class ConnectionHealth {
        // 깨똑 설치 프로그램이 버전을 기록하는 레지스트리 키와 값 (README에도 적음)
        public const string TalkKey = @"HKEY_CURRENT_USER\Software\Kkaetalk", TalkValue = "Version";
        /// <summary>
        /// Returns null when the key or the value is missing, or when the value is not a string.
        /// </summary>
        public static string ReadTalkVersion() { return Registry.GetValue(TalkKey, TalkValue, null) as string; }
    }
}
