/* Stand-in for Windows' dwmapi.dll, which Mono lacks: built as libdwmapi.so beside the exe.
 * No compositor runs here, so DwmGetWindowAttribute always fails and KyForm's screenshot mode
 * falls back to the window's plain Bounds. */

int DwmGetWindowAttribute(void *hwnd, int attr, void *value, int size)
{
    (void)hwnd; (void)attr; (void)value; (void)size;
    return (int)0x80004005; /* E_FAIL */
}
