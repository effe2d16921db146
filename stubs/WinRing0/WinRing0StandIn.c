/* Stand-in for the WinRing0 driver's library (WinRing0x64.dll), a driver: register values come from
   the text file named by WINRING0_STANDIN_REGISTERS, in the PawnIO stand-in's line format
   ("<space> <address> <value>", see stubs/LibreHardwareMonitor/PawnIo/PawnIoModule.cs). RdmsrTx
   reads the "msr" space by MSR index (edx:eax), ReadPciConfigDwordEx the "pci" space by
   (pciAddress << 12) | register. An unlisted register fails. Without the variable, or with no
   file, the driver doesn't load (InitializeOls false, GetDllStatus not 0). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static FILE *open_registers(void)
{
    const char *path = getenv("WINRING0_STANDIN_REGISTERS");
    return path ? fopen(path, "r") : NULL;
}

/* Hexadecimal with a 0x prefix, else decimal. */
static uint64_t parse_number(const char *text)
{
    return strncasecmp(text, "0x", 2) == 0 ? strtoull(text + 2, NULL, 16) : strtoull(text, NULL, 10);
}

static int read_register(const char *space, uint64_t address, uint64_t *value)
{
    FILE *f = open_registers();
    char line[256], name[32], addressText[32], valueText[32];
    int found = 0;
    while (f && !found && fgets(line, sizeof line, f)) {
        line[strcspn(line, "#")] = '\0';
        char extra[2];
        if (sscanf(line, "%31s %31s %31s %1s", name, addressText, valueText, extra) == 3 &&
            strcasecmp(name, space) == 0 && parse_number(addressText) == address) {
            *value = parse_number(valueText);
            found = 1;
        }
    }
    if (f) fclose(f);
    return found;
}

int InitializeOls(void)
{
    FILE *f = open_registers();
    if (f) fclose(f);
    return f != NULL;
}

void DeinitializeOls(void)
{
}

uint32_t GetDllStatus(void)
{
    return InitializeOls() ? 0 : 1;
}

/* The real call runs on the processors of the mask; here every processor reads the same file. */
int RdmsrTx(uint32_t index, uint32_t *eax, uint32_t *edx, uintptr_t threadAffinityMask)
{
    uint64_t value = 0;
    (void)threadAffinityMask;
    int ok = read_register("msr", index, &value);
    *eax = (uint32_t)value;
    *edx = (uint32_t)(value >> 32);
    return ok;
}

int ReadPciConfigDwordEx(uint32_t pciAddress, uint32_t reg, uint32_t *value)
{
    uint64_t read = 0;
    int ok = read_register("pci", ((uint64_t)pciAddress << 12) | reg, &read);
    *value = (uint32_t)read;
    return ok;
}
