/*
 * Stand-in for the few kernel32 calls of NetworkDiscovery (ExternCalls), for Linux under Mono.
 * LoadLibrary, GetProcAddress and FreeLibrary go to dlopen, dlsym and dlclose. A named pipe
 * "\\.\pipe\NAME" is a Unix-domain socket NAME in the temp folder: CreateNamedPipe listens,
 * ConnectNamedPipe waits for a client and the handle becomes that connection, PeekNamedPipe
 * tells whether the peer is still there, DisconnectNamedPipe and CloseHandle end it, and
 * DeleteFile on the pipe's name removes its socket. A handle is the file descriptor.
 */
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <unistd.h>

#define PIPE_PREFIX "\\\\.\\pipe\\"
#define MAX_PIPES 16

static struct { char path[108]; int fd; } pipes[MAX_PIPES];

void *LoadLibrary(const char *file) { return dlopen(file, RTLD_NOW); }

void *GetProcAddress(void *module, const char *name) { return module ? dlsym(module, name) : NULL; }

int FreeLibrary(void *module) { return module && dlclose(module) == 0; }

/* The socket path of a pipe name, or 0 when the name is no pipe's. */
static int pipe_path(const char *name, char *path, size_t size)
{
    const char *tmp = getenv("TMPDIR");
    if (strncmp(name, PIPE_PREFIX, strlen(PIPE_PREFIX)) != 0)
        return 0;
    snprintf(path, size, "%s/%s", tmp && *tmp ? tmp : "/tmp", name + strlen(PIPE_PREFIX));
    return 1;
}

intptr_t CreateNamedPipe(const char *name, unsigned open_mode, unsigned pipe_mode, unsigned max_instances,
                         unsigned out_size, unsigned in_size, unsigned timeout, void *security)
{
    struct sockaddr_un addr = { .sun_family = AF_UNIX };
    int i, fd, free_slot = -1;
    if (!pipe_path(name, addr.sun_path, sizeof addr.sun_path))
        return -1;
    for (i = 0; i < MAX_PIPES; i++) {
        if (pipes[i].fd > 0 && strcmp(pipes[i].path, addr.sun_path) == 0)
            return dup(pipes[i].fd); /* one more instance on the same listening socket */
        if (pipes[i].fd <= 0 && free_slot < 0)
            free_slot = i;
    }
    if (free_slot < 0 || (fd = socket(AF_UNIX, SOCK_STREAM, 0)) < 0)
        return -1;
    unlink(addr.sun_path);
    if (bind(fd, (struct sockaddr *)&addr, sizeof addr) < 0 || listen(fd, (int)max_instances) < 0) {
        close(fd);
        return -1;
    }
    strcpy(pipes[free_slot].path, addr.sun_path);
    pipes[free_slot].fd = fd;
    return dup(fd);
}

int ConnectNamedPipe(intptr_t pipe, void *overlapped)
{
    int client = accept((int)pipe, NULL, NULL);
    if (client < 0)
        return 0;
    dup2(client, (int)pipe);
    close(client);
    return 1;
}

int PeekNamedPipe(intptr_t pipe, void *buffer, unsigned size, unsigned *read, unsigned *available, unsigned *left)
{
    struct pollfd p = { .fd = (int)pipe, .events = POLLIN };
    char c;
    ssize_t n;
    if (poll(&p, 1, 0) < 0 || (p.revents & (POLLERR | POLLHUP | POLLNVAL)))
        return 0;
    if (p.revents & POLLIN) {
        n = recv((int)pipe, &c, 1, MSG_PEEK | MSG_DONTWAIT);
        if (n == 0 || (n < 0 && errno != EAGAIN && errno != ENOTSOCK))
            return 0;
    }
    return 1;
}

int DisconnectNamedPipe(intptr_t pipe) { return shutdown((int)pipe, SHUT_RDWR) == 0; }

/* A pipe of this stand-in is closed. Any other handle is one that Mono opened and still counts
   as open: it is pointed at /dev/null, which lets its file go and keeps Mono's handle table right. */
int CloseHandle(intptr_t handle)
{
    struct stat st;
    int null_fd, done;
    if (fstat((int)handle, &st) < 0)
        return 0;
    if (S_ISSOCK(st.st_mode))
        return close((int)handle) == 0;
    null_fd = open("/dev/null", O_RDWR);
    done = null_fd >= 0 && dup2(null_fd, (int)handle) >= 0;
    if (null_fd >= 0)
        close(null_fd);
    return done;
}

int DeleteFile(const char *name)
{
    char path[108];
    int i;
    if (!pipe_path(name, path, sizeof path))
        return unlink(name) == 0;
    for (i = 0; i < MAX_PIPES; i++) {
        if (pipes[i].fd > 0 && strcmp(pipes[i].path, path) == 0) {
            shutdown(pipes[i].fd, SHUT_RDWR); /* wakes a ConnectNamedPipe still waiting */
            close(pipes[i].fd);
            pipes[i].fd = 0;
        }
    }
    return unlink(path) == 0;
}
