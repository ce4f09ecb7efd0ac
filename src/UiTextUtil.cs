/*
 * Turns literal backslash-n and backslash-t into real newlines and tabs and removes backslash-r;
 * null gives empty.
 */
using System;

public static class UiTextUtil
{
    public static string Format(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return raw ?? "";

        return raw
            .Replace("\\n", "\n")
            .Replace("\\t", "\t")
            .Replace("\\r", "");
    }
}
