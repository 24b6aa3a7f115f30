/* Stand-in for Windows' kernel32.dll on Linux, built as kernel32.dll.so so that
   [DllImport("kernel32.dll")] resolves: LoadLibrary opens the named library with dlopen. */
#include <dlfcn.h>

/* The library's handle, or NULL where it can't be opened. */
void *LoadLibrary(const char *dllName)
{
    return dlopen(dllName, RTLD_LAZY);
}
