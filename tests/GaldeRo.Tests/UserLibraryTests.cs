/*
 * Exercises UserLibrary's file operations inside a private temporary folder. These cover the save,
 * list and load round trip, the history kept on a second save and its restore, the null result
 * with a reason for unreadable files, and name collisions on import and rename. The round trip is
 * judged by comparing the full serialized text of the design.
 */
using System;
using System.IO;
using GaldeRo.Core;
using Xunit;

namespace GaldeRo.Tests
{
    public class UserLibraryTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own folder
        /// named with a GUID without hyphens, and Dispose deletes it recursively.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "galdero_lib_" + Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

        static string Text(EngineDesignData d)
        {
            var n = new ConfigNode(EngineDesignData.NodeName);
            d.Save(n);
            return n.ToString();
        }

        [Fact]
        public void SaveListLoadKeepsEveryField()
        {
            // The name holds non-ASCII characters and a slash, yet the path List reports must
            // equal the path Save returned.
            var d = new EngineDesignData { DesignName = "三轴/加力", ShaftCount = 3 };
            d.Afterburner.Enabled = true;
            string path = UserLibrary.Save(_dir, d.DesignName, d);

            var list = UserLibrary.List(_dir);
            Assert.Single(list);
            Assert.Equal(path, list[0].Path);
            string why;
            var back = UserLibrary.Load(list[0].Path, out why);
            Assert.Equal(3, back.ShaftCount);
            Assert.True(back.Afterburner.Enabled);
            // Comparing the serialized text checks every saved field, not only the two asserted
            // above.
            Assert.Equal(Text(d), Text(back));
        }

        [Fact]
        public void SecondSaveKeepsOneHistoryEntryThatRestores()
        {
            var d = new EngineDesignData { DesignName = "A", ShaftCount = 1 };
            UserLibrary.Save(_dir, "A", d);
            d.ShaftCount = 2;
            UserLibrary.Save(_dir, "A", d);

            // Overwriting "A" keeps the earlier version as one history entry while the library
            // still lists only one design.
            var hist = UserLibrary.History(_dir, "A");
            Assert.Single(hist);
            Assert.Single(UserLibrary.List(_dir));
            string why;
            // Restoring brings back ShaftCount 1, and the version it replaces becomes a second
            // history entry.
            string cur = UserLibrary.Restore(_dir, "A", hist[0].Path, out why);
            Assert.Equal(1, UserLibrary.Load(cur, out why).ShaftCount);
            Assert.Equal(2, UserLibrary.History(_dir, "A").Count);
        }

        [Fact]
        public void MissingOrForeignFileLoadsAsNullWithReason()
        {
            string why;
            // The folder has not been created yet, so this also covers loading from a missing
            // directory.
            Assert.Null(UserLibrary.Load(Path.Combine(_dir, "none.cfg"), out why));
            Assert.NotEmpty(why);
            Directory.CreateDirectory(_dir);
            string other = Path.Combine(_dir, "other.cfg");
            // The file is readable config but its root node is PART, so the reason must name the
            // node the library expects.
            File.WriteAllText(other, "PART\n{\n name = x\n}\n");
            Assert.Null(UserLibrary.Load(other, out why));
            Assert.Contains(EngineDesignData.NodeName, why);
        }

        [Fact]
        public void ExportImportTakesAFreeName()
        {
            string why;
            string path = UserLibrary.Save(_dir, "A", new EngineDesignData { DesignName = "A" });
            string shared = UserLibrary.Export(_dir, path, out why);
            Assert.Single(UserLibrary.Shared(_dir));
            string added = UserLibrary.Import(_dir, shared, out why);
            // Importing into a folder that already holds "A" takes the first free suffix, " (2)",
            // for both the file name and the stored design name.
            Assert.Equal("A (2)", Path.GetFileNameWithoutExtension(added));
            Assert.Equal("A (2)", UserLibrary.Load(added, out why).DesignName);
            // Renaming onto a name already in use returns null with a reason.
            Assert.Null(UserLibrary.Rename(_dir, added, "A", out why));
            Assert.NotEmpty(why);
        }
    }
}
