/*
 * Adds a CMP folder ID and a subfolder flag to a provider option.
 */
namespace AdaptiveImages.CMP;

using AdaptiveImages.Providers;

public class CmpImageProviderOption : ImageProviderOption
{
    public string? FolderId { get; set; } = null;
    public bool IncludeSubfolders { get; set; } = false;
}
