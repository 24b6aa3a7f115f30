/* Stand-in for the native simulation engine libprot.so. It runs no model: it steps a clock from
   the time server's start to its finish, read from the script's init section, and writes the log
   and trace lines. Exports use cdecl; each bool is a 4-byte int. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* follows TCMPSimBase's run-state constants */
#define SIMRUNNING 0
#define SIMFINISHED 1
#define SIMTERM 2
#define SIMERROR 3
#define MAXPROCESSES 256

typedef struct
{
    char traceFile[1024];
    int traceOn;
    char logFile[1024];
    int logOn;
    double today;
    double finish;
    double step;
    int status;
} TProcess;

static TProcess processes[MAXPROCESSES + 1];
static unsigned int lastId = 0;

static TProcess *process(unsigned int instance)
{
    return (instance > 0 && instance <= lastId) ? &processes[instance] : NULL;
}

static void writeLine(int isOn, const char *fileName, const char *line, double value)
{
    FILE *f;
    if (isOn && fileName[0] != '\0' && (f = fopen(fileName, "a")) != NULL)
    {
        fprintf(f, "%s %.1f\n", line, value);
        fclose(f);
    }
}

/* The <val> of the init of that name, read from text; 0 when there is none. */
static int initValue(const char *text, const char *name, char *value, size_t size)
{
    char key[64];
    const char *start, *end;
    snprintf(key, sizeof key, "name=\"%s\"", name);
    if ((start = strstr(text, key)) == NULL || (start = strstr(start, "<val>")) == NULL)
        return 0;
    start += 5;
    if ((end = strstr(start, "</val>")) == NULL || (size_t)(end - start) >= size)
        return 0;
    memcpy(value, start, end - start);
    value[end - start] = '\0';
    return 1;
}

/* "yyyy/m/d" as a Julian date; 0 when it can't be read */
static double julianDate(const char *date)
{
    int year, month, day, a, y, m;
    if (sscanf(date, " %d/%d/%d", &year, &month, &day) != 3)
        return 0;
    a = (14 - month) / 12;
    y = year + 4800 - a;
    m = month + 12 * a - 3;
    return day + (153 * m + 2) / 5 + 365 * y + y / 4 - y / 100 + y / 400 - 32045 - 0.5;
}

unsigned int _protCreateProcess(void)
{
    if (lastId >= MAXPROCESSES)
        return 0;
    lastId++;
    memset(&processes[lastId], 0, sizeof(TProcess));
    processes[lastId].status = SIMERROR;
    return lastId;
}

void _protTraceConfig(unsigned int instance, const char *sFile, int on, int useNames, int fullMsgs,
    int connections, int showTimes, double startTrace, double endTrace)
{
    TProcess *p = process(instance);
    if (p != NULL)
    {
        snprintf(p->traceFile, sizeof p->traceFile, "%s", sFile ? sFile : "");
        p->traceOn = on;
    }
}

void _protLogConfig(unsigned int instance, const char *sFile, int on)
{
    TProcess *p = process(instance);
    if (p != NULL)
    {
        snprintf(p->logFile, sizeof p->logFile, "%s", sFile ? sFile : "");
        p->logOn = on;
    }
}

/* Reads start, finish and timestep (days) from the time server's init section. */
void _protBeginRun(unsigned int instance, const char *sdmlScript)
{
    TProcess *p = process(instance);
    const char *timeServer;
    char value[64];
    if (p == NULL)
        return;
    p->status = SIMERROR;
    timeServer = strstr(sdmlScript, "class=\"time server\"");
    if (timeServer != NULL && initValue(timeServer, "start", value, sizeof value) && (p->today = julianDate(value)) > 0
        && initValue(timeServer, "finish", value, sizeof value) && (p->finish = julianDate(value)) > 0)
    {
        p->step = (initValue(timeServer, "timestep", value, sizeof value) && atoi(value) > 1) ? atoi(value) : 1;
        p->status = SIMRUNNING;
        writeLine(p->logOn, p->logFile, "run begun: start", p->today);
    }
}

void _protEndRun(unsigned int instance)
{
    TProcess *p = process(instance);
    if (p != NULL)
    {
        p->status = SIMTERM;
        writeLine(p->logOn, p->logFile, "run terminated at", p->today);
    }
}

void _protDestroy(unsigned int instance)
{
    TProcess *p = process(instance);
    if (p != NULL)
        p->status = SIMERROR;
}

/* The current date and SIMRUNNING, stepping on by the timestep; SIMFINISHED once past the
   finish. */
int _protGetToday(unsigned int instance, double *currentDate)
{
    TProcess *p = process(instance);
    *currentDate = 0;
    if (p == NULL)
        return SIMERROR;
    if (p->status == SIMRUNNING)
    {
        if (p->today > p->finish)
        {
            p->status = SIMFINISHED;
            writeLine(p->logOn, p->logFile, "run finished at", p->finish);
        }
        else
        {
            *currentDate = p->today;
            writeLine(p->traceOn, p->traceFile, "today", p->today);
            p->today += p->step;
        }
    }
    return p->status;
}
