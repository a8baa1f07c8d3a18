/* Stand-in for kernel32.dll: the module calls the library makes, over dlopen/dlsym/dlclose. */
#include <dlfcn.h>

void *LoadLibraryA(const char *path) { return dlopen(path, RTLD_NOW | RTLD_LOCAL); }
void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }
int FreeLibrary(void *module) { return dlclose(module) == 0; }
