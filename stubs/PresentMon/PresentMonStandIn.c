/* Stand-in for PresentMon's API over its service (PresentMonAPI2Loader.dll): every tracked process
   presents the frame times (ms, one per line) of the file named by PRESENTMON_STANDIN_FRAMES. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { APPLICATION_FPS = 62, BETWEEN_APP_START = 86 };   /* PM_METRIC values */
enum { STAT_AVG = 1, STAT_PERCENTILE_01 = 5 };            /* PM_STAT values */
enum { FAILURE = 1, NOT_TRACKED = 6, MAX_TRACKED = 64 };

typedef struct {
    int32_t metric, stat;
    uint32_t deviceId, arrayIndex;
    uint64_t dataOffset, dataSize;
} Element;

typedef struct {
    uint16_t major, minor, patch;
    char tag[22], hash[8], config[4];
} Version;

typedef struct {
    double *frames;
    size_t frameCount;
    uint32_t pids[MAX_TRACKED];
    size_t consumed[MAX_TRACKED];
    int tracked;
} Session;

typedef struct {
    Session *session;
    double windowMs;
    uint64_t count;
    Element elements[];
} Query;

static int find(const Session *s, uint32_t pid)
{
    for (int i = 0; i < s->tracked; i++)
        if (s->pids[i] == pid) return i;
    return -1;
}

/* Lays the elements out as doubles one after another and keeps a copy of them. */
static Query *make_query(Session *s, Element *elements, uint64_t count)
{
    Query *q = calloc(1, sizeof(Query) + count * sizeof(Element));
    q->session = s;
    q->count = count;
    for (uint64_t i = 0; i < count; i++) {
        elements[i].dataOffset = i * sizeof(double);
        elements[i].dataSize = sizeof(double);
        q->elements[i] = elements[i];
    }
    return q;
}

static void write_row(const Query *q, uint8_t *row, double avg, double low, double frameTime)
{
    for (uint64_t i = 0; i < q->count; i++) {
        const Element *e = &q->elements[i];
        double v = e->metric == BETWEEN_APP_START ? frameTime
                 : e->metric != APPLICATION_FPS ? 0
                 : e->stat == STAT_AVG ? avg
                 : e->stat == STAT_PERCENTILE_01 ? low : 0;
        memcpy(row + e->dataOffset, &v, sizeof v);
    }
}

static int longest_first(const void *a, const void *b)
{
    double x = *(const double *)a, y = *(const double *)b;
    return (x < y) - (x > y);
}

int pmGetApiVersion(Version *version)
{
    memset(version, 0, sizeof *version);
    strcpy(version->tag, "stand-in");
    return 0;
}

int pmOpenSession(Session **session)
{
    const char *path = getenv("PRESENTMON_STANDIN_FRAMES");
    FILE *f = path ? fopen(path, "r") : NULL;
    *session = NULL;
    if (!f) return FAILURE;
    Session *s = calloc(1, sizeof *s);
    size_t capacity = 0;
    double v;
    while (fscanf(f, "%lf", &v) == 1) {
        if (s->frameCount == capacity)
            s->frames = realloc(s->frames, (capacity = capacity * 2 + 64) * sizeof(double));
        s->frames[s->frameCount++] = v;
    }
    fclose(f);
    *session = s;
    return 0;
}

int pmCloseSession(Session *s)
{
    free(s->frames);
    free(s);
    return 0;
}

int pmStartTrackingProcess(Session *s, uint32_t pid)
{
    if (find(s, pid) >= 0) return 0;
    if (s->tracked == MAX_TRACKED) return FAILURE;
    s->pids[s->tracked] = pid;
    s->consumed[s->tracked++] = 0;
    return 0;
}

int pmStopTrackingProcess(Session *s, uint32_t pid)
{
    int i = find(s, pid);
    if (i < 0) return NOT_TRACKED;
    s->tracked--;
    s->pids[i] = s->pids[s->tracked];
    s->consumed[i] = s->consumed[s->tracked];
    return 0;
}

int pmRegisterDynamicQuery(Session *s, Query **query, Element *elements, uint64_t count,
                           double windowSizeMs, double metricOffsetMs)
{
    (void)metricOffsetMs;
    *query = make_query(s, elements, count);
    (*query)->windowMs = windowSizeMs;
    return 0;
}

int pmFreeDynamicQuery(Query *q)
{
    free(q);
    return 0;
}

/* One swap-chain row over the newest frames whose times add up to no more than the window. */
int pmPollDynamicQuery(Query *q, uint32_t pid, uint8_t *data, uint32_t *numSwapChains)
{
    const Session *s = q->session;
    size_t first = s->frameCount;
    double total = 0;
    while (first > 0 && total + s->frames[first - 1] <= q->windowMs)
        total += s->frames[--first];
    size_t n = s->frameCount - first;
    if (find(s, pid) < 0 || n == 0 || *numSwapChains == 0) {
        *numSwapChains = 0;
        return 0;
    }
    double *sorted = malloc(n * sizeof(double));
    memcpy(sorted, s->frames + first, n * sizeof(double));
    qsort(sorted, n, sizeof(double), longest_first);
    /* 1st-percentile fps: nearest rank ceil(n / 100) among the longest frame times. */
    double low = 1000.0 / sorted[(n + 99) / 100 - 1];
    free(sorted);
    write_row(q, data, n * 1000.0 / total, low, 0);
    *numSwapChains = 1;
    return 0;
}

int pmRegisterFrameQuery(Session *s, Query **query, Element *elements, uint64_t count,
                         uint32_t *blobSize)
{
    *query = make_query(s, elements, count);
    *blobSize = (uint32_t)(count * sizeof(double));
    return 0;
}

int pmConsumeFrames(Query *q, uint32_t pid, uint8_t *blobs, uint32_t *numberOfFramesToRead)
{
    Session *s = q->session;
    int i = find(s, pid);
    size_t left = i < 0 ? 0 : s->frameCount - s->consumed[i];
    if (*numberOfFramesToRead > left) *numberOfFramesToRead = (uint32_t)left;
    for (uint32_t k = 0; k < *numberOfFramesToRead; k++)
        write_row(q, blobs + k * q->count * sizeof(double), 0, 0, s->frames[s->consumed[i]++]);
    return 0;
}

int pmFreeFrameQuery(Query *q)
{
    free(q);
    return 0;
}
