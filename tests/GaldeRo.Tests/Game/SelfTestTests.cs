/*
 * Loads the main menu in a copied game folder and pumps up to 2000 frames, rereading the self-test
 * log each frame until its end line appears. The copy is deleted before the assertions run, and
 * the log must contain no match for the second pattern.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace GaldeRo.Tests
{
    [Collection("Game")]
    public class SelfTestTests
    {
        [Fact]
        public void MainMenuSelfTestRunsToItsEndLine()
        {
            string root = Ui.CopyRoot("GameData");
            KSPUtil.ApplicationRootPath = root;
            string log = root + "GameData/GaldeRo/selftest.log", text = "";
            HighLogic.LoadScene(GameScenes.MAINMENU);
            // The end line itself: the header also names "==== 自检结束 ====" in its text.
            const string end = "  ==== 自检结束 ====\r\n";
            for (int f = 0; f < 2000 && !text.Contains(end); f++)
            {
                EngineLoop.Frame();
                if (File.Exists(log)) text = File.ReadAllText(log);
            }
            Directory.Delete(root, true);
            Assert.Contains(end, text);
            Assert.DoesNotMatch("异常[:：]|抛", text);
        }
    }
}
