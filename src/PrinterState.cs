namespace VB_CPCL.Printer
{
    /// <summary>
    /// State kept beside the native handle. DemPrinter only constructs it, so it has no members.
    /// </summary>
    public class PrinterState
    {
    }
}
