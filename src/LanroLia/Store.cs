/*
 * Keeps the settings, inbox and log under the local application data folder and manages per-room
 * folder rules. Settings is stored as XML: Load creates the inbox and returns defaults when no
 * file exists, and Save overwrites the file. RoomRules checks for a non-empty name and a full
 * folder path before changing the list, then saves at once, so every change reaches disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace KakaoFolder {
    public class RoomRule { public string Name; public string Folder; }
    public class Settings {
        public bool AutoEnabled = true;
        /// <summary>
        /// XmlSerializer runs field initializers first, so this default remains when the XML has no
        /// DestinationRoot element.
        /// </summary>
        public string DestinationRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "깨똑 받은 파일");
        public List<RoomRule> Rooms = new List<RoomRule>();
    }
    public static class Store {
        public static string DataDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KakaoFolder"); } }
        // 깨똑의 다운로드 폴더로 지정하는 전용 받은 폴더
        public static string Inbox { get { return Path.Combine(DataDir, "Inbox"); } }
        static string SettingsFile { get { return Path.Combine(DataDir, "settings.xml"); } }
        static readonly XmlSerializer serializer = new XmlSerializer(typeof(Settings));
        public static Settings Load() {
            Directory.CreateDirectory(Inbox);
            if (!File.Exists(SettingsFile)) return new Settings();
            // A missing file gives defaults, but an unreadable file throws to the caller.
            using (var s = File.OpenRead(SettingsFile)) return (Settings)serializer.Deserialize(s);
        }
        public static void Save(Settings settings) {
            Directory.CreateDirectory(DataDir);
            using (var s = File.Create(SettingsFile)) serializer.Serialize(s, settings);
        }
        public static void Log(string text) {
            // Any failure to write the log is ignored.
            try { File.AppendAllText(Path.Combine(DataDir, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine); } catch { }
        }
        public static string RoomFolderName(string name) {
            // Control characters and \ / : * ? " < > | become '_', then surrounding spaces and
            // trailing dots are removed. Example: " a:b/c. " becomes " a_b_c. ", then "a_b_c.",
            // then "a_b_c".
            string s = new string(name.Select(c => c < ' ' || "\\/:*?\"<>|".IndexOf(c) >= 0 ? '_' : c).ToArray()).Trim().TrimEnd('.');
            // A name made only of removed characters, such as "...", becomes "_".
            return s.Length == 0 ? "_" : s;
        }
    }
    public static class RoomRules {
        public static void Set(Settings settings, string name, string folder, bool adding) {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("채팅방 이름이 비어 있습니다.");
            if (!IsFullPath(folder)) throw new ArgumentException("저장 폴더는 드라이브부터 적은 전체 경로여야 합니다: " + folder);
            // Names are compared exactly. Adding an existing name throws; with adding false, the
            // existing rule is updated or a new one is created.
            RoomRule rule = settings.Rooms.FirstOrDefault(r => r.Name == name);
            if (rule != null && adding) throw new InvalidOperationException("‘" + name + "’은(는) 이미 등록된 채팅방입니다. 목록에서 ‘폴더 변경’을 이용하세요.");
            if (rule == null) settings.Rooms.Add(rule = new RoomRule { Name = name });
            rule.Folder = folder; Store.Save(settings);
        }
        public static void Remove(Settings settings, string name) { settings.Rooms.RemoveAll(r => r.Name == name); Store.Save(settings); }
        static bool IsFullPath(string folder) {
            // Accepts only a rooted path that GetFullPath leaves unchanged apart from trailing
            // separators, so "상대/경로" fails; any exception also counts as not full.
            try { return Path.IsPathRooted(folder) && string.Equals(Path.GetFullPath(folder).TrimEnd('\\', '/'), folder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
    }
}
