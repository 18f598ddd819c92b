/*
 * Maps a fixed set of common image MIME types to file extensions through one static lookup.
 */
using EPiServer.Core;
using System;
using System.Collections.Generic;

internal static class MimeTypes
{
    private static readonly Dictionary<string, string> MimeToExtensionMap = new Dictionary<string, string>
    {
        { "image/jpeg", ".jpg" },
        { "image/png", ".png" },
        { "image/gif", ".gif" },
        { "image/bmp", ".bmp" },
        { "image/webp", ".webp" },
        { "image/tiff", ".tiff" },
        { "image/svg+xml", ".svg" },
    };

    public static string GetFileExtension(string mimeType)
    {
        if (string.IsNullOrWhiteSpace(mimeType))
        {
            throw new ArgumentException("MIME type cannot be null or empty.", nameof(mimeType));
        }

        // The type is lowercased first, so "IMAGE/PNG" gives ".png". A type that is not in the
        // table, such as "image/avif", gives an empty string instead of throwing.
        return MimeToExtensionMap.TryGetValue(mimeType.ToLower(), out string? fileExtension) ? fileExtension : string.Empty;
    }

}
