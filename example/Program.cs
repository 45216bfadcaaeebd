using System;
using VB_CPCL.Printer;

// Prints one label with text, a barcode with its text, a QR code and a box.
// Run: dotnet run --project example -- <model> <port file>
DemPrinter printer = new DemPrinter(args[0]);
Report("PortOpen", printer.PortOpen(args[1]));
Report("AddLabel", printer.AddLabel(0, 400, 1));
Report("AddText", printer.AddText(0, 4, 0, 30, 20, "Hello CPCL"));
Report("AddBarCodeText", printer.AddBarCodeText(1, 7, 0, 5));
Report("AddBarCode", printer.AddBarCode(0, 6, 1, 1, 50, 30, 80, "12345678"));
Report("AddQRCode", printer.AddQRCode(0, 30, 180, 2, 6, 1, "LABEL-0001"));
Report("AddBox", printer.AddBox(10, 10, 560, 390, 2));
Report("Print", printer.Print());
Report("PortClose", printer.PortClose());

void Report(string step, int result)
{
    Console.WriteLine(result == 0 ? $"{step}: 0" : $"{step}: {result} {printer.FormatError(result)}");
}
