/*
 * Enumerates options for PowerPoint generation: aspect ratio, font style flags, and the severity
 * and source of validation findings.
 */
namespace PowerpointGen;

public enum AspectRatio
{
    Ratio4x3 = 0,
    Ratio16x9 = 1,
}

[Flags]
public enum FontStyle
{
    /// <summary>
    /// Regular is zero, meaning no style flag is set; the other styles combine by bitwise OR.
    /// </summary>
    Regular = 0,
    Bold = 1,
    Italic = 2,
    Underline = 4,
}

public enum ValidationSeverity
{
    Info = 0,
    Warning = 1,
    Error = 2,
}

public enum ValidationSource
{
    OpenXmlSdk = 0,
    Ecma376Xsd = 1,
}
