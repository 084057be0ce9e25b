// Part of the code's hidden data (with HuffmanNode, HuffmanTables, XorSymmetricAlgorithm and the
// string table of ResourceStrings): declared only as far as the build needs. None of it decodes
// anything; every member throws.
using System;

internal static class BinaryData
{
    public static double GetDouble(int key) => throw Hidden();

    internal static Exception Hidden() => new NotSupportedException("The hidden data is not decoded in this build.");
}

internal static class HuffmanHelper
{
    internal static HuffmanTables FixedTables => throw BinaryData.Hidden();
    internal static int[] CodeLengthOrder => throw BinaryData.Hidden();
    internal static int[] DistanceBases => throw BinaryData.Hidden();
    internal static int[] DistanceExtraBits => throw BinaryData.Hidden();

    internal static HuffmanTables BuildTables(HuffmanCode[] literalCodes, HuffmanCode[] distanceCodes) => throw BinaryData.Hidden();
    internal static void GetLengthBase(int symbol, out int baseLength, out int extraBits) => throw BinaryData.Hidden();
    internal static HuffmanCode[] CreateCodes(int[] codeLengths) => throw BinaryData.Hidden();
    internal static void AssignCodes(HuffmanCode[] codes) => throw BinaryData.Hidden();
    internal static HuffmanNode BuildTree(HuffmanCode[] codes) => throw BinaryData.Hidden();
}

internal struct HuffmanCode
{
    internal int Length;
}
