/*
 * Decides when files in the inbox are finished and moves them out with a verified copy. Scan is
 * called repeatedly with the current time and remembers each file's size and write time. It marks
 * a file Ready once both have stayed unchanged for three seconds and the file can be opened
 * exclusively. MoveVerified then copies a ready item into a folder, and NoticeThrottle allows one
 * notice per key every ten minutes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace KakaoFolder {
    public class InboxItem { public string Path; public long Length; public bool Ready; }

    // 받은 폴더의 파일을 살펴, 크기와 수정 시각이 몇 초 동안 그대로이고 깨똑이 더는 쓰지 않는 파일을 Ready로 표시합니다.
    public class InboxTracker {
        static readonly TimeSpan Settle = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Last observed size and write time, and the time since which they have stayed that way.
        /// </summary>
        class Seen { public long Length; public DateTime Written, Since; }
        readonly Dictionary<string, Seen> seen = new Dictionary<string, Seen>(StringComparer.OrdinalIgnoreCase);

        public List<InboxItem> Scan(DateTime now) {
            var found = new List<InboxItem>();
            string[] files = Directory.Exists(Store.Inbox) ? Directory.GetFiles(Store.Inbox) : new string[0];
            foreach (string path in files) {
                var info = new FileInfo(path); Seen s;
                if (!info.Exists) continue;
                // Any change in size or write time restarts the clock at now. Example: first seen
                // at 0 s, unchanged at 3 s gives Ready if the file is not in use; a file that grew
                // at 10 s gets Since set to 10 s.
                if (!seen.TryGetValue(path, out s) || s.Length != info.Length || s.Written != info.LastWriteTimeUtc)
                    seen[path] = s = new Seen { Length = info.Length, Written = info.LastWriteTimeUtc, Since = now };
                found.Add(new InboxItem { Path = path, Length = info.Length, Ready = now - s.Since >= Settle && NotInUse(path) });
            }
            // Paths no longer in the folder are forgotten, so a later file with the same name
            // starts its wait from scratch.
            foreach (string gone in seen.Keys.Except(files, StringComparer.OrdinalIgnoreCase).ToArray()) seen.Remove(gone);
            return found;
        }
        static bool NotInUse(string path) {
            // Opening with FileShare.None fails while any other handle is open, so a file still
            // held by another program is not ready.
            try { using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return true; } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
        }
    }

    public static class Transfer {
        // 복사본의 크기와 SHA-256이 원본과 같을 때만 받은 폴더의 원본을 지웁니다. 실패하면 복사본을 지우고 원본은 남깁니다.
        public static string MoveVerified(InboxItem item, string folder, bool overwrite) {
            Directory.CreateDirectory(folder);
            string name = Path.GetFileNameWithoutExtension(item.Path), ext = Path.GetExtension(item.Path), target = Path.Combine(folder, Path.GetFileName(item.Path));
            // Without overwrite, tries "name (2)", "name (3)" and so on until a free name is
            // found; example: with 사진.jpg taken, the target becomes 사진 (2).jpg.
            for (int n = 2; !overwrite && File.Exists(target); n++) target = Path.Combine(folder, name + " (" + n + ")" + ext);
            // Records whether this call creates the target, so cleanup after a failure deletes
            // only a file made here and never an overwritten one.
            bool mine = !File.Exists(target);
            try {
                File.Copy(item.Path, target, overwrite);
                // Size and SHA-256 of both files must match before the source is deleted.
                if (new FileInfo(target).Length != item.Length || !Hash(target).SequenceEqual(Hash(item.Path))) throw new IOException("복사본이 원본과 일치하지 않습니다: " + target);
                File.Delete(item.Path);
                return target;
            } catch { try { if (mine && File.Exists(target)) File.Delete(target); } catch { } throw; }
        }
        static byte[] Hash(string path) { using (var sha = SHA256.Create()) using (var s = File.OpenRead(path)) return sha.ComputeHash(s); }
    }

    public class NoticeThrottle {
        readonly Dictionary<string, DateTime> last = new Dictionary<string, DateTime>();
        public bool Allow(string key, DateTime now) {
            // Each key is tracked separately. A key is allowed again ten minutes after its last
            // allowed notice, and refused calls do not move that time.
            DateTime at; if (last.TryGetValue(key, out at) && now - at < TimeSpan.FromMinutes(10)) return false;
            last[key] = now; return true;
        }
    }
}
