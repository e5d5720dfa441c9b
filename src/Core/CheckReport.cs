/*
 * Collects pass, warn and fail findings from design checks and summarises them. Level maps the
 * three status strings to ranks 0 to 2. CheckReport uses that rank to find the worst status and to
 * sort problems first. It reports an overall pass unless some finding is FAIL.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GaldeRo.Core
{
    public static class Level
    {
        public const string Ok = "OK";
        public const string Warn = "WARN";
        public const string Fail = "FAIL";
        /// <summary>
        /// Any string other than FAIL or WARN ranks as OK (0). That includes null and a different
        /// letter case.
        /// </summary>
        public static int Rank(string s)
        {
            if (s == Fail) return 2;
            if (s == Warn) return 1;
            return 0;
        }
    }

    public class Finding
    {
        public string Key;
        public string LevelValue = Level.Ok;
        public string Message = "";
        public double Value;
        public double Limit;
        public string Unit = "";
        public string Part = "";
        public Finding() { }
        public Finding(string key, string lvl, string msg, double value = 0, double limit = 0, string unit = "", string part = "")
        {
            Key = key; LevelValue = lvl; Message = msg; Value = value; Limit = limit; Unit = unit; Part = part;
        }
        /// <summary>
        /// Fraction of the limit left unused: Limit 100 with Value 80 gives 0.2, and with Value 120
        /// gives -0.2. A limit within 1e-12 of zero returns 0 instead of dividing.
        /// </summary>
        public double MarginFrac => Math.Abs(Limit) > 1e-12 ? (Limit - Value) / Limit : 0;
        public string Line() => $"[{LevelValue}] {Message}";
    }

    public class CheckReport
    {
        public List<Finding> Findings = new List<Finding>();
        public void Add(Finding f) => Findings.Add(f);
        public void AddRange(IEnumerable<Finding> fs) => Findings.AddRange(fs);
        /// <summary>
        /// Starts at OK and keeps the highest-ranked level seen. An empty list therefore reports
        /// OK, and a level string that Rank does not know never replaces OK.
        /// </summary>
        public string Worst
        {
            get
            {
                string w = Level.Ok;
                foreach (Finding f in Findings)
                    if (Level.Rank(f.LevelValue) > Level.Rank(w)) w = f.LevelValue;
                return w;
            }
        }
        /// <summary>
        /// WARN findings still count as passing.
        /// </summary>
        public bool Ok => Worst != Level.Fail;
        public List<Finding> Fails => Findings.Where(f => f.LevelValue == Level.Fail).ToList();
        public List<Finding> Warns => Findings.Where(f => f.LevelValue == Level.Warn).ToList();
        public List<string> Lines(bool showOk = true)
        {
            var lines = new List<string>();
            foreach (Finding f in Findings)
                if (showOk || f.LevelValue != Level.Ok) lines.Add(f.Line());
            return lines;
        }
        /// <summary>
        /// FAIL comes first, then WARN, then OK. OrderByDescending is stable, so findings of one
        /// level keep their insertion order.
        /// </summary>
        public List<Finding> Ordered(bool problemsOnly = false)
        {
            IEnumerable<Finding> f = Findings;
            if (problemsOnly) f = f.Where(x => x.LevelValue != Level.Ok);
            return f.OrderByDescending(x => Level.Rank(x.LevelValue)).ToList();
        }
        public int OkCount
        {
            get { int n = 0; foreach (Finding f in Findings) if (f.LevelValue == Level.Ok) n++; return n; }
        }
    }
}
