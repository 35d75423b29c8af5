/*
 * Segment kinds; V, D and J key a library's gene segment volumes.
 */
using TBKMath;
using CalriVan;
using TBKMath.Statistics;

namespace  ARALib
{
    public enum SegmentType
    {
        V,
        D,
        J,
        Undetermined,
        SubV,
        SubJ,
        SubL
    }
}
