/*
 * Stand-in for the Windows network that NetworkDiscovery asks about, answering from one small text
 * file: NETWORK_STANDIN_FILE names it (default: network.txt under stubs/). Each line holds a host as
 * "domain name address os..."; the first host of a domain is its domain controller. The browse
 * lists hold the Windows hosts; every host answers SMB.
 * Built three times, for the three libraries that ask: netapi32 (NetServerEnum, NetServerGetInfo,
 * NetWkstaGetInfo, NetApiBufferFree), Mpr (WNetOpenEnum, WNetEnumResource, WNetCloseEnum, the tree
 * "Microsoft Windows Network" -> domains -> \\NAME) and SmbEngine.dll (Smb: a host's domain and OS).
 * Strings of netapi32 and Mpr are UTF-16, as CharSet.Unicode passes them.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#ifndef NETWORK_FILE
#define NETWORK_FILE "network.txt"
#endif
#define MAX_HOSTS 256
#define PROVIDER "Microsoft Windows Network"
#define SV_TYPE_WORKSTATION 0x00000001u
#define SV_TYPE_SERVER 0x00000002u
#define SV_TYPE_DOMAIN_CTRL 0x00000008u
#define SV_TYPE_DOMAIN_ENUM 0x80000000u
#define PLATFORM_ID_NT 500
#define PLATFORM_ID_OSF 600
#define ERROR_BAD_NETPATH 53
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259

typedef uint16_t wchar16;
typedef struct { char domain[64], name[64], address[64], os[256]; } host_t;

static host_t hosts[MAX_HOSTS];

/* Reads the network file; returns the number of hosts. */
static int load(void)
{
    const char *file = getenv("NETWORK_STANDIN_FILE");
    char line[512];
    int count = 0, used;
    FILE *in = fopen(file && *file ? file : NETWORK_FILE, "r");
    if (!in)
        return 0;
    while (count < MAX_HOSTS && fgets(line, sizeof line, in)) {
        host_t *h = &hosts[count];
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '#' || sscanf(line, "%63s %63s %63s %n", h->domain, h->name, h->address, &used) < 3)
            continue;
        snprintf(h->os, sizeof h->os, "%s", line + used);
        count++;
    }
    fclose(in);
    return count;
}

static void narrow(const wchar16 *in, char *out, size_t size)
{
    size_t i = 0;
    for (; in && in[i] && i + 1 < size; i++)
        out[i] = (char)in[i];
    out[i] = 0;
}

/* Copies an ASCII string as UTF-16 to *space, moves *space past it and returns where it went. */
static wchar16 *widen(const char *text, char **space)
{
    wchar16 *out = (wchar16 *)*space;
    size_t i, length = strlen(text);
    for (i = 0; i <= length; i++)
        out[i] = (unsigned char)text[i];
    *space += (length + 1) * sizeof(wchar16);
    return out;
}

/* The host whose address or name (before any '.') is the given one, or NULL. */
static host_t *find(int count, const char *who)
{
    int i;
    size_t length = strcspn(who, ".");
    for (i = 0; i < count; i++)
        if (strcmp(hosts[i].address, who) == 0 ||
            (strlen(hosts[i].name) == length && strncasecmp(hosts[i].name, who, length) == 0))
            return &hosts[i];
    return NULL;
}

static int is_first_of_domain(int index)
{
    int i;
    for (i = 0; i < index; i++)
        if (strcasecmp(hosts[i].domain, hosts[index].domain) == 0)
            return 0;
    return 1;
}

static unsigned platform(const host_t *h) { return strstr(h->os, "Windows") ? PLATFORM_ID_NT : PLATFORM_ID_OSF; }

/* Only Windows hosts are in the browse lists of NetServerEnum and WNetEnumResource; any host of the
   file answers SMB. */
static int is_listed(int index) { return platform(&hosts[index]) == PLATFORM_ID_NT; }

/* A workstation and server; the controller also a domain controller. */
static unsigned server_type(int index) { return SV_TYPE_WORKSTATION | SV_TYPE_SERVER | (is_first_of_domain(index) ? SV_TYPE_DOMAIN_CTRL : 0); }

/* ---- netapi32 ---- */

typedef struct {
    uint32_t platform_id;
    wchar16 *name;
    uint32_t version_major, version_minor, type;
    wchar16 *comment;
} SERVER_INFO_101;

typedef struct {
    uint32_t platform_id;
    wchar16 *computername, *langroup;
    uint32_t ver_major, ver_minor;
} WKSTA_INFO_100;

static void fill_server(SERVER_INFO_101 *info, unsigned platform_id, const char *name, unsigned type, const char *comment, char **space)
{
    memset(info, 0, sizeof *info);
    info->platform_id = platform_id;
    info->name = widen(name, space);
    info->type = type;
    info->comment = widen(comment, space);
}

int NetServerEnum(const wchar16 *server, uint32_t level, void **buffer, uint32_t max_length, uint32_t *read,
                  uint32_t *total, uint32_t type, const wchar16 *domain, void *resume)
{
    int count = load(), i, n = 0, picked[MAX_HOSTS];
    char wanted[64];
    char *space;
    SERVER_INFO_101 *infos;
    narrow(domain, wanted, sizeof wanted);
    for (i = 0; i < count; i++) {
        if (type & SV_TYPE_DOMAIN_ENUM ? is_first_of_domain(i)
            : strcasecmp(hosts[i].domain, wanted) == 0 && is_listed(i) && (server_type(i) & type))
            picked[n++] = i;
    }
    *read = *total = (uint32_t)n;
    *buffer = NULL;
    if (n == 0)
        return 0;
    infos = calloc(1, n * (sizeof *infos + 2 * 320 * sizeof(wchar16)));
    space = (char *)(infos + n);
    for (i = 0; i < n; i++) {
        host_t *h = &hosts[picked[i]];
        if (type & SV_TYPE_DOMAIN_ENUM)
            fill_server(&infos[i], PLATFORM_ID_NT, h->domain, SV_TYPE_DOMAIN_ENUM, "", &space);
        else
            fill_server(&infos[i], platform(h), h->name, server_type(picked[i]), h->os, &space);
    }
    *buffer = infos;
    return 0;
}

/* The host a server name or address names, with a zeroed buffer of the given size for its answer
   and the space for strings after it; NULL for a host the file does not hold. */
static host_t *answer_for(const wchar16 *server, void **buffer, size_t size, char **space)
{
    char who[64];
    host_t *h;
    narrow(server, who, sizeof who);
    *buffer = NULL;
    if (!(h = find(load(), who)))
        return NULL;
    *buffer = calloc(1, size + 2 * 320 * sizeof(wchar16));
    *space = (char *)*buffer + size;
    return h;
}

int NetServerGetInfo(const wchar16 *server, uint32_t level, void **buffer)
{
    char *space;
    host_t *h = answer_for(server, buffer, sizeof(SERVER_INFO_101), &space);
    if (!h)
        return ERROR_BAD_NETPATH;
    fill_server(*buffer, platform(h), h->name, 0, h->os, &space);
    return 0;
}

int NetWkstaGetInfo(const wchar16 *server, uint32_t level, void **buffer)
{
    char *space;
    WKSTA_INFO_100 *info;
    host_t *h = answer_for(server, buffer, sizeof(WKSTA_INFO_100), &space);
    if (!h)
        return ERROR_BAD_NETPATH;
    info = *buffer;
    info->platform_id = platform(h);
    info->computername = widen(h->name, &space);
    info->langroup = widen(h->domain, &space);
    return 0;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return 0;
}

/* ---- Mpr ---- */

typedef struct {
    uint32_t scope, type, display_type, usage;
    wchar16 *local_name, *remote_name, *comment, *provider;
} NETRESOURCEW;

typedef struct { int level; char parent[64]; int next; } enumeration_t; /* level 0: root, 1: domains, 2: hosts */

int WNetOpenEnum(uint32_t scope, uint32_t type, uint32_t usage, const NETRESOURCEW *resource, void **handle)
{
    enumeration_t *e = calloc(1, sizeof *e);
    if (resource && resource->remote_name) {
        narrow(resource->remote_name, e->parent, sizeof e->parent);
        e->level = strcasecmp(e->parent, PROVIDER) == 0 ? 1 : 2;
    }
    *handle = e;
    return 0;
}

int WNetEnumResource(void *handle, uint32_t *count, void *buffer, uint32_t *size)
{
    enumeration_t *e = handle;
    int hosts_count = load(), i, n = 0, first;
    uint32_t entry_size = sizeof(NETRESOURCEW) + 2 * 320 * sizeof(wchar16) + sizeof PROVIDER * sizeof(wchar16);
    const char *names[MAX_HOSTS], *comments[MAX_HOSTS];
    char unc[MAX_HOSTS][68];
    NETRESOURCEW *out = buffer;
    char *space;
    if (e->level == 0) {
        names[n] = PROVIDER;
        comments[n++] = "";
    }
    for (i = 0; e->level > 0 && i < hosts_count; i++) {
        if (e->level == 1 && is_first_of_domain(i)) {
            names[n] = hosts[i].domain;
            comments[n++] = "";
        } else if (e->level == 2 && strcasecmp(hosts[i].domain, e->parent) == 0 && is_listed(i)) {
            snprintf(unc[n], sizeof unc[n], "\\\\%s", hosts[i].name);
            names[n] = unc[n];
            comments[n++] = hosts[i].os;
        }
    }
    /* As many entries as the buffer holds, from where the last call stopped. */
    if (e->next >= n)
        return ERROR_NO_MORE_ITEMS;
    if (entry_size > *size) {
        *size = entry_size;
        return ERROR_MORE_DATA;
    }
    first = e->next;
    if (n > first + (int)(*size / entry_size))
        n = first + (int)(*size / entry_size);
    if (*count != 0xFFFFFFFFu && first + (int)*count < n)
        n = first + (int)*count;
    space = (char *)(out + (n - first));
    for (i = first; i < n; i++, out++) {
        memset(out, 0, sizeof *out);
        out->scope = 2;                                           /* RESOURCE_GLOBALNET */
        out->display_type = e->level == 0 ? 6 : e->level == 1 ? 1 : 2; /* network, domain, server */
        out->usage = 2;                                           /* RESOURCEUSAGE_CONTAINER */
        out->remote_name = widen(names[i], &space);
        out->comment = widen(comments[i], &space);
        out->provider = widen(PROVIDER, &space);
    }
    *count = (uint32_t)(n - first);
    e->next = n;
    return 0;
}

int WNetCloseEnum(void *handle)
{
    free(handle);
    return 0;
}

/* ---- SmbEngine ---- */

int Smb(const char *target, const char *name, int delay, char *domain, char *os)
{
    int count = load();
    host_t *h = find(count, target);
    if (!h && name && *name)
        h = find(count, name);
    if (!h)
        return 0;
    snprintf(domain, 1024, "%s", h->domain);
    snprintf(os, 1024, "%s", h->os);
    return 1;
}
