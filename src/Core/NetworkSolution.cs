/*
 * Holds the result of a network solve: gas states keyed by station number and component results
 * keyed by part name, plus warnings and the overall cycle result. Lookup helpers return null or a
 * fallback value on a miss instead of throwing. DescribeStations prints the station table as text.
 */
using System;
using System.Collections.Generic;

namespace GaldeRo.Core
{
    /// <summary>
    /// The output of a gas-network solve: every registered station's gas state plus the
    /// per-component solve results.
    /// </summary>
    public sealed class NetworkSolution
    {
        public GasPathTemplate Path;
        public IntakeSolution Intake;
        public List<PortLink> Ports;
        public CompressorChart Chart;
        public Dictionary<int, GasState> StationTable = new Dictionary<int, GasState>();
        public Dictionary<string, ComponentResult> Parts = new Dictionary<string, ComponentResult>();
        public List<string> Warnings = new List<string>();
        public CycleResult Result = new CycleResult();
        public bool Complete;

        /// <summary>
        /// Null or empty warning text is dropped.
        /// </summary>
        public void Warn(string text) { if (!string.IsNullOrEmpty(text)) Warnings.Add(text); }
        public GasState Station(int id) => StationTable.TryGetValue(id, out var g) ? g : null;
        /// <summary>
        /// The part name is upper-cased before lookup, so a hit needs Parts keys stored in upper
        /// case. A null name throws.
        /// </summary>
        public ComponentResult Of(string part) => Parts.TryGetValue(part.ToUpperInvariant(), out var r) ? r : null;
        /// <summary>
        /// Gives the fallback when either the part or the key is missing.
        /// </summary>
        public double Value(string part, string key, double fallback = 0)
        { var r = Of(part); return r != null ? r.Get(key, fallback) : fallback; }

        public string DescribeStations()
        {
            var b = new System.Text.StringBuilder();
            // The keys are sorted so rows come out in station-number order; a Dictionary does not
            // promise any key order.
            var ids = new List<int>(StationTable.Keys); ids.Sort();
            foreach (int id in ids)
            {
                var g = StationTable[id];
                // Each row has a 10-wide left-aligned label, then Pt with no decimals, Tt with one
                // and mass flow with two.
                b.AppendLine($"{Stations.Label(id),-10} Pt={g.TotalPressure,10:F0}Pa Tt={g.TotalTemperature,7:F1}K mdot={g.MassFlow,7:F2}kg/s");
            }
            return b.ToString();
        }
    }
}
