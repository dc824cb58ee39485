/// <summary>
/// Children in InnerBlocks serialize after InnerHtml, between this block's delimiters; null Attrs
/// omits the JSON entirely.
/// </summary>
public sealed record WpBlock(
    string Name,  // e.g., "core/paragraph"
    object? Attrs = null,  // optional JSON attrs (image size, ids, etc.)
    string? InnerHtml = null,  // concrete HTML for the block body
    List<WpBlock>? InnerBlocks = null  // for nesting
);

public sealed record AssetRequest(
    string LocalPathOrUri,
    AssetKind Kind,
    string? AltText = null,
    string? Title = null
);

public sealed record AssetUploadResult(
    string LocalPathOrUri,
    int MediaId,
    string SourceUrl,
    string? MimeType = null
);

public sealed record GutenbergRenderResult(
    List<WpBlock> Blocks,
    List<AssetRequest> Assets
);
