/*
 * When a pending auto-flight flag is set and the autotest marker file exists, the Space Center
 * scene waits twenty frames and then launches the test craft from the VAB folder onto the launch
 * pad, logging each step to selftest.log.
 */
using System;

namespace GaldeRo.Diagnostics
{
    // 自动台架：有待办且标记文件存在时，航天中心场景直接用测试飞船起飞
    [KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
    public class GaldeRoAutoLaunch : UnityEngine.MonoBehaviour
    {
        private static string TracePath
        {
            get { return System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData/GaldeRo/selftest.log"); }
        }
        private static void Log(string s)
        {
            // Every exception from the write is swallowed, so a failed log line cannot stop the
            // launch coroutine.
            try { System.IO.File.AppendAllText(TracePath, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s + "\r\n"); }
            catch { }
        }

        private System.Collections.IEnumerator Start()
        {
            if (!GaldeRoSelfTest.AutoFlightPending) yield break;
            // The flag is cleared before the marker check, so a pending request is used up even
            // when the marker is missing and no launch follows.
            GaldeRoSelfTest.AutoFlightPending = false;
            if (!System.IO.File.Exists(System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData/GaldeRo/autotest.marker"))) yield break;
            for (int i = 0; i < 20; i++) yield return null;
            string craft = System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "Ships/VAB/GaldeRoTest.craft");
            Log("自动台架（航天中心）：准备起飞 " + craft);
            try
            {
                FlightDriver.StartWithNewLaunch(craft, "Squad/Flags/Default", "LaunchPad", null);
                Log("自动台架（航天中心）：StartWithNewLaunch 已调用");
            }
            catch (Exception ex) { Log("自动台架（航天中心）异常: " + ex); }
        }
    }
}
