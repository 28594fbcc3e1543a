/*
 * Records one print job's outcome as a failure flag plus an optional reason.
 */
namespace BrineRex.Support;

/// <summary>
/// Represents information about a print job initiated through the FGL printer interface.
/// </summary>
/// <remarks>Use this class to track the status and outcome of a print operation performed with an FGL printer.
/// If the print job fails, inspect the FailedReason property for additional details about the failure. This information
/// can be used to provide feedback to users or for diagnostics in automated printing workflows.</remarks>
public class PrintJobInfo : IPrintJobInfo
{
    public bool Failed { get; set; }
    /// <summary>
    /// Null unless set; nothing here ties it to Failed.
    /// </summary>
    public string? FailedReason { get; set; }
}
