// Part of the code's hidden strings: declared only as far as the build needs. It does not decode
// the hidden resource stream, so ResourceStrings cannot be read here.
using System;
using System.IO;

internal static class StreamHelper
{
    public static Stream Unwrap(Stream stream)
    {
        throw new NotSupportedException("The hidden string table is not decoded in this build.");
    }
}
