/*
 * Stand-in for Windows' shell32.dll, built as libshell32.so for the agent's DllImport("shell32.dll").
 * Programs on an X display carry no icon resources, so the icon calls find none.
 */
#include <stdint.h>
#include <stddef.h>

/* No file information: returns 0, as shell32 does when it finds none. */
uintptr_t SHGetFileInfoW(const uint16_t *path, uint32_t attributes, void *info, uint32_t size, uint32_t flags)
{
    (void)path; (void)attributes; (void)info; (void)size; (void)flags;
    return 0;
}

/* No icons extracted: both handles NULL, count 0. */
int ExtractIconExW(const uint16_t *file, int index, void **large, void **small, int count)
{
    (void)file; (void)index; (void)count;
    if (large) *large = NULL;
    if (small) *small = NULL;
    return 0;
}
