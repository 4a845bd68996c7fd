/*
 * Compares strings so that runs of digits order by numeric value and other characters order
 * case-insensitively, giving natural file-name order.
 */
using System;
using System.Collections.Generic;

namespace SolnoLix.Services.Sources;

/// <summary>Orden natural para nombres de archivo: "page_2.jpg" va antes de
/// "page_10.jpg". Case-insensitive a nivel ASCII/Unicode simple.</summary>
public sealed class NaturalSortComparer : IComparer<string>
{
    public static readonly NaturalSortComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        // A null string sorts before any non-null one.
        if (x is null) return -1;
        if (y is null) return 1;

        int xi = 0;
        int yi = 0;
        int xLen = x.Length;
        int yLen = y.Length;

        while (xi < xLen && yi < yLen)
        {
            bool xDigit = char.IsDigit(x[xi]);
            bool yDigit = char.IsDigit(y[yi]);

            if (xDigit && yDigit)
            {
                int xStart = xi;
                int yStart = yi;

                while (xi < xLen && x[xi] == '0') xi++;
                while (yi < yLen && y[yi] == '0') yi++;

                int xNumStart = xi;
                int yNumStart = yi;

                while (xi < xLen && char.IsDigit(x[xi])) xi++;
                while (yi < yLen && char.IsDigit(y[yi])) yi++;

                int xNumLen = xi - xNumStart;
                int yNumLen = yi - yNumStart;

                // Digit runs compare by significant length and then digit by digit, so numbers of
                // any length never overflow. For "page_2" against "page_10", the run lengths 1 and
                // 2 decide.
                if (xNumLen != yNumLen)
                    return xNumLen.CompareTo(yNumLen);

                for (int i = 0; i < xNumLen; i++)
                {
                    int c = x[xNumStart + i].CompareTo(y[yNumStart + i]);
                    if (c != 0) return c;
                }

                // Equal values are split by leading zeros. "a01" against "a1" has runs of 2 and 1
                // characters, so "a01" sorts after.
                int trailingDiff = (xi - xStart) - (yi - yStart);
                if (trailingDiff != 0)
                    return trailingDiff.CompareTo(0);
            }
            else
            {
                char xc = char.ToUpperInvariant(x[xi]);
                char yc = char.ToUpperInvariant(y[yi]);
                if (xc != yc) return xc.CompareTo(yc);
                xi++;
                yi++;
            }
        }

        // When one string is a prefix of the other, the one with fewer characters left sorts
        // first.
        return (xLen - xi).CompareTo(yLen - yi);
    }
}
