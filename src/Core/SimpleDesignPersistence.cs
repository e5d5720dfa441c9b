/*
 * Converts a SimpleDesign to and from flat key/value entries on a ConfigNode. Save writes every
 * field as text, with numbers at six fixed decimals in invariant culture. Load starts from a
 * freshly constructed design and overwrites only the entries that are present and readable, so
 * missing or malformed keys keep the constructor's values. Both sides must use the same key
 * strings, and Load calls Normalize on the result before returning it.
 */
using System;
using System.Globalization;

namespace GaldeRo.Core
{
    /// <summary>
    /// 把简易设计的参数、引擎种类、名字存进 ConfigNode，读回来还原成同一份设计。
    /// </summary>
    public static class SimpleDesignPersistence
    {
        /// <summary>
        /// Parses with invariant culture so a dot decimal reads the same on every locale. A missing
        /// key or unparseable text returns def, which Load passes as the field's current value.
        /// </summary>
        static double D(ConfigNode n, string key, double def)
        {
            string s = n.GetValue(key);
            if (s == null) return def;
            double v;
            if (!double.TryParse(s, NumberStyles.Float,
                CultureInfo.InvariantCulture, out v)) return def;
            return v;
        }

        static void S(ConfigNode n, string key, double v)
        {
            // Six fixed decimals in invariant culture match what D parses back; a value such as
            // 2.5e-7 is written as 0.000000.
            n.SetValue(key, v.ToString("F6", CultureInfo.InvariantCulture), true);
        }

        public static void Save(SimpleDesign sd, ConfigNode node)
        {
            if (sd == null || node == null) return;
            node.SetValue("name", sd.Name ?? "simple engine", true);
            // A null Tech is saved as the "1970s" level name, which is also the name Load falls
            // back to.
            node.SetValue("tech", sd.Tech != null ? sd.Tech.Name : "1970s", true);
            node.SetValue("kind", sd.Kind.ToString(), true);
            node.SetValue("nozzle", sd.Nozzle.ToString(), true);
            S(node, "diameter", sd.Diameter);
            S(node, "bpr", sd.Bpr);
            S(node, "opr", sd.Opr);
            S(node, "t4", sd.T4);
            S(node, "tExhaust", sd.TExhaust);
            S(node, "abFuelRatio", sd.AbFuelRatio);
            S(node, "designMach", sd.DesignMach);
            S(node, "designAlt", sd.DesignAlt);
            S(node, "fpr", sd.Fpr);
            S(node, "t4Idle", sd.T4Idle);
            S(node, "abThrottle", sd.AbThrottle);
            S(node, "etaOffdesignK", sd.EtaOffdesignK);
            node.SetValue("intakeKind", sd.IntakeKind.ToString(), true);
            S(node, "intakeThroatRatio", sd.IntakeThroatRatio);
            S(node, "intakeBleedFrac", sd.IntakeBleedFrac);
            S(node, "intakeDuctBend", sd.IntakeDuctBendDeg);
        }

        public static SimpleDesign Load(ConfigNode node)
        {
            var sd = new SimpleDesign();
            if (node == null) return sd;

            string name = node.GetValue("name");
            if (!string.IsNullOrEmpty(name)) sd.Name = name;

            string tech = node.GetValue("tech");
            // An unknown tech name falls back to "1970s" just as a missing one does.
            sd.Tech = !string.IsNullOrEmpty(tech)
                ? (TechLevel.Get(tech) ?? TechLevel.Get("1970s"))
                : TechLevel.Get("1970s");

            string kind = node.GetValue("kind");
            // Any value other than exactly "Turbojet", including a missing key, loads as Turbofan.
            sd.Kind = kind == "Turbojet" ? EngineKind.Turbojet : EngineKind.Turbofan;

            string nozzle = node.GetValue("nozzle");
            // Unknown or missing nozzle text loads as Converging.
            if (nozzle == "Variable") sd.Nozzle = NozzleKind.Variable;
            else if (nozzle == "ConvergingDiverging") sd.Nozzle = NozzleKind.ConvergingDiverging;
            else sd.Nozzle = NozzleKind.Converging;

            sd.Diameter = D(node, "diameter", sd.Diameter);
            sd.Bpr = D(node, "bpr", sd.Bpr);
            sd.Opr = D(node, "opr", sd.Opr);
            sd.T4 = D(node, "t4", sd.T4);
            sd.TExhaust = D(node, "tExhaust", sd.TExhaust);
            sd.AbFuelRatio = D(node, "abFuelRatio", sd.AbFuelRatio);
            sd.DesignMach = D(node, "designMach", sd.DesignMach);
            sd.DesignAlt = D(node, "designAlt", sd.DesignAlt);
            sd.Fpr = D(node, "fpr", sd.Fpr);
            sd.T4Idle = D(node, "t4Idle", sd.T4Idle);
            sd.AbThrottle = D(node, "abThrottle", sd.AbThrottle);
            sd.EtaOffdesignK = D(node, "etaOffdesignK", sd.EtaOffdesignK);

            string ik = node.GetValue("intakeKind");
            // A missing key keeps the default intake kind, while text that is not a defined
            // IntakeKind name becomes Axial.
            var read = ik == null
                ? sd.IntakeKind
                : (Enum.IsDefined(typeof(IntakeKind), ik)
                    ? (IntakeKind)Enum.Parse(typeof(IntakeKind), ik, true)
                    : IntakeKind.Axial);
            sd.IntakeKind = read;
            sd.IntakeThroatRatio = D(node, "intakeThroatRatio", sd.IntakeThroatRatio);
            sd.IntakeBleedFrac = D(node, "intakeBleedFrac", sd.IntakeBleedFrac);
            sd.IntakeDuctBendDeg = D(node, "intakeDuctBend", sd.IntakeDuctBendDeg);

            sd.Normalize();
            return sd;
        }
    }
}
