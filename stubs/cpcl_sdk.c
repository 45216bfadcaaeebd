/*
 * Stand-in for the native CPCL SDK (CPCL_SDK.dll), which is not to be had here. It turns each
 * call into CPCL command text and writes it to the port. The port setting given to PortOpen is
 * the path of a file or device (such as /dev/usb/lp0), opened for appending; a plain file stands
 * in for the printer. Built with gcc -shared -fPIC into CPCL_SDK.dll (see CPCL_SDK.targets).
 */
#include <ctype.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define E_SUCCESS 0
#define E_INVALID_PARAMETER -1
#define E_PORT_OPEN_FAILED -2
#define E_PORT_NOT_OPEN -3
#define E_NO_LABEL -4
#define E_IMAGE_FILE -5
#define E_INVALID_HANDLE -6

static const char *const messages[] = { "Success", "Invalid parameter", "The port cannot be opened",
    "The port is not open", "No label started", "The image file cannot be read", "Invalid printer handle" };
/* CPCL barcode names by the type number given to CPCL_AddBarCode. */
static const char *const barcode_types[] = { "UPCA", "UPCE", "EAN13", "EAN8", "39", "93", "128", "CODABAR" };
static const char *const text_commands[] = { "TEXT", "TEXT90", "TEXT180", "TEXT270" };
static const char *const barcode_commands[] = { "BARCODE", "VBARCODE" };
static const char *const aligns[] = { "LEFT", "CENTER", "RIGHT" };
static const char *const qr_levels[] = { "L", "M", "Q", "H" };

typedef struct
{
    char *model;
    FILE *port;
    char *label; /* the label being built, NULL when none */
    size_t length;
} Printer;

/* The name at index in a table, NULL when the index is outside it. */
#define PICK(names, index) pick(names, sizeof(names) / sizeof(*(names)), index)
/* The command for a rotation in degrees, NULL when the rotation is not one of the table's. */
#define ROTATED(commands, rotate) ((rotate) % 90 == 0 ? PICK(commands, (rotate) / 90) : NULL)

static const char *pick(const char *const *names, long count, long index)
{
    return index >= 0 && index < count ? names[index] : NULL;
}

static void discard(Printer *p)
{
    free(p->label);
    p->label = NULL;
    p->length = 0;
}

/* Adds one formatted command to the label being built. */
static int add(Printer *p, int valid, const char *format, ...)
{
    va_list args;
    int size;
    if (p == NULL)
    {
        return E_INVALID_HANDLE;
    }
    if (!valid)
    {
        return E_INVALID_PARAMETER;
    }
    if (p->label == NULL)
    {
        return E_NO_LABEL;
    }
    va_start(args, format);
    size = vsnprintf(NULL, 0, format, args);
    va_end(args);
    p->label = realloc(p->label, p->length + size + 1);
    va_start(args, format);
    vsnprintf(p->label + p->length, size + 1, format, args);
    va_end(args);
    p->length += size;
    return E_SUCCESS;
}

int FormatError(int error_no, int langid, char *buf, int pos, int bufSize)
{
    const char *message = error_no <= 0 ? PICK(messages, -(long)error_no) : NULL;
    if (buf == NULL || pos < 0 || bufSize <= 0)
    {
        return E_INVALID_PARAMETER;
    }
    if (message != NULL)
    {
        snprintf(buf + pos, bufSize, "%s", message);
    }
    else
    {
        snprintf(buf + pos, bufSize, "Unknown error %d", error_no);
    }
    return E_SUCCESS;
}

int PrinterCreator(Printer **printer, const char *model)
{
    const char *c = model;
    while (c != NULL && isspace((unsigned char)*c))
    {
        c++;
    }
    if (printer == NULL || c == NULL || *c == '\0')
    {
        return E_INVALID_PARAMETER;
    }
    *printer = calloc(1, sizeof(Printer));
    (*printer)->model = strdup(model);
    return E_SUCCESS;
}

int PortClose(Printer *p)
{
    if (p == NULL)
    {
        return E_INVALID_HANDLE;
    }
    if (p->port == NULL)
    {
        return E_PORT_NOT_OPEN;
    }
    fclose(p->port);
    p->port = NULL;
    return E_SUCCESS;
}

int PrinterDestroy(Printer *p)
{
    if (p == NULL)
    {
        return E_INVALID_HANDLE;
    }
    PortClose(p);
    discard(p);
    free(p->model);
    free(p);
    return E_SUCCESS;
}

int PortOpen(Printer *p, const char *portSetting)
{
    if (p == NULL)
    {
        return E_INVALID_HANDLE;
    }
    if (portSetting == NULL)
    {
        return E_INVALID_PARAMETER;
    }
    PortClose(p);
    p->port = fopen(portSetting, "ab");
    return p->port != NULL ? E_SUCCESS : E_PORT_OPEN_FAILED;
}

int CPCL_AddLabel(Printer *p, int offset, int height, int qty)
{
    if (p == NULL)
    {
        return E_INVALID_HANDLE;
    }
    discard(p);
    p->label = calloc(1, 1);
    return add(p, 1, "! %d 200 200 %d %d\r\n", offset, height, qty);
}

int CPCL_SetAlign(Printer *p, int align)
{
    const char *command = PICK(aligns, align);
    return add(p, command != NULL, "%s\r\n", command);
}

int CPCL_AddText(Printer *p, int rotate, int fontType, int fontSize, int xPos, int yPos, const char *data)
{
    const char *command = ROTATED(text_commands, rotate);
    return add(p, command && data, "%s %d %d %d %d %s\r\n", command, fontType, fontSize, xPos, yPos, data);
}

int CPCL_AddBarCode(Printer *p, int rotate, int type, int width, int ratio, int height, int xpos, int ypos, const char *data)
{
    const char *command = ROTATED(barcode_commands, rotate);
    const char *name = PICK(barcode_types, type);
    return add(p, command && name && data, "%s %s %d %d %d %d %d %s\r\n", command, name, width, ratio, height, xpos, ypos, data);
}

int CPCL_AddBarCodeText(Printer *p, int enable, int fontType, int fontSize, int offset)
{
    if (enable == 0)
    {
        return add(p, 1, "BARCODE-TEXT OFF\r\n");
    }
    return add(p, 1, "BARCODE-TEXT %d %d %d\r\n", fontType, fontSize, offset);
}

int CPCL_AddQRCode(Printer *p, int rotate, int xpos, int ypos, int model, int unitwidth, int ecclevel, const char *data)
{
    const char *command = ROTATED(barcode_commands, rotate);
    const char *level = PICK(qr_levels, ecclevel);
    return add(p, command && level && data, "%s QR %d %d M %d U %d\r\n%sA,%s\r\nENDQR\r\n", command, xpos, ypos, model, unitwidth, level, data);
}

int CPCL_AddPDF417(Printer *p, int rotate, int xpos, int ypos, int xdots, int ydots, int columns, int rows, int ecclevel, const char *data)
{
    const char *command = ROTATED(barcode_commands, rotate);
    return add(p, command && data, "%s PDF-417 %d %d XD %d YD %d C %d S %d\r\n%s\r\nENDPDF\r\n", command, xpos, ypos, xdots, ydots, columns, ecclevel, data);
}

int CPCL_AddBox(Printer *p, int x_pos, int y_pos, int xend, int yend, int thickness)
{
    return add(p, 1, "BOX %d %d %d %d %d\r\n", x_pos, y_pos, xend, yend, thickness);
}

int CPCL_AddLine(Printer *p, int x_pos, int y_pos, int xend, int yend, int thickness)
{
    return add(p, 1, "LINE %d %d %d %d %d\r\n", x_pos, y_pos, xend, yend, thickness);
}

int CPCL_AddImageData(Printer *p, int rotate, int widthBytes, int height, int xpos, int ypos, const unsigned char *data)
{
    int valid = rotate == 0 && widthBytes > 0 && height > 0 && data != NULL;
    int size = valid ? widthBytes * height : 0;
    char *hex = malloc(2 * size + 1);
    int i, result;
    hex[0] = '\0';
    for (i = 0; i < size; i++)
    {
        sprintf(hex + 2 * i, "%02X", data[i]);
    }
    result = add(p, valid, "EG %d %d %d %d %s\r\n", widthBytes, height, xpos, ypos, hex);
    free(hex);
    return result;
}

/* Reads a binary PBM (P4) file, whose rows are packed one bit a dot as EG wants them. */
int CPCL_AddImage(Printer *p, int rotate, int xpos, int ypos, const char *imagepath)
{
    FILE *file = p != NULL && imagepath != NULL ? fopen(imagepath, "rb") : NULL;
    int width = 0, height = 0, widthBytes, result = E_IMAGE_FILE;
    unsigned char *data;
    if (file == NULL)
    {
        return p == NULL ? E_INVALID_HANDLE : imagepath == NULL ? E_INVALID_PARAMETER : E_IMAGE_FILE;
    }
    if (fscanf(file, "P4 %d %d", &width, &height) == 2 && isspace(fgetc(file)) && width > 0 && height > 0)
    {
        widthBytes = (width + 7) / 8;
        data = malloc((size_t)widthBytes * height);
        if (fread(data, widthBytes, height, file) == (size_t)height)
        {
            result = CPCL_AddImageData(p, rotate, widthBytes, height, xpos, ypos, data);
        }
        free(data);
    }
    fclose(file);
    return result;
}

int CPCL_SetFontSize(Printer *p, int width, int height)
{
    return add(p, 1, "SETMAG %d %d\r\n", width, height);
}

int CPCL_SetDensity(Printer *p, int density)
{
    return add(p, 1, "CONTRAST %d\r\n", density);
}

int CPCL_SetSpeed(Printer *p, int speed)
{
    return add(p, 1, "SPEED %d\r\n", speed);
}

int CPCL_SetTextSpacing(Printer *p, int spacing)
{
    return add(p, 1, "SETSP %d\r\n", spacing);
}

int CPCL_SetLeftMargin(Printer *p, int margin)
{
    return add(p, 1, "LMARGIN %d\r\n", margin);
}

int CPCL_SetTextBold(Printer *p, int bold)
{
    return add(p, 1, "SETBOLD %d\r\n", bold);
}

int CPCL_SetTextUnderline(Printer *p, int underline)
{
    return add(p, 1, "UNDERLINE %s\r\n", underline ? "ON" : "OFF");
}

int CPCL_NextLabelPos(Printer *p)
{
    return add(p, 1, "FORM\r\n");
}

int CPCL_PreFeed(Printer *p, int distance)
{
    return add(p, 1, "PREFEED %d\r\n", distance);
}

int CPCL_PostFeed(Printer *p, int distance)
{
    return add(p, 1, "POSTFEED %d\r\n", distance);
}

int CPCL_Abort(Printer *p)
{
    if (p == NULL)
    {
        return E_INVALID_HANDLE;
    }
    discard(p);
    return E_SUCCESS;
}

int CPCL_Print(Printer *p)
{
    int result = p != NULL && p->label != NULL && p->port == NULL ? E_PORT_NOT_OPEN : add(p, 1, "PRINT\r\n");
    if (result == E_SUCCESS)
    {
        fwrite(p->label, 1, p->length, p->port);
        fflush(p->port);
        discard(p);
    }
    return result;
}
