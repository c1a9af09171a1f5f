/* Stand-in for the kernel32.dll entries the program imports:
 *   GetSystemTimes(*idle, *kernel, *user): this machine's real CPU times from /proc/stat, summed
 *     over all CPUs, in 100 ns units; as on Windows, kernel time includes idle time.
 *   GetNamedPipeServerProcessId(pipe, *pid): under Mono a pipe handle is a Unix socket descriptor;
 *     the client end gets the server's pid from SO_PEERCRED, the server end (socket bound to the
 *     pipe's path) gets its own pid, as on Windows.
 * Both return nonzero (TRUE) on success, 0 (FALSE) on failure. Stateless: the state is the host's. */
#include "stub_state.h"
#include <sys/socket.h>
#include <sys/un.h>

EXPORT int GetSystemTimes(uint64_t *idle, uint64_t *kernel, uint64_t *user) {
    unsigned long long v[10] = {0};
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu %llu %llu",
                   v, v + 1, v + 2, v + 3, v + 4, v + 5, v + 6, v + 7, v + 8, v + 9);
    fclose(f);
    if (n < 4) return 0;
    /* user nice system idle iowait irq softirq steal guest guest_nice (guest is inside user) */
    uint64_t scale = 10000000ull / (uint64_t)sysconf(_SC_CLK_TCK);
    uint64_t idl = v[3] + v[4], sys = v[2] + v[5] + v[6];
    if (idle) *idle = idl * scale;
    if (kernel) *kernel = (sys + idl) * scale;
    if (user) *user = (v[0] + v[1]) * scale;
    return 1;
}

EXPORT int GetNamedPipeServerProcessId(intptr_t pipe, uint32_t *pid) {
    struct ucred cred;
    struct sockaddr_un self;
    socklen_t len = sizeof cred, slen = sizeof self;
    if (!pid || pipe < 0 || pipe > 0x7fffffff) return 0;
    int fd = (int)pipe;
    if (getsockname(fd, (struct sockaddr *)&self, &slen) != 0 || self.sun_family != AF_UNIX) return 0;
    if (slen > sizeof(sa_family_t) && self.sun_path[0]) { *pid = (uint32_t)getpid(); return 1; }
    if (getsockopt(fd, SOL_SOCKET, SO_PEERCRED, &cred, &len) != 0 || cred.pid <= 0) return 0;
    *pid = (uint32_t)cred.pid;
    return 1;
}
