/*
 * Stand-in for iphlpapi's GetIpNetTable (ARPEngine): the real ARP table of this network namespace,
 * read from /proc/net/arp, in the MIB_IPNETTABLE layout: a row count, then MIB_IPNETROW rows. With a
 * buffer too small (a first call of size 0) it only reports the size needed.
 */
#include <arpa/inet.h>
#include <net/if.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define MAX_ROWS 4096

typedef struct {
    uint32_t index, phys_addr_len;
    uint8_t phys_addr[8];
    uint32_t addr, type;
} MIB_IPNETROW;

static int by_address(const void *a, const void *b)
{
    uint32_t x = ntohl(((const MIB_IPNETROW *)a)->addr), y = ntohl(((const MIB_IPNETROW *)b)->addr);
    return x < y ? -1 : x > y;
}

int GetIpNetTable(void *table, uint32_t *size, int order)
{
    static MIB_IPNETROW rows[MAX_ROWS];
    char line[256], ip[64], mac[64], mask[64], device[64];
    unsigned hw_type, flags, m[6];
    uint32_t count = 0, fit, needed;
    FILE *in = fopen("/proc/net/arp", "r");
    if (!in)
        return 1;
    fgets(line, sizeof line, in); /* header */
    while (count < MAX_ROWS && fgets(line, sizeof line, in)) {
        MIB_IPNETROW *row = &rows[count];
        if (sscanf(line, "%63s %x %x %63s %63s %63s", ip, &hw_type, &flags, mac, mask, device) != 6 ||
            sscanf(mac, "%x:%x:%x:%x:%x:%x", &m[0], &m[1], &m[2], &m[3], &m[4], &m[5]) != 6)
            continue;
        memset(row, 0, sizeof *row);
        row->index = if_nametoindex(device);
        row->phys_addr_len = 6;
        for (int i = 0; i < 6; i++)
            row->phys_addr[i] = (uint8_t)m[i];
        row->addr = inet_addr(ip);
        row->type = flags & 0x4 ? 4 : flags & 0x2 ? 3 : 2; /* static, dynamic, invalid */
        count++;
    }
    fclose(in);
    if (order)
        qsort(rows, count, sizeof rows[0], by_address);
    needed = 4 + count * sizeof rows[0];
    fit = *size < needed ? (*size < 4 ? 0 : (*size - 4) / sizeof rows[0]) : count;
    if (table && *size >= 4) {
        *(uint32_t *)table = fit;
        memcpy((char *)table + 4, rows, fit * sizeof rows[0]);
    }
    if (*size < needed) {
        *size = needed;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    return 0;
}
