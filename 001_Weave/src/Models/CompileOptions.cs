namespace Weave.Models;

/// <summary>Compilation options.</summary>
/// <param name="RenderSlides">Display slideshows. When false, all slide markers are removed.</param>
/// <param name="IncludePreviewAnchors">When true, includes extra attributes on links for highlighting in the preview.</param>
/// <param name="InlineImages">When true, includes images and stylesheets within the output rather than as a separate file.</param>
public readonly record struct CompileOptions(
    bool RenderSlides = false
    , bool IncludePreviewAnchors = false
    , bool InlineImages = false)
{}
