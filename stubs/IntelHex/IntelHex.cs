// Stand-in for the IntelHex library, which no package registry serves. Hex.cs only declares a
// field of this type and does its own HEX parsing, so the class is empty.
namespace IntelHexNS
{
    public class IntelHex
    {
    }
}
