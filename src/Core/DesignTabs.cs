/*
 * Supplies the designer's tab indexes and localized tab names, a generic undo stack, and that
 * stack's EngineDesignData form. UndoStack keeps a clone of the last known state and its
 * fingerprint; Bind compares a fresh fingerprint with the stored one and, on a change, pushes the
 * previous clone newest-first, capped at Depth. DesignUndo fingerprints a design by saving it into
 * a ConfigNode and flattening that node with ConfigFingerprint. WizardUndo is a separate static
 * DesignUndo that is only used through Push and Pop.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GaldeRo.Core
{
    // 页签名单的单一事实源。
    public static class DesignTabs
    {
        /// <summary>
        /// These constants are indexes into Names and must follow the same order: General is
        /// Names[0] and Cutaway is Names[8].
        /// </summary>
        public const int General = 0, Fan = 1, Compressor = 2, Turbine = 3, Burner = 4, Afterburner = 5, Readout = 6, Grid = 7, Cutaway = 8;
        /// <summary>
        /// The array is rebuilt whenever Loc.Current differs from the language it was built in.
        /// Between language changes the same array instance is returned.
        /// </summary>
        static string[] _names; static Lang _namesLang;
        public static string[] Names
        {
            // 语言切换后重建页签名
            get { if (_names == null || _namesLang != Loc.Current) { _names = new string[] { Loc.T("总体","General"), Loc.T("风扇","Fan"), Loc.T("压气机","Compressor"), Loc.T("涡轮","Turbine"), Loc.T("燃烧室","Burner"), Loc.T("加力","Afterburner"), Loc.T("读数","Readout"), Loc.T("性能网格","Performance grid"), Loc.T("剖视","Cutaway") }; _namesLang = Loc.Current; } return _names; }
        }
    }

    // 撤销栈
    public class UndoStack<T> where T : class
    {
        public const int Depth = 20;
        /// <summary>
        /// _known is a clone of the last accepted state and _sig is its fingerprint. A null _sig
        /// means there is no baseline yet.
        /// </summary>
        T _known;
        string _sig;
        /// <summary>
        /// Index 0 is the most recent step: inserts go at the front and trimming drops entries from
        /// the end.
        /// </summary>
        readonly List<T> _stack = new List<T>();
        readonly Func<T, string> _fingerprint;
        readonly Func<T, T> _clone;

        public UndoStack(Func<T, string> fingerprint, Func<T, T> clone)
        {
            if (fingerprint == null) throw new ArgumentNullException("fingerprint");
            if (clone == null) throw new ArgumentNullException("clone");
            _fingerprint = fingerprint; _clone = clone;
        }

        public int Count { get { return _stack.Count; } }
        public bool Has { get { return _stack.Count > 0; } }

        /// <summary>显式基线：清空栈并以现况为起点。</summary>
        public void Reset(T now)
        {
            _stack.Clear();
            // now may be null and the fingerprint delegate is still called with it. DesignUndo's
            // fingerprint returns an empty string for null, and that counts as a baseline.
            _known = now == null ? default(T) : _clone(now);
            _sig = _fingerprint(now);
        }

        /// <summary>
        /// 外部变了就记一步。返回是否真的记了。
        /// 还没有基线时只建基线，不记步。
        /// </summary>
        public bool Bind(T now)
        {
            if (now == null) return false;
            string sig = _fingerprint(now);
            // With no baseline (after construction, after Clear, or after a null fingerprint),
            // Bind only takes one and returns false.
            if (_sig == null) { _known = _clone(now); _sig = sig; return false; }
            if (String.Equals(sig, _sig, StringComparison.Ordinal)) return false;

            // 先压入改动前的状态（旧 _known），再采纳新状态。
            _stack.Insert(0, _known != null ? _clone(_known) : _clone(now));
            while (_stack.Count > Depth) _stack.RemoveAt(_stack.Count - 1);
            // The new clone becomes the state the next Bind compares against. The trim above keeps
            // at most Depth (20) entries, so a 21st recorded change drops the oldest.
            _known = _clone(now); _sig = sig;
            return true;
        }

        /// <summary>不经指纹比较直接记一步（状态由调用方给出）。</summary>
        public void Push(T before)
        {
            // Push neither compares fingerprints nor moves the baseline, so a later Bind still
            // compares against the old _known.
            _stack.Insert(0, _clone(before));
            while (_stack.Count > Depth) _stack.RemoveAt(_stack.Count - 1);
        }

        public T Pop()
        {
            // An empty stack returns default (null) and leaves the baseline unchanged.
            if (_stack.Count == 0) return default(T);
            T t = _stack[0]; _stack.RemoveAt(0);
            var b = t == null ? default(T) : _clone(t);
            // The popped state becomes the new baseline, so once the caller puts it back, the next
            // Bind sees a matching fingerprint and does not record the undo itself as a change.
            _known = b == null ? default(T) : _clone(b); _sig = _fingerprint(b);
            return b;
        }

        /// <summary>
        /// After Clear, the next Bind takes a fresh baseline instead of recording a step.
        /// </summary>
        public void Clear() { _stack.Clear(); _known = default(T); _sig = null; }
        public string Describe()
        {
            // With three entries in English this reads: Undo (3 step(s) left).
            return Has ? String.Format(Loc.T("撤销（还能退 {0} 步）","Undo ({0} step(s) left)"), Count) : Loc.T("撤销（没有可退的）", "Undo (nothing to undo)");
        }
        
    }

    /// <summary>向导装上初稿之前的设计，供向导窗口的撤销按钮退回。</summary>
    public static class WizardUndo
    {
        /// <summary>
        /// This is its own stack, independent of any designer DesignUndo instance. Because only
        /// Push and Pop are used, it holds exactly the states handed to Push.
        /// </summary>
        static readonly DesignUndo _stack = new DesignUndo();
        public static bool Has { get { return _stack.Has; } }
        public static string Describe() { return _stack.Describe(); }
        public static void Push(EngineDesignData before) { _stack.Push(before); }
        public static EngineDesignData Pop() { return _stack.Pop(); }
    }

    /// <summary>把 ConfigNode 确定性地序列化成指纹。</summary>
    internal static class ConfigFingerprint
    {
        public static string Of(ConfigNode n)
        {
            // A null node gives an empty string, while an exception while dumping gives null. Bind
            // treats the two differently, since only null means no baseline.
            if (n == null) return "";
            // 每个值发 name=value; ，每个节点发 [name] 并递归子节点，结构保留。
            try
            {
                var sb = new System.Text.StringBuilder(1024);
                Dump(n, sb);
                return sb.ToString();
            }
            catch (Exception) { return null; }
        }

        static void Dump(ConfigNode n, System.Text.StringBuilder sb)
        {
            // Writes [name], then name=value; for each value, then recurses into each child node,
            // all in the node's own order without sorting. A node design holding a=1 and one child
            // fan holding d=2 yields [design]a=1;[fan]d=2;.
            sb.Append('[').Append(n.name).Append(']');
            foreach (ConfigNode.Value v in n.values) sb.Append(v.name).Append('=').Append(v.value).Append(';');
            foreach (object c in n.nodes) Dump((ConfigNode)c, sb);
        }
    }

    /// <summary>设计器撤销栈的实例。
    /// 指纹来自序列化后的存档节点，避免维护第二份字段白名单，
    /// 以免落后于 Save 的真实形状。</summary>
    public sealed class DesignUndo : UndoStack<EngineDesignData>
    {
        public DesignUndo() : base(Fingerprint, Clone) { }
        /// <summary>
        /// A null design clones to null, which Reset then stores as an empty baseline.
        /// </summary>
        static EngineDesignData Clone(EngineDesignData d) { return d == null ? null : d.Clone(); }
        // 走 Save：字段增减时指纹自动跟上。
        public static string Fingerprint(EngineDesignData d)
        {
            // A null design fingerprints as an empty string. An exception from Save or from the
            // dump gives null.
            if (d == null) return "";
            try
            {
                var n = new ConfigNode("design");
                // Going through Save means the fingerprint covers exactly what Save writes, so a
                // change to a field Save does not write is never recorded.
                d.Save(n);
                return ConfigFingerprint.Of(n);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
