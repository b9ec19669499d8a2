namespace Interop.Structs;

/// <summary>One dimension of a SAFEARRAY or ARRAYDESC (SAFEARRAYBOUND): its element count and lower bound.</summary>
internal struct ArrayElement
{
    internal uint Count;

    internal int LowerBound;
}
