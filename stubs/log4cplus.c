/*
 * Stand-in for SALog4cplus.dll, the native logger of NetworkDiscovery (Log4cplus.cs): InitLogger and
 * the six *Message exports append timestamped lines with their level to NetworkDiscovery.log beside
 * this library. A message arrives as a zero-terminated string.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <sys/time.h>
#include <time.h>

static FILE *log_file;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

void InitLogger(void)
{
    Dl_info info;
    char library[4096], path[4096];
    pthread_mutex_lock(&lock);
    if (!log_file && dladdr((void *)InitLogger, &info) && info.dli_fname) {
        snprintf(library, sizeof library, "%s", info.dli_fname);
        snprintf(path, sizeof path, "%s/NetworkDiscovery.log", dirname(library));
        log_file = fopen(path, "a");
    }
    pthread_mutex_unlock(&lock);
}

static void write_line(const char *level, const unsigned char *message)
{
    struct timeval now;
    struct tm local;
    if (!log_file)
        return;
    gettimeofday(&now, NULL);
    localtime_r(&now.tv_sec, &local);
    pthread_mutex_lock(&lock);
    fprintf(log_file, "%04d-%02d-%02d %02d:%02d:%02d.%03d %-5s %s\n", local.tm_year + 1900, local.tm_mon + 1,
            local.tm_mday, local.tm_hour, local.tm_min, local.tm_sec, (int)(now.tv_usec / 1000), level,
            message ? (const char *)message : "");
    fflush(log_file);
    pthread_mutex_unlock(&lock);
}

void TraceMessage(const unsigned char *message) { write_line("TRACE", message); }
void DebugMessage(const unsigned char *message) { write_line("DEBUG", message); }
void InfoMessage(const unsigned char *message) { write_line("INFO", message); }
void WarnMessage(const unsigned char *message) { write_line("WARN", message); }
void ErrorMessage(const unsigned char *message) { write_line("ERROR", message); }
void FatalMessage(const unsigned char *message) { write_line("FATAL", message); }
