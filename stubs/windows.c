/* Stand-in for the two Windows DLL functions QuickInstall calls through DllImport, so it runs
 * under Mono on Linux. The build compiles this file into libshell32.so (shell32.dll) and
 * libkernel32.so (kernel32.dll) beside each assembly that runs the program's code. */
#include <stddef.h>
#include <stdint.h>
#include <sys/statvfs.h>

/* shell32.dll: the taskbar identity has no meaning here, so it just reports S_OK. */
int SetCurrentProcessExplicitAppUserModelID(const uint16_t *id)
{
    (void)id;
    return 0;
}

/* kernel32.dll: the real free, total and available bytes of the folder. The path arrives as
 * UTF-16 (CharSet.Unicode) and is turned into UTF-8 for statvfs. Returns a Win32 BOOL. */
int GetDiskFreeSpaceEx(const uint16_t *directory, uint64_t *available, uint64_t *total, uint64_t *free_bytes)
{
    char path[4096];
    size_t n = 0;
    struct statvfs info;
    for (; *directory; directory++) {
        uint32_t c = *directory;
        if (c >= 0xD800 && c < 0xDC00 && directory[1] >= 0xDC00 && directory[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++directory - 0xDC00);
        if (n + 4 >= sizeof path)
            return 0;
        if (c < 0x80) {
            path[n++] = (char)c;
        } else if (c < 0x800) {
            path[n++] = (char)(0xC0 | c >> 6);
            path[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            path[n++] = (char)(0xE0 | c >> 12);
            path[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            path[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            path[n++] = (char)(0xF0 | c >> 18);
            path[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            path[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            path[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    path[n] = 0;
    if (statvfs(path, &info) != 0)
        return 0;
    *available = (uint64_t)info.f_bavail * info.f_frsize;
    *total = (uint64_t)info.f_blocks * info.f_frsize;
    *free_bytes = (uint64_t)info.f_bfree * info.f_frsize;
    return 1;
}
