// Replacement of Xceed Zip for .NET (Xceed.Compression) for this build, with only the members the code calls.
// The values are DotNetZip's, so they hand on by a cast.
namespace Xceed.Compression
{
    public enum CompressionLevel
    {
        Level0 = 0,
        Normal = 6,
        Highest = 9
    }

    public enum CompressionMethod
    {
        Deflated = 8
    }
}
