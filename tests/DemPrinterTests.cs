/*
 * Tests drive DemPrinter through its public calls and compare the text that reached a temporary
 * file used as the port against exact CPCL output. xUnit builds a new instance for each test, so
 * every test gets its own file and printer, and Dispose deletes the file. StartLabel and
 * PrintLabel wrap the required order: open the port, add a label, add elements, print, close, then
 * read the file back.
 */
using System;
using System.IO;
using Xunit;

namespace VB_CPCL.Printer.Tests
{
    /// <summary>
    /// Drives DemPrinter as a caller does and reads back what reached the port, a temporary file.
    /// </summary>
    public class DemPrinterTests : IDisposable
    {
        /// <summary>
        /// The line AddLabel(0, 300, 1) is expected to write, with that call's offset, height and
        /// quantity in it; every expected output starts with it.
        /// </summary>
        private const string Header = "! 0 200 200 300 1\r\n";
        private readonly string port = Path.GetTempFileName();
        private readonly DemPrinter printer = new DemPrinter("RP4");

        public void Dispose()
        {
            File.Delete(port);
        }

        private void StartLabel()
        {
            Assert.Equal(0, printer.PortOpen(port));
            Assert.Equal(0, printer.AddLabel(0, 300, 1));
        }

        /// <summary>
        /// Closes the port before reading, so the file holds everything written before the test
        /// compares it.
        /// </summary>
        private string PrintLabel()
        {
            Assert.Equal(0, printer.Print());
            Assert.Equal(0, printer.PortClose());
            return File.ReadAllText(port);
        }

        [Fact]
        public void CreateMakesHandleAndEmptyModelThrowsLibraryMessage()
        {
            Assert.Equal("RP4", printer.Model);
            Assert.NotEqual(0, printer.printer);
            // An empty model makes the constructor throw, and the message must equal the library's
            // text for code -1 with no trailing NUL characters.
            Exception ex = Assert.Throws<Exception>(() => new DemPrinter(""));
            Assert.Equal(printer.FormatError(-1), ex.Message);
            Assert.DoesNotContain('\0', ex.Message);
        }

        [Fact]
        public void ModelSetterSwitchesOnlyToAnotherModel()
        {
            nint handle = printer.printer;
            // The name is trimmed and compared without case, so this counts as the current model
            // and the handle is kept.
            printer.Model = " rp4 ";
            Assert.Equal(handle, printer.printer);
            Assert.Equal("RP4", printer.Model);
            // A failed switch throws but leaves the existing handle and model in place.
            Assert.Throws<Exception>(() => printer.Model = "");
            Assert.Equal(handle, printer.printer);
            printer.Model = "ZQ520";
            Assert.NotEqual(handle, printer.printer);
            Assert.Equal("ZQ520", printer.Model);
        }

        [Fact]
        public void ChangeModelReturnsResultAndKeepsOldOnFailure()
        {
            nint handle = printer.printer;
            // Unlike the setter, ChangeModel reports failure as a nonzero code instead of
            // throwing.
            Assert.NotEqual(0, printer.ChangeModel(""));
            Assert.Equal(handle, printer.printer);
            Assert.Equal("RP4", printer.Model);
            Assert.Equal(0, printer.ChangeModel("ZQ520"));
            Assert.NotEqual(handle, printer.printer);
            Assert.Equal("ZQ520", printer.Model);
        }

        [Fact]
        public void PortOpensAndCloses()
        {
            // The path runs through a file as if it were a folder, so it cannot exist and opening
            // fails.
            Assert.NotEqual(0, printer.PortOpen(Path.Combine(port, "missing", "port")));
            Assert.Equal(0, printer.PortOpen(port));
            Assert.Equal(0, printer.PortClose());
            // After one open and close, the test expects both a further open and a further close
            // to return -6.
            Assert.Equal(-6, printer.PortOpen(port));
            Assert.Equal(-6, printer.PortClose());
        }

        [Fact]
        public void LabelWithElementsIsPrinted()
        {
            StartLabel();
            Assert.Equal(0, printer.AddText(90, 4, 0, 30, 20, "Hello"));
            Assert.Equal(0, printer.AddBarCodeText(1, 7, 0, 5));
            Assert.Equal(0, printer.AddBarCode(0, 6, 1, 1, 50, 30, 80, "123456"));
            Assert.Equal(0, printer.AddQRCode(0, 30, 180, 2, 6, 3, "QR"));
            Assert.Equal(0, printer.AddPDF417(0, 10, 20, 2, 6, 3, 0, 1, "PDF"));
            Assert.Equal(0, printer.AddBox(10, 10, 560, 290, 2));
            Assert.Equal(0, printer.AddLine(10, 150, 560, 150, 1));
            // The expected text pins the argument mapping: rotation 90 gives TEXT90, and barcode
            // type 6 gives 128.
            Assert.Equal(Header + "TEXT90 4 0 30 20 Hello\r\nBARCODE-TEXT 7 0 5\r\nBARCODE 128 1 1 50 30 80 123456\r\n"
                + "BARCODE QR 30 180 M 2 U 6\r\nHA,QR\r\nENDQR\r\nBARCODE PDF-417 10 20 XD 2 YD 6 C 3 S 1\r\nPDF\r\nENDPDF\r\n"
                + "BOX 10 10 560 290 2\r\nLINE 10 150 560 150 1\r\nPRINT\r\n", PrintLabel());
        }

        [Fact]
        public void LabelRulesRejectBadCalls()
        {
            // Elements need an open label first.
            Assert.NotEqual(0, printer.AddText(0, 4, 0, 30, 20, "no label"));
            Assert.Equal(0, printer.AddLabel(0, 300, 1));
            Assert.Equal(-1, printer.AddText(45, 4, 0, 30, 20, "bad rotation"));
            Assert.Equal(-1, printer.AddBarCode(0, 8, 1, 1, 50, 30, 80, "bad type"));
            // Print fails while no port is open, but the label stays, so it prints later; the
            // rejected calls added nothing to it.
            Assert.NotEqual(0, printer.Print());
            Assert.Equal(0, printer.PortOpen(port));
            Assert.Equal(Header + "PRINT\r\n", PrintLabel());
        }

        [Fact]
        public void SettingsReachTheLabel()
        {
            StartLabel();
            Assert.Equal(0, printer.SetAlign(1));
            Assert.Equal(0, printer.SetFontSize(2, 3));
            Assert.Equal(0, printer.SetTextSpacing(4));
            Assert.Equal(0, printer.SetLeftMargin(5));
            Assert.Equal(0, printer.SetTextBold(1));
            Assert.Equal(0, printer.SetTextUnderline(0));
            Assert.Equal(0, printer.SetDensity(2));
            Assert.Equal(0, printer.SetSpeed(3));
            // Align 1 gives CENTER, and underline 0 gives UNDERLINE OFF.
            Assert.Equal(Header + "CENTER\r\nSETMAG 2 3\r\nSETSP 4\r\nLMARGIN 5\r\nSETBOLD 1\r\nUNDERLINE OFF\r\n"
                + "CONTRAST 2\r\nSPEED 3\r\nPRINT\r\n", PrintLabel());
        }

        [Fact]
        public void ImagesFromPbmFileAndBytes()
        {
            string image = port + ".pbm";
            // A P4 bitmap 12 pixels wide and 2 rows high, where each row takes ceil(12/8) = 2
            // bytes, giving 4 data bytes.
            File.WriteAllBytes(image, new byte[] { (byte)'P', (byte)'4', (byte)'\n', (byte)'1', (byte)'2', (byte)' ', (byte)'2', (byte)'\n', 0xF0, 0x10, 0x0F, 0x80 });
            StartLabel();
            Assert.NotEqual(0, printer.AddImage(0, 0, 0, image + ".missing"));
            Assert.Equal(0, printer.AddImage(0, 5, 6, image));
            Assert.Equal(0, printer.AddImageData(0, 1, 2, 7, 8, new byte[] { 0xAB, 0x01 }));
            // The image is deleted before Print, so AddImage must have read the file when it was
            // called.
            File.Delete(image);
            // EG takes bytes per row and rows, so the PBM gives 2 2 and the raw call gives 1 2,
            // followed by the data in hex.
            Assert.Equal(Header + "EG 2 2 5 6 F0100F80\r\nEG 1 2 7 8 AB01\r\nPRINT\r\n", PrintLabel());
        }

        [Fact]
        public void AbortedLabelDoesNotReachPort()
        {
            StartLabel();
            Assert.Equal(0, printer.AddText(0, 4, 0, 30, 20, "Hello"));
            Assert.Equal(0, printer.Abort());
            Assert.NotEqual(0, printer.Print());
            Assert.Equal(0, printer.PortClose());
            // Abort drops the pending label, so Print fails and nothing is written to the port.
            Assert.Equal("", File.ReadAllText(port));
        }

        [Fact]
        public void FeedControlReachesTheLabel()
        {
            StartLabel();
            Assert.Equal(0, printer.PreFeed(10));
            Assert.Equal(0, printer.PostFeed(20));
            Assert.Equal(0, printer.NextLabelPos());
            Assert.Equal(Header + "PREFEED 10\r\nPOSTFEED 20\r\nFORM\r\nPRINT\r\n", PrintLabel());
        }
    }
}
