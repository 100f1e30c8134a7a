/* A stand-in for the Win32 calls the program makes (user32, shell32, kernel32, iphlpapi), built
   into libuser32.so, libshell32.so, libkernel32.so and libiphlpapi.so, and answered from this
   machine's /proc. Strings are UTF-16, as with CharSet.Unicode. There is no notification area
   here, so an icon is taken as shown. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <dirent.h>
#include <arpa/inet.h>

typedef int BOOL;
typedef uint16_t WCHAR;

/* One number per name, in 0xC000 to 0xFFFF, for the life of the process. */
static char *messages[0x4000];
static int message_count;

int RegisterWindowMessageW(const WCHAR *name) {
    char narrow[256];
    int n = 0;
    for (; name[n] && n < 255; n++) narrow[n] = (char)name[n];
    narrow[n] = 0;
    for (int i = 0; i < message_count; i++)
        if (strcmp(messages[i], narrow) == 0) return 0xC000 + i;
    if (message_count == 0x4000) return 0;
    messages[message_count] = strdup(narrow);
    return 0xC000 + message_count++;
}

BOOL SetForegroundWindow(void *window) { return 1; }

BOOL Shell_NotifyIconW(int message, void *data) { return 1; }

/* A process handle is its pid plus one, so that it is never NULL; closing it frees nothing. */
void *OpenProcess(int rights, BOOL inherit, int pid) {
    char path[64];
    snprintf(path, sizeof path, "/proc/%d", pid);
    return pid > 0 && access(path, F_OK) == 0 ? (void *)(intptr_t)(pid + 1) : NULL;
}

BOOL CloseHandle(void *handle) { return 1; }

/* The image's full path; for a Mono process, the .exe it runs, as Windows would name it. */
BOOL QueryFullProcessImageNameW(void *handle, int flags, WCHAR *name, int *size) {
    int pid = (int)(intptr_t)handle - 1;
    char link[64], image[4096], args[8192], found[4096];
    snprintf(link, sizeof link, "/proc/%d/exe", pid);
    ssize_t n = readlink(link, image, sizeof image - 1);
    if (n < 0) return 0;
    image[n] = 0;
    const char *base = strrchr(image, '/');
    if (strncmp(base ? base + 1 : image, "mono", 4) == 0) {
        snprintf(link, sizeof link, "/proc/%d/cmdline", pid);
        FILE *f = fopen(link, "r");
        if (!f) return 0;
        size_t length = fread(args, 1, sizeof args - 1, f);
        fclose(f);
        args[length] = 0;
        /* The first argument after mono's own options that ends in .exe. */
        for (char *a = args + strlen(args) + 1; a < args + length; a += strlen(a) + 1) {
            size_t l = strlen(a);
            if (a[0] == '-' || l < 4 || strcasecmp(a + l - 4, ".exe") != 0) continue;
            if (a[0] == '/') snprintf(found, sizeof found, "%s", a);
            else snprintf(found, sizeof found, "/proc/%d/cwd/%s", pid, a);
            if (!realpath(found, image)) return 0;
            break;
        }
    }
    WCHAR wide[4096];
    char *in = image, *out = (char *)wide;
    size_t left = strlen(image), room = sizeof wide;
    iconv_t utf16 = iconv_open("UTF-16LE", "UTF-8");
    size_t converted = iconv(utf16, &in, &left, &out, &room);
    iconv_close(utf16);
    if (converted == (size_t)-1) return 0;
    int chars = (int)((out - (char *)wide) / 2);
    if (chars + 1 > *size) return 0;
    memcpy(name, wide, chars * 2);
    name[chars] = 0;
    *size = chars;
    return 1;
}

/* IPv4 listeners with their pids (family 2, class 3), in MIB_TCPTABLE_OWNER_PID's layout: a count,
   then rows of state, local address, local port in network order, remote address, remote port
   and pid. */
typedef struct { uint32_t state, local_addr, local_port, remote_addr, remote_port, pid; } Row;

static int owner(unsigned long inode) {
    char want[64], link[300], target[64];
    snprintf(want, sizeof want, "socket:[%lu]", inode);
    DIR *proc = opendir("/proc");
    struct dirent *p;
    int pid = 0;
    while (!pid && proc && (p = readdir(proc))) {
        if (p->d_name[0] < '0' || p->d_name[0] > '9') continue;
        char fds[280];
        snprintf(fds, sizeof fds, "/proc/%s/fd", p->d_name);
        DIR *dir = opendir(fds);
        struct dirent *fd;
        while (dir && (fd = readdir(dir))) {
            snprintf(link, sizeof link, "%s/%s", fds, fd->d_name);
            ssize_t n = readlink(link, target, sizeof target - 1);
            if (n < 0) continue;
            target[n] = 0;
            if (strcmp(target, want) == 0) { pid = atoi(p->d_name); break; }
        }
        if (dir) closedir(dir);
    }
    if (proc) closedir(proc);
    return pid;
}

uint32_t GetExtendedTcpTable(void *table, int *size, BOOL order, int family, int table_class, int reserved) {
    if (family != 2 || table_class != 3) return 50; /* ERROR_NOT_SUPPORTED */
    Row rows[1024];
    int count = 0;
    char line[512];
    FILE *f = fopen("/proc/net/tcp", "r");
    if (!f) return 1;
    fgets(line, sizeof line, f); /* the heading */
    while (count < 1024 && fgets(line, sizeof line, f)) {
        unsigned addr, port, state;
        unsigned long inode;
        if (sscanf(line, "%*d: %8X:%4X %*8X:%*4X %2X %*s %*s %*s %*d %*d %lu", &addr, &port, &state, &inode) != 4
            || state != 0x0A) continue; /* TCP_LISTEN */
        rows[count++] = (Row){ 2, addr, htons((uint16_t)port), 0, 0, (uint32_t)owner(inode) };
    }
    fclose(f);
    int needed = 4 + count * (int)sizeof(Row);
    if (!table || *size < needed) { *size = needed; return 122; } /* ERROR_INSUFFICIENT_BUFFER */
    *(uint32_t *)table = count;
    memcpy((char *)table + 4, rows, count * sizeof(Row));
    *size = needed;
    return 0;
}
