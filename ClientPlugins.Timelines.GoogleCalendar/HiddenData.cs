// Part of the code's hidden data (with HuffmanNode, HuffmanTables, XorSymmetricAlgorithm and the
// string table of ResourceStrings): declared only as far as the build needs. None of it decodes
// anything; every member throws.
using System;

internal static class BinaryData
{
    public static double GetDouble(int key) => throw Hidden();

    internal static Exception Hidden() => new NotSupportedException("The hidden data is not decoded in this build.");
}

internal static class ai
{
    internal static HuffmanTables jf => throw BinaryData.Hidden();
    internal static int[] jg => throw BinaryData.Hidden();
    internal static int[] jj => throw BinaryData.Hidden();
    internal static int[] jk => throw BinaryData.Hidden();

    internal static HuffmanTables jl(am[] literalCodes, am[] distanceCodes) => throw BinaryData.Hidden();
    internal static void jl(int symbol, out int baseLength, out int extraBits) => throw BinaryData.Hidden();
    internal static am[] jl(int[] codeLengths) => throw BinaryData.Hidden();
    internal static void jl(am[] codes) => throw BinaryData.Hidden();
    internal static HuffmanNode ly(am[] codes) => throw BinaryData.Hidden();
}

internal struct am
{
    internal int jx;
}
