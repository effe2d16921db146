/* Stand-in for RyzenAdj's library (libryzenadj), a device library that reads the SMU: the text file
   named by RYZENADJ_STANDIN_VALUES stands for the SMU, read at init_table and at every refresh_table.
   Lines, blank ones and text after '#' ignored:
       <name> <value>            a getter's value: "tctl_temp_value 71.5" answers get_tctl_temp_value
       <name> <index> <value>    a per-core getter's value: "core_clk 0 4650"
       table_ver <version>       the PM table version, e.g. 0x380804
       table_size <bytes>        the PM table size
       table <index> <value>     the PM table's 32-bit float at byte 4 * index (others read 0)
   A name missing from the file reads NaN. Without the variable, or with no file, init_ryzenadj
   returns NULL, as on a machine without the driver. */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    char *text;
    uint32_t version;
    size_t size;
    float *table;
} RyzenAdj;

/* The value of the line "<name> <value>" (index < 0) or "<name> <index> <value>"; NaN where none. */
static double lookup(const RyzenAdj *ry, const char *name, long index)
{
    size_t length = strlen(name);
    /* refresh_table ends every line of the text with '\n'. */
    for (const char *line = ry->text; *line; line = strchr(line, '\n') + 1) {
        char *end;
        if (strncmp(line, name, length) != 0 || (line[length] != ' ' && line[length] != '\t'))
            continue;
        const char *rest = line + length;
        if (index >= 0) {
            long found = strtol(rest, &end, 10);
            if (end == rest || found != index) continue;
            rest = end;
        }
        double value = strtod(rest, &end);
        if (end != rest) return value;
    }
    return NAN;
}

static FILE *open_values(void)
{
    const char *path = getenv("RYZENADJ_STANDIN_VALUES");
    return path ? fopen(path, "r") : NULL;
}

int refresh_table(RyzenAdj *ry)
{
    FILE *f = open_values();
    if (!f) return -1;
    free(ry->text);
    ry->text = calloc(1, 1);
    size_t used = 0;
    char line[512];
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "#\r\n")] = '\0';
        size_t n = strlen(line);
        ry->text = realloc(ry->text, used + n + 2);
        memcpy(ry->text + used, line, n);
        used += n;
        ry->text[used++] = '\n';
        ry->text[used] = '\0';
    }
    fclose(f);

    double version = lookup(ry, "table_ver", -1), size = lookup(ry, "table_size", -1);
    ry->version = isnan(version) ? 0 : (uint32_t)version;
    ry->size = isnan(size) ? 0 : (size_t)size;
    free(ry->table);
    ry->table = calloc(ry->size / sizeof(float) + 1, sizeof(float));
    for (const char *line = ry->text; *line; line = strchr(line, '\n') + 1) {
        long index;
        double value;
        if (sscanf(line, "table %ld %lf", &index, &value) == 2 && index >= 0 && (size_t)index < ry->size / sizeof(float))
            ry->table[index] = (float)value;
    }
    return 0;
}

RyzenAdj *init_ryzenadj(void)
{
    FILE *f = open_values();
    if (!f) return NULL;
    fclose(f);
    return calloc(1, sizeof(RyzenAdj));
}

int init_table(RyzenAdj *ry) { return refresh_table(ry); }

void cleanup_ryzenadj(RyzenAdj *ry)
{
    free(ry->text);
    free(ry->table);
    free(ry);
}

uint32_t get_table_ver(RyzenAdj *ry) { return ry->version; }
size_t get_table_size(RyzenAdj *ry) { return ry->size; }
float *get_table_values(RyzenAdj *ry) { return ry->table; }

#define VALUE(name) float get_##name(RyzenAdj *ry) { return (float)lookup(ry, #name, -1); }
#define CORE_VALUE(name) float get_##name(RyzenAdj *ry, uint32_t core) { return (float)lookup(ry, #name, core); }

VALUE(tctl_temp_value)
VALUE(tctl_temp)
VALUE(fclk)
VALUE(mem_clk)
VALUE(socket_power)
VALUE(soc_power)
VALUE(soc_volt)
VALUE(fast_value)
VALUE(fast_limit)
VALUE(stapm_value)
VALUE(stapm_limit)
VALUE(vrm_current_value)
VALUE(vrm_current)
VALUE(vrmmax_current_value)
VALUE(vrmmax_current)
CORE_VALUE(core_clk)
CORE_VALUE(core_power)
CORE_VALUE(core_temp)
CORE_VALUE(core_volt)
