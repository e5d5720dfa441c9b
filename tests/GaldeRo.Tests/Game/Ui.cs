using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using GaldeRo.Core;
using UnityEngine;

namespace GaldeRo.Tests
{
    // The editor with the test craft, and the player's clicks through the screen stand-in.
    static class Ui
    {
        // The repo root (the game folder), ending in a separator.
        public static string Root([CallerFilePath] string here = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "../../..")) + Path.DirectorySeparatorChar;

        // A game folder of its own holding copies of the repo's DIRS, so runs of the example beside it don't share logs.
        public static string CopyRoot(params string[] dirs)
        {
            string root = Directory.CreateTempSubdirectory("galdero").FullName + "/";
            foreach (string f in dirs.SelectMany(d => Directory.GetFiles(Root() + d, "*.*", SearchOption.AllDirectories)))
            {
                string to = root + Path.GetRelativePath(Root(), f);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            return root;
        }

        public static T Editor<T>() where T : class
        {
            KSPUtil.ApplicationRootPath = Root();
            Loc.Current = Lang.English;
            HighLogic.LoadScene(GameScenes.EDITOR);
            EditorLogic.fetch.ship = ShipConstruction.LoadShip(Root() + "Ships/VAB/GaldeRoTest.craft");
            EngineLoop.Frame();
            return EditorLogic.fetch.ship.parts.Select(p => p.FindModuleImplementing<T>()).First(m => m != null);
        }

        public static void Click(params string[] captions)
        {
            foreach (string c in captions) ScreenTrace.QueueClick(c);
            EngineLoop.Frame();
        }

        public static string After(string label) => ScreenTrace.Lines[ScreenTrace.Lines.IndexOf(label) + 1];
    }
}
