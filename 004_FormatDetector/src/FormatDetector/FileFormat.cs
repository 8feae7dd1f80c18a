/*
 * Result values the tool prints by name; Undetectable is the zero default.
 */
namespace FormatDetector;

public enum FileFormat
{
    Undetectable = 0,
    CfbUnspecified = 1,
    CfbProtected = 2,
    CfbMsg = 3,
    CfbExcel = 4,
    CfbPowerPoint = 5,
    CfbWord = 6,
    CfbVisio = 7,
    Rpmsg = 8,
}
