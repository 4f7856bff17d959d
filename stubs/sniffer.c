/*
 * Stand-in for UnManageSinfferEngine.dll (UnManageSinffer): a real capture of the IPv4 packets of
 * this network namespace on a packet socket (needs root). BuildSinfferEngine starts it,
 * GetAddressesList hands over the distinct source addresses seen since the last call, as the raw
 * 32-bit values that new IPAddress((long)value) reads, and CloseSinfferEngine ends it.
 */
#include <arpa/inet.h>
#include <linux/if_ether.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>

#define MAX_ADDRESSES 4096

typedef struct {
    int fd;
    volatile int run;
    pthread_t thread;
    pthread_mutex_t lock;
    int count;
    uint32_t addresses[MAX_ADDRESSES];
} engine_t;

static void *capture(void *arg)
{
    engine_t *e = arg;
    unsigned char packet[65536];
    while (e->run) {
        ssize_t n = recv(e->fd, packet, sizeof packet, 0);
        uint32_t source;
        int i;
        if (n < 20 || packet[0] >> 4 != 4)
            continue;
        memcpy(&source, packet + 12, sizeof source);
        pthread_mutex_lock(&e->lock);
        for (i = 0; i < e->count && e->addresses[i] != source; i++)
            ;
        if (i == e->count && e->count < MAX_ADDRESSES)
            e->addresses[e->count++] = source;
        pthread_mutex_unlock(&e->lock);
    }
    return NULL;
}

void *BuildSinfferEngine(void)
{
    struct timeval timeout = { 0, 200000 };
    engine_t *e = calloc(1, sizeof *e);
    e->fd = socket(AF_PACKET, SOCK_DGRAM, htons(ETH_P_IP));
    if (e->fd < 0) {
        free(e);
        return NULL;
    }
    setsockopt(e->fd, SOL_SOCKET, SO_RCVTIMEO, &timeout, sizeof timeout);
    pthread_mutex_init(&e->lock, NULL);
    e->run = 1;
    pthread_create(&e->thread, NULL, capture, e);
    return e;
}

int GetAddressesList(void *engine, uint32_t *addresses, int size)
{
    engine_t *e = engine;
    int n;
    if (!e)
        return 0;
    pthread_mutex_lock(&e->lock);
    n = e->count < size ? e->count : size;
    memcpy(addresses, e->addresses, n * sizeof addresses[0]);
    memmove(e->addresses, e->addresses + n, (e->count - n) * sizeof addresses[0]);
    e->count -= n;
    pthread_mutex_unlock(&e->lock);
    return n;
}

void CloseSinfferEngine(void *engine)
{
    engine_t *e = engine;
    if (!e)
        return;
    e->run = 0;
    pthread_join(e->thread, NULL);
    close(e->fd);
    free(e);
}
