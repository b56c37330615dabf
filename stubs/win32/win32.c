/*
 * Stand-in for Windows' user32.dll and ntdll.dll, used where the OS is not Windows.
 * Only the functions that quameVik.CoreCefSharp.Interop.NativeMethods imports, with plain answers:
 * the redraw and show-window calls change nothing, the version call reports Windows 10.
 * src's build compiles this file into libuser32.so and libntdll.so beside the binaries.
 */
#include <stdint.h>

intptr_t SendMessage(void *hwnd, int msg, intptr_t wParam, intptr_t lParam)
{
    return 0;
}

int ShowWindow(void *hwnd, int cmd)
{
    return 1;
}

void RtlGetNtVersionNumbers(uint32_t *major, uint32_t *minor, uint32_t *build)
{
    *major = 10;
    *minor = 0;
    *build = 19045;
}
