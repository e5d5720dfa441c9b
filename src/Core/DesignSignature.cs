/*
 * Turns any object into a deterministic text signature by recursing through its public instance
 * fields. Scalars print as type name and value, sequences as bracketed item lists, and other
 * objects as braced field lists sorted by name. One HashSet shared across the whole call stops
 * reference loops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace GaldeRo.Core
{
    // 设计的**内存签名**。
    //
    // 把对象的公有实例字段递归展开成确定性字符串：
    //   · 标量带类型名，免得整数和枚举撞上
    //   · 浮点按 "R" 与不变文化输出，往返无损
    //   · 引用类型防环
    //   · 字段按名字排序，不依赖反射返回的次序

    public static class DesignSignature
    {
        /// <summary>把一个值完整展开成字符串。</summary>
        public static string Of(object obj)
        {
            var sb = new StringBuilder(256);
            // Each call gets a fresh seen set, so separate calls never affect each other.
            Walk(obj, sb, new HashSet<object>());
            return sb.ToString();
        }

        static void Walk(object o, StringBuilder sb, HashSet<object> seen)
        {
            if (o == null) { sb.Append("null;"); return; }
            var t = o.GetType();

            // Strings must be caught here, before the IEnumerable branch, or a string would be
            // spelled out as a list of chars. An int prints as Int32=3; and an enum prints its
            // member name through Convert.ToString.
            if (o is string || t.IsEnum || t.IsPrimitive)
            {
                sb.Append(t.Name).Append('=');     // 带类型，免得整数和枚举撞上
                if (o is double) sb.Append(((double)o).ToString("R", CultureInfo.InvariantCulture));
                else if (o is float) sb.Append(((float)o).ToString("R", CultureInfo.InvariantCulture));
                else sb.Append(Convert.ToString(o, CultureInfo.InvariantCulture));
                sb.Append(';');
                return;
            }

            // 反射环防护
            if (!t.IsValueType)
            {
                // seen is never emptied during one call, so any reference object reached a second
                // time prints cycle; even when there is no real loop.
                if (seen.Contains(o)) { sb.Append("cycle;"); return; }
                seen.Add(o);
            }

            var items = o as System.Collections.IEnumerable;
            if (items != null)
            {
                sb.Append(t.Name).Append('[');
                foreach (var item in items) Walk(item, sb, seen);
                sb.Append(']');
                return;
            }

            sb.Append(t.Name).Append('{');
            var fs = t.GetFields(BindingFlags.Public | BindingFlags.Instance);
            // 按字段名排序——GetFields 的次序在不同运行时不是合同。
            Array.Sort(fs, (a, b) => string.CompareOrdinal(a.Name, b.Name));
            foreach (var f in fs)
            {
                sb.Append(f.Name).Append(':');
                Walk(f.GetValue(o), sb, seen);
            }
            sb.Append('}');
        }
    }
}
