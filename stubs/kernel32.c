/* Stand-in for the parts of Windows' kernel32.dll that Foreground.cs imports, built as
 * libkernel32.so and loaded with LD_PRELOAD (Mono looks kernel32 imports up in its own process).
 * A process handle is the process id itself. */
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <sys/types.h>
#include <unistd.h>

void *OpenProcess(uint32_t access, int inherit, uint32_t pid) {
    return pid != 0 && (kill((pid_t)pid, 0) == 0 || errno == EPERM) ? (void *)(uintptr_t)pid : NULL;
}

/* Mono calls the UTF-16 form for CharSet.Unicode; size is in UTF-16 units both ways. */
int QueryFullProcessImageNameW(void *process, uint32_t flags, uint16_t *name, int *size) {
    char link[32], path[4096];
    ssize_t len, i = 0;
    int out = 0;
    snprintf(link, sizeof link, "/proc/%lu/exe", (unsigned long)(uintptr_t)process);
    if ((len = readlink(link, path, sizeof path)) < 0) return 0;
    while (i < len) {
        unsigned char c = (unsigned char)path[i];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        uint32_t code = extra == 0 ? c : c & (0x3F >> extra);
        for (i++; extra > 0 && i < len; extra--, i++) code = code << 6 | (path[i] & 0x3F);
        if (out + (code > 0xFFFF ? 2 : 1) >= *size) return 0;
        if (code > 0xFFFF) {
            name[out++] = (uint16_t)(0xD800 + ((code - 0x10000) >> 10));
            name[out++] = (uint16_t)(0xDC00 + (code & 0x3FF));
        } else {
            name[out++] = (uint16_t)code;
        }
    }
    name[out] = 0;
    *size = out;
    return 1;
}

int CloseHandle(void *handle) {
    return 1;
}
