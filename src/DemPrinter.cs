/*
 * Wraps the native CPCL printer library in CPCL_SDK.dll behind an object that owns one native
 * printer handle at a time. The constructor, ChangeModel and the Model setter create that handle
 * from a model name, and PortOpen connects it using a port setting string. Every other public
 * method passes its arguments, together with the handle, to the matching native export and returns
 * the integer status unchanged. PortClose closes the port and destroys the handle, and PortOpen
 * then refuses to run until ChangeModel or the Model setter creates a new handle. FormatError
 * turns native status codes into text, and both throwing paths use it for their exception
 * messages.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace VB_CPCL.Printer
{
    /// <summary>
    /// All mutable state is the handle in printer plus modelname, and both change together only
    /// after a native create call succeeds.
    /// </summary>
    public class DemPrinter
    {
        /// <summary>
        /// Every DllImport below names this constant, so the library file name is set in one place.
        /// </summary>
        public const string HPRTDIR = "CPCL_SDK.dll";
        /// <summary>
        /// Every import uses ANSI marshaling, so model names, text, barcode data and image paths
        /// reach the native side as narrow strings, not UTF-16.
        /// </summary>
        public const CharSet charSet = CharSet.Ansi;

        /// <summary>
        /// Native handle owned by this instance. It is replaced by ChangeModel and the Model setter,
        /// and destroyed and reset to zero by PortClose.
        /// </summary>
        public nint printer;

        /// <summary>
        /// This is the language id passed to the native FormatError. Nothing in the class assigns
        /// it, so messages are always requested with id 0.
        /// </summary>
        private int langid = 0;
        /// <summary>
        /// A native create result counts as success only when it equals this value; any other value
        /// is treated as failure.
        /// </summary>
        private int E_SUCCESS = 0;
        private int E_INVALID_PARAMETER = -1;

        private PrinterState state = new PrinterState();

        /// <summary>
        /// This holds the name of the model behind the current handle. It is written only after a
        /// successful create, so a failed change leaves it matching the live handle.
        /// </summary>
        private string modelname = "";

        [DllImport(HPRTDIR, EntryPoint = "FormatError", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int FormatError(int error_no, int langid, byte[] buf, int pos, int bufSize);

        /// <summary>
        /// The handle variable is passed by reference, and the callers adopt it as the handle only
        /// when the returned status equals E_SUCCESS.
        /// </summary>
        [DllImport(HPRTDIR, EntryPoint = "PrinterCreator", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int PrinterCreator(ref nint printer, string model);

        [DllImport(HPRTDIR, EntryPoint = "PrinterCreatorS", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern Point PrinterCreatorS(string model);

        [DllImport(HPRTDIR, EntryPoint = "PrinterDestroy", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int PrinterDestroy(nint printer);

        [DllImport(HPRTDIR, EntryPoint = "PortOpen", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int PortOpen(nint printer, string portSetting);

        [DllImport(HPRTDIR, EntryPoint = "PortClose", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int PortClose(nint printer);

        [DllImport(HPRTDIR, EntryPoint = "DirectIO", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int DirectIO(nint printer, byte[] writeData, int writenum, byte[] readData, int readNum, ref int readedNum);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_AddLabel", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_AddLabel(nint printer, int offset, int height, int qty);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_SetAlign", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_SetAlign(nint printer, int align);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_AddText", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_AddText(nint printer, int rotate, int fontType, int fontSize, int xPos, int yPos, string data);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_AddBarCode", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_AddBarCode(nint printer, int rotate, int type, int width, int ratio, int height, int xpos, int ypos, string data);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_AddBarCodeText", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_AddBarCodeText(nint printer, int enable, int fontType, int fontSize, int offset);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_AddQRCode", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_AddQRCode(nint printer, int rotate, int xpos, int ypos, int model, int unitwidth, int ecclevel, string data);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_AddPDF417", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_AddPDF417(nint printer, int rotate, int xpos, int ypos, int xdots, int ydots, int columns, int rows, int ecclevel, string data);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_AddBox", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_AddBox(nint printer, int x_pos, int y_pos, int xend, int yend, int thickness);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_AddLine", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_AddLine(nint printer, int x_pos, int y_pos, int xend, int yend, int thickness);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_AddImage", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_AddImage(nint printer, int rotate, int xpos, int ypos, string imagepath);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_AddImageData", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_AddImageData(nint printer, int rotate, int widthBytes, int height, int xpos, int ypos, byte[] data);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_SetFontSize", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_SetFontSize(nint printer, int width, int height);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_SetDensity", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_SetDensity(nint printer, int density);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_SetSpeed", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_SetSpeed(nint printer, int speed);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_SetTextSpacing", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_SetTextSpacing(nint printer, int spacing);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_SetLeftMargin", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_SetLeftMargin(nint printer, int margin);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_SetTextBold", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_SetTextBold(nint printer, int bold);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_SetTextUnderline", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_SetTextUnderline(nint printer, int udnderline);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_Abort", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_Abort(nint printer);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_Print", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_Print(nint printer);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_NextLabelPos", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_NextLabelPos(nint printer);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_PreFeed", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_PreFeed(nint printer, int distance);

        [DllImport(HPRTDIR, EntryPoint = "CPCL_PostFeed", CharSet = charSet, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CPCL_PostFeed(nint printer, int distance);

        /// <summary>
        /// The handle is created immediately, so a model the library rejects makes construction
        /// throw and never yields an object.
        /// </summary>
        public DemPrinter(string model)
        {
            // The constructor starts from a zero handle, so the by-reference create call never
            // receives a stale value.
            printer = IntPtr.Zero;
            int result = PrinterCreator(ref printer, model);
            if (E_SUCCESS != result)
            {
                // The message is formatted before the handle is cleared. This order is harmless
                // because FormatError never uses the handle.
                string strError = FormatError(result);
                printer = IntPtr.Zero;
                throw new Exception(strError);
            }
            modelname = model;
        }

        public string FormatError(int error_no)
        {
            byte[] buf = new byte[512 + 1];
            // The native side is offered 512 of the 513 bytes. If it writes nothing, the first
            // byte is the terminator, IndexOf returns 0, and the result is an empty string.
            FormatError(error_no, langid, buf, 0, 512);
            // Decodes the message up to its terminating NUL; the spare byte is always zero, so one
            // is found.
            return Encoding.Default.GetString(buf, 0, Array.IndexOf(buf, (byte)0));
        }

        /// <summary>
        /// Changing the model recreates the native handle. An unchanged model is a no-op; a model
        /// the library rejects throws like the constructor.
        /// </summary>
        public string Model
        {
            get
            {
                return modelname;
            }
            set
            {
                // Models are compared case-insensitively and ignoring surrounding whitespace, so
                // setting " abc" over "ABC" leaves the current handle untouched.
                // A failure keeps the old model and throws with the library's formatted message.
                if (string.CompareOrdinal(value.ToUpper().Trim(), modelname.ToUpper().Trim()) != 0)
                {
                    // ChangeModel receives the value exactly as given, untrimmed, so the stored
                    // name keeps its original casing and spacing even though the comparison above
                    // ignores them.
                    int iRet = ChangeModel(value);
                    if (E_SUCCESS != iRet)
                    {
                        throw new Exception(FormatError(iRet));
                    }
                }
            }
        }

        /// <summary>
        /// Recreates the native handle for the given model and returns the native result.
        /// </summary>
        public int ChangeModel(string modelName)
        {
            // The new handle starts at zero in its own variable, so the live handle stays
            // untouched while the create call runs.
            nint newPrinter = IntPtr.Zero;
            // The new handle is created before the old one is destroyed, so if creation
            // fails the wrapper keeps its previous handle and model name.
            int iRet = PrinterCreator(ref newPrinter, modelName);
            if (E_SUCCESS == iRet)
            {
                // Only PrinterDestroy is called on the old handle. Its result is not reported,
                // because the method returns only the create status.
                PrinterDestroy(printer);
                printer = newPrinter;
                modelname = modelName;
            }
            return iRet;
        }

        /// <summary>
        /// This returns the native status, or -6 without calling the library when the handle is
        /// zero, as it is after PortClose.
        /// </summary>
        public int PortOpen(string uri)
        {
            if (printer != IntPtr.Zero)
            {
                // The uri string goes to the native side unchanged as its port setting. No parsing
                // or validation happens in managed code.
                return PortOpen(printer, uri);
            }
            else
            {
                return -6;
            }
        }

        /// <summary>
        /// This ends the handle's lifetime, not just the connection: the port is closed, then the
        /// handle is destroyed. Only the destroy result is returned, and the close result is
        /// discarded.
        /// </summary>
        public int PortClose()
        {
            // Closing must come first because it needs the handle, which PrinterDestroy
            // invalidates.
            PortClose(printer);
            // The destroyed handle is reset to zero, so PortOpen's zero check blocks a reopen.
            int iRet = PrinterDestroy(printer);
            printer = IntPtr.Zero;
            return iRet;
        }

        public int AddLabel(int offset, int height, int qty)
        {
            // Like every forwarding method that follows, this passes the handle as stored, without
            // the zero check that PortOpen makes, and returns the native status as is. A nonzero
            // status can be turned into text with FormatError.
            return CPCL_AddLabel(printer, offset, height, qty);
        }

        public int SetAlign(int align)
        {
            return CPCL_SetAlign(printer, align);
        }

        public int AddText(int rotate, int fontType, int fontSize, int xPos, int yPos, string data)
        {
            return CPCL_AddText(printer, rotate, fontType, fontSize, xPos, yPos, data);
        }

        public int AddBarCode(int rotate, int type, int width, int ratio, int height, int xpos, int ypos, string data)
        {
            // All eight layout values and the data string are forwarded unchanged. No range or
            // null check happens in managed code, so any validation is up to the library.
            return CPCL_AddBarCode(printer, rotate, type, width, ratio, height, xpos, ypos, data);
        }

        public int AddBarCodeText(int enable, int fontType, int fontSize, int offset)
        {
            return CPCL_AddBarCodeText(printer, enable, fontType, fontSize, offset);
        }

        public int AddQRCode(int rotate, int xpos, int ypos, int model, int unitwidth, int ecclevel, string data)
        {
            // The model, unitwidth and ecclevel values are passed through as plain integers. Their
            // meaning and valid ranges are defined only by the native library.
            return CPCL_AddQRCode(printer, rotate, xpos, ypos, model, unitwidth, ecclevel, data);
        }

        public int AddPDF417(int rotate, int xpos, int ypos, int xdots, int ydots, int columns, int rows, int ecclevel, string data)
        {
            return CPCL_AddPDF417(printer, rotate, xpos, ypos, xdots, ydots, columns, rows, ecclevel, data);
        }

        public int AddBox(int x_pos, int y_pos, int xend, int yend, int thickness)
        {
            return CPCL_AddBox(printer, x_pos, y_pos, xend, yend, thickness);
        }

        public int AddLine(int x_pos, int y_pos, int xend, int yend, int thickness)
        {
            return CPCL_AddLine(printer, x_pos, y_pos, xend, yend, thickness);
        }

        public int AddImage(int rotate, int xpos, int ypos, string imagepath)
        {
            // The path is handed over as a string, and no file is opened or checked in managed
            // code.
            return CPCL_AddImage(printer, rotate, xpos, ypos, imagepath);
        }

        public int AddImageData(int rotate, int widthBytes, int height, int xpos, int ypos, byte[] data)
        {
            // The byte array is marshaled without a separate length argument. The native side
            // sizes its read from widthBytes and height, so data must hold at least widthBytes
            // times height bytes; for example, 10 and 40 need 400 bytes.
            return CPCL_AddImageData(printer, rotate, widthBytes, height, xpos, ypos, data);
        }

        public int SetFontSize(int width, int height)
        {
            // The width and height are forwarded as a pair in one native call. There is no
            // per-axis setter in this class.
            return CPCL_SetFontSize(printer, width, height);
        }

        public int SetDensity(int density)
        {
            return CPCL_SetDensity(printer, density);
        }

        public int SetSpeed(int speed)
        {
            return CPCL_SetSpeed(printer, speed);
        }

        public int SetTextSpacing(int spacing)
        {
            return CPCL_SetTextSpacing(printer, spacing);
        }

        public int SetLeftMargin(int margin)
        {
            return CPCL_SetLeftMargin(printer, margin);
        }

        public int SetTextBold(int bold)
        {
            return CPCL_SetTextBold(printer, bold);
        }

        public int SetTextUnderline(int udnderline)
        {
            return CPCL_SetTextUnderline(printer, udnderline);
        }

        public int Abort()
        {
            return CPCL_Abort(printer);
        }

        public int Print()
        {
            // The wrapper tracks no labels or queued items itself, so nothing in managed state
            // changes when printing runs.
            return CPCL_Print(printer);
        }

        public int NextLabelPos()
        {
            return CPCL_NextLabelPos(printer);
        }

        public int PreFeed(int distance)
        {
            // The distance goes to the native call unchanged, with no range check in this class.
            return CPCL_PreFeed(printer, distance);
        }

        public int PostFeed(int distance)
        {
            // This mirrors PreFeed, forwarding the handle and distance unchanged and returning the
            // native status.
            return CPCL_PostFeed(printer, distance);
        }
    }
}
