/*
 * Describes one physics model with a quality grade and text fields, rendered in the current
 * language through Loc.T. Describe gives a single line. DescribeFull gives a name line plus five
 * indented lines: method, assumptions, bounds, source and error.
 */
using System.Text;

namespace GaldeRo.Core
{
    public sealed class ModelEntry
    {
        public string Key = "";
        public string Name = "";
        public ModelGrade Grade = ModelGrade.D;
        public string Equations = "";
        public string Assumptions = "";
        public string Limits = "";
        public string Source = "";
        public string KnownError = "";

        public string GradeName()
        {
            // Every grade other than A, B and C shows the D label.
            switch (Grade)
            {
                case ModelGrade.A: return Loc.T("A 守恒解", "A  conservation exact");
                case ModelGrade.B: return Loc.T("B 经验式", "B  empirical fit");
                case ModelGrade.C: return Loc.T("C 真机标定", "C  calibrated to real engines");
                default: return Loc.T("D 游戏近似", "D  game approximation");
            }
        }

        public string Describe()
        {
            return string.Format(Loc.T("{0}｜{1}｜误差 {2}", "{0}, {1}, error {2}"), Name, GradeName(), KnownError);
        }

        public string DescribeFull()
        {
            StringBuilder sb = new StringBuilder();
            // Full-width parentheses are used in both languages, and the final line has no
            // trailing newline.
            sb.Append(Name).Append("（").Append(GradeName()).Append("）").Append('\n');
            sb.Append(Loc.T("  算法：", "  Method:") + Equations).Append('\n');
            sb.Append(Loc.T("  假设：", "  Assumes:") + Assumptions).Append('\n');
            sb.Append(Loc.T("  边界：", "  Bounds:") + Limits).Append('\n');
            sb.Append(Loc.T("  来源：", "  Source:") + Source).Append('\n');
            sb.Append(Loc.T("  误差：", "  Error:") + KnownError);
            return sb.ToString();
        }
    }
}
