namespace GaldeRo.FX
{
    /// <summary>喷焰外观的归类。</summary>
    public enum PlumeClass
    {
        /// <summary>
        /// The implicit values run from 0 to 8 in listed order. Inserting a member renumbers every
        /// member after it.
        /// </summary>
        DryLow,            // 干射流 / 低涵道比喷焰（也给 1958 年以后的涡喷）
        DryHigh,           // 干射流 / 高涵道比喷焰（涵道比 > 2.5）
        DryOld,            // 干射流 / 老式涡喷喷焰（年代 ≤ 1958）
        WetJetWarm,        // 湿射流 / 暖喷焰
        WetJetMid,         // 湿射流 / 中喷焰
        WetJetHot,         // 湿射流 / 热喷焰
        WetFanWarm,        // 湿风扇 / 暖喷焰
        WetFanMid,         // 湿风扇 / 中喷焰
        WetFanHot,         // 湿风扇 / 热喷焰
    }
}
