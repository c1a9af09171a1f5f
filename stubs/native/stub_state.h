/* Shared helpers of the native stand-ins (not a Windows library itself).
 * State lives in text files under $GALVATIA_STUBS (default /tmp/galvatia-stubs). A device takes
 * an exclusive flock on "<file>.lock" for each operation, reloads the file if another process
 * replaced it since its last look, works, and writes the whole file to a temporary name and
 * renames it over the old one when something changed. */
#ifndef STUB_STATE_H
#define STUB_STATE_H
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define HELPER static __attribute__((unused))

HELPER const char *state_dir(void) {
    static char dir[4096];
    const char *env = getenv("GALVATIA_STUBS");
    snprintf(dir, sizeof dir, "%s", env && *env ? env : "/tmp/galvatia-stubs");
    for (char *p = dir + 1; *p; p++)                 /* mkdir -p */
        if (*p == '/') { *p = 0; mkdir(dir, 0777); *p = '/'; }
    mkdir(dir, 0777);
    return dir;
}

HELPER void state_path(char *out, size_t size, const char *name) {
    snprintf(out, size, "%s/%s", state_dir(), name);
}

/* Exclusive lock for one state file; returns the fd to pass to state_unlock. */
HELPER int state_lock(const char *name) {
    char path[4200], lock[4300];
    state_path(path, sizeof path, name);
    snprintf(lock, sizeof lock, "%s.lock", path);
    int fd = open(lock, O_RDWR | O_CREAT | O_CLOEXEC, 0666);
    if (fd >= 0) flock(fd, LOCK_EX);
    return fd;
}

HELPER void state_unlock(int fd) { if (fd >= 0) { flock(fd, LOCK_UN); close(fd); } }

/* Identity of the file's current version (a rename gives a new inode). */
typedef struct { dev_t dev; ino_t ino; struct timespec mtime; off_t size; int exists; } Seen;

/* Opens the state file for reading if it differs from *seen (NULL otherwise); updates *seen. */
HELPER FILE *state_reload(const char *name, Seen *seen) {
    char path[4200];
    struct stat st;
    state_path(path, sizeof path, name);
    if (stat(path, &st) != 0) { seen->exists = 0; return NULL; }
    if (seen->exists && seen->dev == st.st_dev && seen->ino == st.st_ino && seen->size == st.st_size
        && seen->mtime.tv_sec == st.st_mtim.tv_sec && seen->mtime.tv_nsec == st.st_mtim.tv_nsec)
        return NULL;
    FILE *f = fopen(path, "r");
    if (!f) return NULL;
    seen->dev = st.st_dev; seen->ino = st.st_ino; seen->size = st.st_size;
    seen->mtime = st.st_mtim; seen->exists = 1;
    return f;
}

/* Replaces the state file by text (write temporary, rename); updates *seen if given. */
HELPER int state_replace(const char *name, const char *text, Seen *seen) {
    char path[4200], tmp[4300];
    struct stat st;
    state_path(path, sizeof path, name);
    snprintf(tmp, sizeof tmp, "%s.%d.tmp", path, (int)getpid());
    FILE *f = fopen(tmp, "w");
    if (!f) return -1;
    fputs(text, f);
    if (fclose(f) != 0 || rename(tmp, path) != 0) { unlink(tmp); return -1; }
    if (seen && stat(path, &st) == 0) {
        seen->dev = st.st_dev; seen->ino = st.st_ino; seen->size = st.st_size;
        seen->mtime = st.st_mtim; seen->exists = 1;
    }
    return 0;
}

/* Keyed record file: replaces (or appends) the line that starts with key by line. */
HELPER void state_record(const char *name, const char *key, const char *line) {
    char path[4200], buf[512];
    char *text = NULL; size_t len = 0;
    int fd = state_lock(name);
    FILE *out = open_memstream(&text, &len);
    state_path(path, sizeof path, name);
    FILE *in = fopen(path, "r");
    if (in) {
        while (fgets(buf, sizeof buf, in))
            if (strncmp(buf, key, strlen(key)) != 0) fputs(buf, out);
        fclose(in);
    }
    fprintf(out, "%s\n", line);
    fclose(out);
    state_replace(name, text, NULL);
    free(text);
    state_unlock(fd);
}

/* Reads a number from a one-value state file (e.g. "gpu-temperature"); fallback if absent. */
HELPER double state_number(const char *name, double fallback) {
    char path[4200];
    double v;
    state_path(path, sizeof path, name);
    FILE *f = fopen(path, "r");
    if (!f) return fallback;
    int ok = fscanf(f, "%lf", &v) == 1;
    fclose(f);
    return ok ? v : fallback;
}

#endif
