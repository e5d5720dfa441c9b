/*
 * Holds mutable fault state for one engine: damage, surge timing and counts, thrust and fuel scale
 * factors, status text, accumulated stress times and a FaultBook. Reset returns each of these to
 * its starting value but leaves Limits unchanged. FailureLimits carries the thresholds, defaulting
 * to 6 surge events, 20 burn seconds and 25 speed seconds.
 */
namespace GaldeRo.Core
{
    public sealed class DefectRuntime
    {
        public double Damage;
        public double SurgeTimer;
        public double SurgePhase;
        public bool JustBlownOut;
        public void Reset()
        {
            Damage = 0; SurgeTimer = 0; SurgePhase = 0; JustBlownOut = false;
            ThrustScale = 1; FuelScale = 1;
            State = Loc.T("正常", "normal"); Cause = "";
            Surging = false; Failed = false; FailNote = "";
            SurgeEvents = 0; GPeak = 0; BurnSeconds = 0; SpeedSeconds = 0;
            WasSurging = false;
            // A null book is replaced. An existing one is reset in place, so anything holding it
            // keeps the same object.
            if (Book == null) Book = new FaultBook();
            else Book.Reset();
        }
        public double ThrustScale = 1, FuelScale = 1;
        public string State = Loc.T("正常", "normal"), Cause = "", FailNote = "";
        public bool Surging, Failed;
        public FaultBook Book = new FaultBook();
        public int SurgeEvents;
        public double GPeak, BurnSeconds, SpeedSeconds;
        internal bool WasSurging;
        public FailureLimits Limits = FailureLimits.Default;
    }

    public struct FailureLimits
    {
        public int SurgeEvents;
        public double BurnSeconds;
        public double SpeedSeconds;
        public string Basis;
        public static FailureLimits Default => new FailureLimits
        {
            SurgeEvents = 6,
            BurnSeconds = 20,
            SpeedSeconds = 25,
            Basis = Loc.T("缺省门槛", "default threshold")
        };
    }
}
