/*
 * A flat, string-keyed view of a solve's numbers, with per-shaft speed percentages, messages and
 * stage rows.
 */
using System.Collections.Generic;

namespace GaldeRo.Core
{
    public class ResultView
    {
        public Dictionary<string, double> Num = new Dictionary<string, double>();
        public Dictionary<int, double> Npct = new Dictionary<int, double>();
        public List<string> Errors = new List<string>();
        public List<string> Warnings = new List<string>();
        public List<StageRow> Stages = new List<StageRow>();
        public bool Ok = true;
        public bool HasTurbineSplit;
        public int FanShaft;
        /// <summary>
        /// A missing key reads as 0, the same as a stored zero.
        /// </summary>
        public double Get(string k) => Num.TryGetValue(k, out double v) ? v : 0;
        public void Set(string k, double v) => Num[k] = v;
    }

    public class StageRow
    {
        public string Part;
        public int Index;
        public double Pi, TIn, TOut, PIn, MassFlow;
    }
}
