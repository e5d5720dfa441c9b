/*
 * Holds one form row's specification: field path, group, label, unit, kind, numeric range, step
 * and hint, all set by the constructor. ChoiceType is left null unless assigned afterward.
 */
using System;

namespace GaldeRo.Core
{
    /// <summary>
    /// 表单行的类型化规格：每一项标出范围、单位、对运转的影响。
    /// </summary>
    public sealed class FieldSpec
    {
        public string Path;
        public string Group;
        public string Label;
        public string Unit;
        public FieldKind Kind;
        public double Min;
        public double Max;
        public double Step;
        public string Hint;
        public Type ChoiceType;

        public FieldSpec(string path, string group, string label, FieldKind kind,
                         double min, double max, double step, string unit, string hint)
        {
            Path = path; Group = group; Label = label; Kind = kind;
            Min = min; Max = max; Step = step; Unit = unit; Hint = hint;
        }
    }
}
