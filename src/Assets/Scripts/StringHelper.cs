/*
 * Collapses each run of spaces into one space, so "a   b" becomes "a b"; tabs and other whitespace
 * pass through, and null yields an empty string.
 */
using System.Linq;
using System.Text;
using UnityEngine;

public static class StringHelper
{
    public static string FilterWhiteSpaces(string input)
    {
        if (input == null)
        {
            return string.Empty;
        }

        StringBuilder stringBuilder = new StringBuilder(input.Length);
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];

            if (i == 0 || (c != ' ' || ((c == ' ') && input[i - 1] != ' ')))
            {
                stringBuilder.Append(c);
            }
        }

        return stringBuilder.ToString();
    }
}
