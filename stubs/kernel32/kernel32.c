/* Stand-in for Windows' KERNEL32.dll on Linux (not the real library): the eight functions that
   src/Nefarius.DsHidMini.IPC/Windows.cs imports, done with Linux calls.
   A handle is a file descriptor; GetCurrentProcess is the pseudo-handle -1; a process handle is a
   pidfd; a named file mapping is the POSIX shared memory object "/" + name (/dev/shm/NAME).
   A failure returns NULL or FALSE with errno set, which SetLastError = true reads as the last error. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <pthread.h>
#include <sched.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef int BOOL;
typedef void *HANDLE;
typedef uint16_t WCHAR;

#define FILE_MAP_WRITE 2u
#define DUPLICATE_CLOSE_SOURCE 1u
#define CURRENT_PROCESS ((HANDLE)(intptr_t)-1)
#define FD(h) ((int)(intptr_t)(h))
#define AS_HANDLE(fd) ((fd) < 0 ? NULL : (HANDLE)(intptr_t)(fd))

typedef struct {
    uint16_t wProcessorArchitecture, wReserved;
    uint32_t dwPageSize;
    void *lpMinimumApplicationAddress, *lpMaximumApplicationAddress;
    uintptr_t dwActiveProcessorMask;
    uint32_t dwNumberOfProcessors, dwProcessorType, dwAllocationGranularity;
    uint16_t wProcessorLevel, wProcessorRevision;
} SYSTEM_INFO;

/* The views that MapViewOfFile made, so that UnmapViewOfFile knows their length. */
struct view { void *address; size_t length; struct view *next; };
static struct view *views;
static pthread_mutex_t views_lock = PTHREAD_MUTEX_INITIALIZER;

BOOL CloseHandle(HANDLE hObject)
{
    return close(FD(hObject)) == 0;
}

HANDLE GetCurrentProcess(void)
{
    return CURRENT_PROCESS;
}

HANDLE OpenProcess(uint32_t dwDesiredAccess, BOOL bInheritHandle, uint32_t dwProcessId)
{
    return AS_HANDLE((int)syscall(SYS_pidfd_open, (pid_t)dwProcessId, 0));
}

BOOL DuplicateHandle(HANDLE hSourceProcessHandle, HANDLE hSourceHandle, HANDLE hTargetProcessHandle,
                     HANDLE *lpTargetHandle, uint32_t dwDesiredAccess, BOOL bInheritHandle, uint32_t dwOptions)
{
    int own = hSourceProcessHandle == CURRENT_PROCESS;
    int fd = own ? fcntl(FD(hSourceHandle), bInheritHandle ? F_DUPFD : F_DUPFD_CLOEXEC, 0)
                 : (int)syscall(SYS_pidfd_getfd, FD(hSourceProcessHandle), FD(hSourceHandle), 0);
    if (fd < 0)
        return 0;
    if (own && (dwOptions & DUPLICATE_CLOSE_SOURCE))
        close(FD(hSourceHandle));
    *lpTargetHandle = AS_HANDLE(fd);
    return 1;
}

HANDLE OpenFileMappingW(uint32_t dwDesiredAccess, BOOL bInheritHandle, const WCHAR *lpName)
{
    char path[256] = "/", *out = path + 1;
    size_t length = 0, outLeft = sizeof path - 2;
    while (lpName[length])
        length++;
    char *in = (char *)lpName;
    size_t inLeft = length * sizeof(WCHAR);
    iconv_t utf16 = iconv_open("UTF-8", "UTF-16LE");
    size_t converted = iconv(utf16, &in, &inLeft, &out, &outLeft);
    iconv_close(utf16);
    if (converted == (size_t)-1)
        return NULL;
    *out = '\0';
    return AS_HANDLE(shm_open(path, (dwDesiredAccess & FILE_MAP_WRITE) ? O_RDWR : O_RDONLY, 0));
}

void *MapViewOfFile(HANDLE hFileMappingObject, uint32_t dwDesiredAccess, uint32_t dwFileOffsetHigh,
                    uint32_t dwFileOffsetLow, size_t dwNumberOfBytesToMap)
{
    off_t offset = (off_t)((uint64_t)dwFileOffsetHigh << 32 | dwFileOffsetLow);
    struct stat st;
    if (dwNumberOfBytesToMap == 0) {
        if (fstat(FD(hFileMappingObject), &st) != 0)
            return NULL;
        dwNumberOfBytesToMap = st.st_size > offset ? (size_t)(st.st_size - offset) : 0;
    }
    int protection = PROT_READ | ((dwDesiredAccess & FILE_MAP_WRITE) ? PROT_WRITE : 0);
    void *address = mmap(NULL, dwNumberOfBytesToMap, protection, MAP_SHARED, FD(hFileMappingObject), offset);
    if (address == MAP_FAILED)
        return NULL;
    struct view *view = malloc(sizeof *view);
    pthread_mutex_lock(&views_lock);
    *view = (struct view){ address, dwNumberOfBytesToMap, views };
    views = view;
    pthread_mutex_unlock(&views_lock);
    return address;
}

BOOL UnmapViewOfFile(void *lpBaseAddress)
{
    pthread_mutex_lock(&views_lock);
    struct view **link = &views;
    while (*link != NULL && (*link)->address != lpBaseAddress)
        link = &(*link)->next;
    struct view *view = *link;
    if (view != NULL)
        *link = view->next;
    pthread_mutex_unlock(&views_lock);
    if (view == NULL) {
        errno = EINVAL;
        return 0;
    }
    int unmapped = munmap(view->address, view->length) == 0;
    free(view);
    return unmapped;
}

void GetSystemInfo(SYSTEM_INFO *lpSystemInfo)
{
    memset(lpSystemInfo, 0, sizeof *lpSystemInfo);
#if defined(__x86_64__)
    lpSystemInfo->wProcessorArchitecture = 9; /* PROCESSOR_ARCHITECTURE_AMD64 */
    lpSystemInfo->lpMaximumApplicationAddress = (void *)((1ull << 47) - 1);
#elif defined(__aarch64__)
    lpSystemInfo->wProcessorArchitecture = 12; /* PROCESSOR_ARCHITECTURE_ARM64 */
    lpSystemInfo->lpMaximumApplicationAddress = (void *)((1ull << 48) - 1);
#else
    lpSystemInfo->wProcessorArchitecture = 0xFFFF; /* PROCESSOR_ARCHITECTURE_UNKNOWN */
#endif
    lpSystemInfo->dwPageSize = lpSystemInfo->dwAllocationGranularity = (uint32_t)sysconf(_SC_PAGESIZE);
    unsigned long lowest = lpSystemInfo->dwPageSize;
    FILE *minimum = fopen("/proc/sys/vm/mmap_min_addr", "r");
    if (minimum != NULL) {
        fscanf(minimum, "%lu", &lowest); /* leaves the page size when nothing is read */
        fclose(minimum);
    }
    lpSystemInfo->lpMinimumApplicationAddress = (void *)lowest;
    cpu_set_t online;
    if (sched_getaffinity(0, sizeof online, &online) == 0) {
        lpSystemInfo->dwNumberOfProcessors = (uint32_t)CPU_COUNT(&online);
        for (int cpu = 0; cpu < (int)(8 * sizeof(uintptr_t)); cpu++)
            if (CPU_ISSET(cpu, &online))
                lpSystemInfo->dwActiveProcessorMask |= (uintptr_t)1 << cpu;
    }
}
