namespace GaldeRo.FX
{
    /// <summary>喷焰外观的归类。</summary>
    public enum PlumeClass
    {
        /// <summary>
        /// The implicit values run from 0 to 8 in listed order. Inserting a member renumbers every
        /// member after it.
        /// </summary>
        DryLow,            // 干射流 / 低功率喷焰
        DryHigh,           // 干射流 / 大功率喷焰
        DryOld,            // 干射流 / 老化喷焰
        WetJetWarm,        // 湿射流 / 暖喷焰
        WetJetMid,         // 湿射流 / 中喷焰
        WetJetHot,         // 湿射流 / 热喷焰
        WetFanWarm,        // 湿风扇 / 暖喷焰
        WetFanMid,         // 湿风扇 / 中喷焰
        WetFanHot,         // 湿风扇 / 热喷焰
    }
}
