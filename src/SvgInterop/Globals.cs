using Svg;

/// <summary>
/// State shared by the interop functions of Module1.
/// </summary>
internal static class Globals
{
	internal static SvgDocX svgDocX;
}
