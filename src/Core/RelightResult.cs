/*
 * Carries a relight verdict: whether ignition is possible, the spool and face-pressure figures
 * behind it, and text explaining why.
 */
namespace GaldeRo.Core
{
    /// <summary>重新点火判定的结果。</summary>
    public struct RelightResult
    {
        public bool CanLight;
        public double WindmillSpool;
        public double Spool;
        public double MinPressureKPa;
        public double FacePressureKPa;
        public bool InSpoolWindow;
        public string Reason;
        public string Note;
    }
}
