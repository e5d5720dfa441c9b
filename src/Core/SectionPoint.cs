/*
 * A mutable point on a section with coordinates U and W; Clone returns a separate copy.
 */
using UnityEngine;
using GaldeRo.Core;

namespace GaldeRo.Core
{
    // 截面上的一个点：两个坐标 U、W。
    public sealed class SectionPoint
    {
        public double U;
        public double W;
        /// <summary>
        /// Chains to the two-argument constructor, so a default point is (0, 0).
        /// </summary>
        public SectionPoint() : this(0, 0) { }
        public SectionPoint(double u, double w) { U = u; W = w; }
        public SectionPoint Clone() { return new SectionPoint(U, W); }
    }
}
