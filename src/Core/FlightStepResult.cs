/*
 * Bundles one flight step's outputs in a value type, from command and thrust to spool speeds,
 * temperatures and the samples behind them.
 */
namespace GaldeRo.Core
{
    public struct FlightStepResult
    {
        public FlightMode Mode;

        public double Command;

        public double Throttle;

        public double ThrustN;

        public double FuelTps;

        public double Sfc;

        public double MassFlow;

        public double N1;

        public double N2;

        public double N3;

        public double Egt;

        public double T7;

        public double AbFrac;

        public double AbAreaFrac;

        public PerformanceGrid.Sample Sample;

        public WindmillState Windmill;

        public FuelBridge Bridge;

        public double Spool;

        /// <summary>
        /// Running and Coasting are read from Mode alone, so at most one of them is true.
        /// </summary>
        public bool Running
        {
            get { return Mode == FlightMode.Running; }
        }

        public bool Coasting
        {
            get { return Mode == FlightMode.Coasting; }
        }
    }
}
