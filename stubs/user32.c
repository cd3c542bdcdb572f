/*
 * Stand-in for Windows' user32 on Linux, built as libuser32.so beside the exe. It exports
 * DestroyIcon alone, which MonitorContext.MakeIcon calls on the handle from Bitmap.GetHicon.
 * Under Mono that handle is a GDI+ image made by libgdiplus, so it is freed with GdipDisposeImage.
 */
extern int GdipDisposeImage(void *image);

int DestroyIcon(void *icon)
{
    return GdipDisposeImage(icon) == 0;
}
