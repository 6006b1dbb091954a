namespace WelveLio.Crypto;

using System;
using System.Collections.Generic;

/// <summary>Lexicographic byte-wise ordering; shorter arrays sort first on a shared prefix.</summary>
internal sealed class ByteArrayComparer : IComparer<byte[]>
{
    public static readonly ByteArrayComparer Instance = new ByteArrayComparer();

    public int Compare(byte[]? x, byte[]? y)
    {
        // Same reference, or both null, compares equal. Null sorts before any array.
        if (x == y)
        {
            return 0;
        }

        if (x == null)
        {
            return -1;
        }

        if (y == null)
        {
            return 1;
        }

        var shared = Math.Min(x.Length, y.Length);
        for (var i = 0; i < shared; i++)
        {
            var diff = x[i].CompareTo(y[i]);
            if (diff != 0)
            {
                return diff;
            }
        }

        // On a shared prefix the shorter array sorts first.
        return x.Length.CompareTo(y.Length);
    }
}
