/*
 * Read-only static version numbers and a version suffix string, held as public fields.
 */
using System.Reflection;

[Obfuscation(Exclude = true)]
public class globals
{
    public static readonly int VERSION_NUM = 27;
    public static readonly int VERSION_NUM_EXTRA = 49;
    public static readonly string VERSION_POSTFIX = " TestVersion 29";
    public static readonly int MCPDVer = 3;
}
