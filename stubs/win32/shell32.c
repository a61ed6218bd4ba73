/*
 * Stand-in for Windows' shell32.dll, built as libshell32.so for the agent's DllImport("shell32.dll").
 * Programs on an X display carry no icon resources, so the icon call finds none.
 */
#include <stdint.h>
#include <stddef.h>

/* No icons extracted: both handles NULL, count 0. */
int ExtractIconExW(const uint16_t *file, int index, void **large, void **small, int count)
{
    (void)file; (void)index; (void)count;
    if (large) *large = NULL;
    if (small) *small = NULL;
    return 0;
}
