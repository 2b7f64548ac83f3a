/*
 * A stand-in for the Windows clipboard of user32.dll, for Mono on Linux. The build makes it into
 * libuser32.so beside ImageEdit.dll, where Mono finds it for [DllImport("user32.dll")]. It holds one
 * clipboard, in this process: a handle for each format. Under libgdiplus the handle of an enhanced
 * metafile (format 14) is the metafile's native handle, as Metafile.GetHenhmetafile() gives it.
 * For a run by hand, the environment variable IMAGEEDIT_CLIPBOARD_EMF names an EMF file that the
 * clipboard holds from the first time it is opened; libgdiplus loads it.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define CF_ENHMETAFILE 14
#define FORMATS 64

int GdipCreateMetafileFromFile(const uint16_t *file, void **metafile);

static void *clipboard[FORMATS];
static int isOpen;
static int fileLoaded;

/* Loads the EMF file that the environment names, once; libgdiplus takes the path,
 * here an ASCII one, in UTF-16. */
static void loadFile(void)
{
    const char *path = getenv("IMAGEEDIT_CLIPBOARD_EMF");
    if (fileLoaded || path == NULL) return;
    fileLoaded = 1;
    size_t length = strlen(path);
    uint16_t *widePath = calloc(length + 1, sizeof(uint16_t));
    for (size_t i = 0; i < length; i++) widePath[i] = (unsigned char)path[i];
    void *metafile = NULL;
    if (GdipCreateMetafileFromFile(widePath, &metafile) == 0) clipboard[CF_ENHMETAFILE] = metafile;
    free(widePath);
}

int OpenClipboard(void *window)
{
    if (isOpen) return 0;
    isOpen = 1;
    loadFile();
    return 1;
}

int CloseClipboard(void)
{
    if (!isOpen) return 0;
    isOpen = 0;
    return 1;
}

int EmptyClipboard(void)
{
    if (!isOpen) return 0;
    memset(clipboard, 0, sizeof(clipboard));
    return 1;
}

void *SetClipboardData(int format, void *handle)
{
    if (!isOpen || format < 0 || format >= FORMATS) return NULL;
    clipboard[format] = handle;
    return handle;
}

void *GetClipboardData(int format)
{
    if (!isOpen || format < 0 || format >= FORMATS) return NULL;
    return clipboard[format];
}

short IsClipboardFormatAvailable(int format)
{
    return format >= 0 && format < FORMATS && clipboard[format] != NULL;
}
