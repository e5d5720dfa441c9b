/*
 * Undo stack for simple designs, giving the base UndoStack a fingerprint built from the saved
 * config node and a clone that passes null through.
 */
using System;

namespace GaldeRo.Core
{
    /// <summary>
    /// 简易引擎的撤销栈。接线方式同精细引擎：由构造时传入指纹与 clone 函数；
    /// 指纹走 SimpleDesignPersistence.Save。
    /// </summary>
    public sealed class SimpleUndo : UndoStack<SimpleDesign>
    {
        public SimpleUndo() : base(Fingerprint, Clone) { }

        private static SimpleDesign Clone(SimpleDesign d)
        {
            return d == null ? null : d.Clone();
        }

        /// <summary>
        /// 存盘字节指纹。d==null 退化成空串（与"未命名"等价，不让 null 穿进指纹路径）；
        /// 任何异常返回 null，由栈视作无法判定而整个丢弃本次记录。
        /// </summary>
        public static string Fingerprint(SimpleDesign d)
        {
            // Null maps to the empty string, and any exception while saving maps to null.
            if (d == null) return "";
            try
            {
                var n = new ConfigNode("simple");
                SimpleDesignPersistence.Save(d, n);
                return ConfigFingerprint.Of(n);
            }
            catch (Exception) { return null; }
        }
    }
}
