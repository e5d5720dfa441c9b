/*
 * Keeps a folder of saved engine designs, one .cfg file per sanitized name, with a capped per-name
 * History folder and a Shared folder used for exchange. Every call that takes a display name sends
 * it through Sanitize, so Save, WriteAs, Restore and Import all land on the same file for the same
 * name. Save and Restore copy the file they are about to overwrite into History first, and each
 * copy then prunes that folder. Failures come back as a null result with a message in an out
 * parameter, or in LastSnapshotError for the snapshot step inside Save.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GaldeRo.Core
{
    /// <summary>One design file: where it is, the name shown, when it was written.</summary>
    public class UserDesignEntry
    {
        /// <summary>
        /// Full path as returned by Directory.GetFiles; Load, Rename, Delete and Export take it
        /// directly.
        /// </summary>
        public string Path;
        /// <summary>
        /// The file name without .cfg, which is the sanitized name and not the DesignName stored
        /// inside the file; list order is based on it.
        /// </summary>
        public string Name;
        /// <summary>
        /// Local last-write time, read once when the list is built.
        /// </summary>
        public DateTime Modified;
    }

    /// <summary>
    /// 我的设计：每台一个 &lt;名字&gt;.cfg（GALDERO_DESIGN 节点）。同名再存之前旧文件收进
    /// History/&lt;名字&gt;/（最多 5 份），交换站是子目录 Shared。List 只看顶层，所以两个子目录都不出现在列表里。
    /// </summary>
    public static class UserLibrary
    {
        /// <summary>
        /// Snapshots kept per name; Snapshot deletes everything past this count, oldest first.
        /// </summary>
        const int HistoryKeep = 5;

        /// <summary>Why the last Save kept no earlier version; empty when it did or there was none.</summary>
        public static string LastSnapshotError = "";

        /// <summary>
        /// Shared is a subfolder of the library itself, and Entries only reads top-level files, so
        /// exported copies never show up in List.
        /// </summary>
        public static string SharedDir(string dir) { return Path.Combine(dir, "Shared"); }

        /// <summary>
        /// History is keyed by the sanitized name, so two display names that sanitize alike share
        /// one history.
        /// </summary>
        static string HistoryDir(string dir, string name) { return Path.Combine(Path.Combine(dir, "History"), Sanitize(name)); }

        /// <summary>
        /// Example: " Mk/2 " becomes Mk_2.cfg inside dir.
        /// </summary>
        static string PathOf(string dir, string name) { return Path.Combine(dir, Sanitize(name) + ".cfg"); }

        public static string Sanitize(string name)
        {
            var c = (name ?? "").Trim().ToCharArray();
            // Control characters and the characters reserved in Windows file names each become an
            // underscore, one for one.
            for (int i = 0; i < c.Length; i++)
                if (c[i] < ' ' || "/\\:*?\"<>|".IndexOf(c[i]) >= 0) c[i] = '_';
            // Leading and trailing dots and spaces are trimmed after the replacement. Example: "
            // a/b. " trims to "a/b.", becomes "a_b." and ends as "a_b".
            string s = new string(c).Trim('.', ' ');
            // Null, blank or all-dot input ends up empty here and maps to one fixed default name.
            return s.Length == 0 ? "JF-1" : s;
        }

        public static List<UserDesignEntry> List(string dir) { return Entries(dir, false); }

        public static List<UserDesignEntry> Shared(string dir) { return Entries(SharedDir(dir), false); }

        /// <summary>Snapshot files are named by the time they were taken, so name order is age order.</summary>
        public static List<UserDesignEntry> History(string dir, string name) { return Entries(HistoryDir(dir, name), true); }

        static List<UserDesignEntry> Entries(string folder, bool newestFirst)
        {
            var r = new List<UserDesignEntry>();
            if (!Directory.Exists(folder)) return r;
            // GetFiles searches only the top level of the folder, so History and Shared contents
            // never appear in a plain list.
            foreach (string f in Directory.GetFiles(folder, "*.cfg"))
                r.Add(new UserDesignEntry { Path = f, Name = Path.GetFileNameWithoutExtension(f), Modified = File.GetLastWriteTime(f) });
            // Ordinal comparison is case-sensitive and culture-independent; newestFirst only
            // reverses the order.
            r.Sort((a, b) => newestFirst ? string.CompareOrdinal(b.Name, a.Name) : string.CompareOrdinal(a.Name, b.Name));
            return r;
        }

        public static string Save(string dir, string name, EngineDesignData d)
        {
            // Cleared first so a message from an earlier Save is never read as this one's.
            LastSnapshotError = "";
            string path = PathOf(dir, name);
            try
            {
                Directory.CreateDirectory(dir);
                if (File.Exists(path))
                {
                    // A snapshot failure is recorded but does not stop the write, so a save can
                    // succeed with no history copy.
                    try { Snapshot(dir, name, path); }
                    catch (Exception e) { LastSnapshotError = e.Message; }
                }
                // Runs after the snapshot, so the copy holds the previous contents. Any failure
                // here returns null through the outer catch.
                Write(path, d);
                return path;
            }
            catch (Exception) { return null; }
        }

        static void Snapshot(string dir, string name, string path)
        {
            string h = HistoryDir(dir, name);
            Directory.CreateDirectory(h);
            // The stamp goes down to ticks; if that file already exists, the time is moved on one
            // tick at a time until the name is free.
            DateTime t = DateTime.Now;
            string snap;
            while (File.Exists(snap = Path.Combine(h, t.ToString("yyyyMMdd-HHmmss-fffffff") + ".cfg"))) t = t.AddTicks(1);
            File.Copy(path, snap);
            var all = History(dir, name);
            // History lists newest first, so indices from HistoryKeep upward are the oldest.
            // Example: seven snapshots lose the two oldest.
            for (int i = HistoryKeep; i < all.Count; i++) File.Delete(all[i].Path);
        }

        static void Write(string path, EngineDesignData d)
        {
            var root = new ConfigNode();
            d.Save(root.AddNode(EngineDesignData.NodeName));
            root.Save(path);
        }

        public static EngineDesignData Load(string path, out string why)
        {
            why = "";
            if (!File.Exists(path))
            {
                why = Loc.T("文件不存在", "file not found");
                return null;
            }
            ConfigNode design;
            // A parse error and a missing node are reported separately; ?. turns a null load into
            // the missing-node message.
            try { design = ConfigNode.Load(path)?.GetNode(EngineDesignData.NodeName); }
            catch (Exception e) { why = e.Message; return null; }
            if (design == null)
            {
                why = Loc.T("里面没有 ", "no ") + EngineDesignData.NodeName + Loc.T(" 节点（不是设计文件）", " node (not a design file)");
                return null;
            }
            return EngineDesignData.Load(design);
        }

        /// <summary>Writes the design at path under a new name (the name inside the file follows).</summary>
        static string WriteAs(string dir, string path, string newName, out string why)
        {
            EngineDesignData d = Load(path, out why);
            if (d == null) return null;
            string to = PathOf(dir, newName);
            // This also refuses a newName that sanitizes to the source's own name, so Rename never
            // writes over the file it is about to delete.
            if (File.Exists(to))
            {
                why = Loc.T("这个名字已经有了：", "name already taken: ") + Sanitize(newName);
                return null;
            }
            // The unsanitized name goes into the file, while the path uses the sanitized one.
            d.DesignName = newName;
            try { Directory.CreateDirectory(dir); Write(to, d); }
            catch (Exception e) { why = e.Message; return null; }
            return to;
        }

        public static string Rename(string dir, string path, string newName, out string why)
        {
            string to = WriteAs(dir, path, newName, out why);
            // The old file is removed only after the new one has been written; Delete's result is
            // ignored here.
            if (to != null) Delete(path);
            return to;
        }

        public static string Copy(string dir, string path, string newName, out string why) { return WriteAs(dir, path, newName, out why); }

        public static string CopyName(string dir, string name)
        {
            string s = Sanitize(name);
            // Counts up from 2 until no file exists. Example: with "Foo (2).cfg" already present,
            // the result is "Foo (3)".
            for (int i = 2; ; i++)
                if (!File.Exists(PathOf(dir, s + " (" + i + ")"))) return s + " (" + i + ")";
        }

        public static string Restore(string dir, string name, string historyPath, out string why)
        {
            why = "";
            string cur = PathOf(dir, name);
            try
            {
                // Read first: the snapshot below may prune the very version being restored.
                byte[] old = File.ReadAllBytes(historyPath);
                // Unlike Save, a failing snapshot here falls into the catch below and the current
                // file is left unwritten.
                if (File.Exists(cur)) Snapshot(dir, name, cur);
                File.WriteAllBytes(cur, old);
                return cur;
            }
            catch (Exception e) { why = e.Message; return null; }
        }

        public static bool Delete(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;
                File.Delete(path);
                return true;
            }
            catch (Exception) { return false; }
        }

        public static string Export(string dir, string path, out string why)
        {
            why = "";
            try
            {
                string to = Path.Combine(SharedDir(dir), Path.GetFileName(path));
                Directory.CreateDirectory(SharedDir(dir));
                // The overwrite flag is set, so exporting again replaces the same-named file in
                // Shared.
                File.Copy(path, to, true);
                return to;
            }
            catch (Exception e) { why = e.Message; return null; }
        }

        public static string Import(string dir, string sharedPath, out string why)
        {
            string name = Path.GetFileNameWithoutExtension(sharedPath);
            // A name already in the library gets a " (n)" suffix instead of being refused by
            // WriteAs.
            if (File.Exists(PathOf(dir, name))) name = CopyName(dir, name);
            return WriteAs(dir, sharedPath, name, out why);
        }
    }
}
