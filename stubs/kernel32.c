/* Stand-in for kernel32.dll of a Windows 7 SP1 without the update that adds AddDllDirectory.
   Loaded with LD_PRELOAD: Mono maps kernel32.dll to __Internal, the process's own symbols. */
#include <ctype.h>
#include <dlfcn.h>
#include <stdint.h>

void *GetModuleHandle(const uint16_t *name) {
    const char *kernel32 = "kernel32.dll";
    int i = 0;
    for (; kernel32[i]; i++)
        if (name[i] > 127 || tolower(name[i]) != kernel32[i]) return 0;
    return name[i] ? 0 : dlopen(0, RTLD_LAZY);
}

void *GetProcAddress(void *module, const char *name) {
    return module ? dlsym(module, name) : 0;
}
