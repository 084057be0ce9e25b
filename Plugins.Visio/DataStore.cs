// Part of the code's hidden data: declared only as far as the build needs. It does not decode the
// hidden values.
using System;

internal static class DataStore
{
    public static int GetInt(int key)
    {
        throw new NotSupportedException("The hidden data is not decoded in this build.");
    }
}
