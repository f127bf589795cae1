/*
 * Stand-in for the Windows Bluetooth API (bthprops.cpl) with one radio; there is no radio here.
 * The devices in range come from its own state, never fixed answers:
 *  - the file PELRORIA_BT_DEVICES names, one device a line: "001A2B3C4D5E Name";
 *  - the USB adapter of the RP1210 stand-in while its pairing mode is on, under its configured
 *    name and Bluetooth address (read from the file PELRORIA_ADAPTER_STATE names).
 * Pairings are remembered across runs in the file PELRORIA_BT_PAIRINGS names (default
 * bluetooth-pairings.state), as Windows remembers them.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define ERROR_NOT_FOUND 1168
#define MAX_DEVICES 64

typedef struct { uint16_t year, month, day_of_week, day, hour, minute, second, milliseconds; } SYSTEMTIME;
typedef struct {
    int size;
    uint64_t address;
    uint32_t class_of_device;
    int connected, remembered, authenticated;
    SYSTEMTIME last_seen, last_used;
    uint16_t name[248];
} BLUETOOTH_DEVICE_INFO;
typedef struct {
    int size, return_authenticated, return_remembered, return_unknown, return_connected, issue_inquiry;
    uint8_t timeout_multiplier;
    void *radio;
} BLUETOOTH_DEVICE_SEARCH_PARAMS;

typedef struct { uint64_t address; char name[248]; int remembered; } device;
typedef struct { device found[MAX_DEVICES]; int count, next; } device_find;

static int radio_token;
static int radio_find_token;

static const char *env_or(const char *name, const char *fallback)
{
    const char *value = getenv(name);
    return value && *value ? value : fallback;
}

static int read_devices(const char *path, device *out, int max)
{
    char line[512];
    int n = 0;
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f)
        return 0;
    while (n < max && fgets(line, sizeof(line), f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *space = strchr(line, ' ');
        if (!space)
            continue;
        *space = 0;
        out[n].address = strtoull(line, NULL, 16);
        out[n].remembered = 0;
        snprintf(out[n].name, sizeof(out[n].name), "%s", space + 1);
        n++;
    }
    fclose(f);
    return n;
}

static void write_devices(const char *path, device *list, int count)
{
    FILE *f = fopen(path, "w");
    if (!f)
        return;
    for (int i = 0; i < count; i++)
        fprintf(f, "%012llX %s\n", (unsigned long long)list[i].address, list[i].name);
    fclose(f);
}

/* The USB adapter in pairing mode, or 0. */
static int pairing_adapter(device *out)
{
    char line[8192];
    int pairing = 0;
    out->address = 0;
    out->remembered = 0;
    out->name[0] = 0;
    FILE *f = fopen(env_or("PELRORIA_ADAPTER_STATE", "rp1210-adapter.state"), "r");
    if (!f)
        return 0;
    while (fgets(line, sizeof(line), f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!strncmp(line, "pairing=", 8))
            pairing = atoi(line + 8);
        else if (!strncmp(line, "bt_mac=", 7))
            out->address = strtoull(line + 7, NULL, 16);
        else if (!strncmp(line, "config=", 7)) {
            unsigned int b;
            int i;
            for (i = 0; i < 32 && sscanf(line + 7 + 2 * i, "%2x", &b) == 1 && b; i++)
                out->name[i] = (char)b;
            out->name[i] = 0;
        }
    }
    fclose(f);
    return pairing && out->address;
}

static int in_range(device *out, int max)
{
    int n = read_devices(getenv("PELRORIA_BT_DEVICES"), out, max - 1);
    if (pairing_adapter(&out[n]))
        n++;
    return n;
}

static int find_device(device *list, int count, uint64_t address)
{
    for (int i = 0; i < count; i++)
        if (list[i].address == address)
            return i;
    return -1;
}

void *BluetoothFindFirstRadio(const int *params, void **radio)
{
    (void)params;
    *radio = &radio_token;
    return &radio_find_token;
}

int BluetoothFindNextRadio(void *find, void **radio)
{
    (void)find; (void)radio;
    return 0; /* the only radio came with BluetoothFindFirstRadio */
}

int BluetoothFindRadioClose(void *find) { return find == &radio_find_token; }

static void fill_info(BLUETOOTH_DEVICE_INFO *info, device *d)
{
    memset(&info->address, 0, sizeof(*info) - sizeof(info->size));
    info->address = d->address;
    info->remembered = info->authenticated = d->remembered;
    for (int i = 0; i < 247 && d->name[i]; i++)
        info->name[i] = (unsigned char)d->name[i];
}

int BluetoothFindNextDevice(void *find, BLUETOOTH_DEVICE_INFO *info);

void *BluetoothFindFirstDevice(const BLUETOOTH_DEVICE_SEARCH_PARAMS *params, BLUETOOTH_DEVICE_INFO *info)
{
    device range[MAX_DEVICES], paired[MAX_DEVICES];
    int n_range = in_range(range, MAX_DEVICES);
    int n_paired = read_devices(env_or("PELRORIA_BT_PAIRINGS", "bluetooth-pairings.state"), paired, MAX_DEVICES);
    device_find *find = calloc(1, sizeof(device_find));
    for (int i = 0; i < n_paired; i++)
        paired[i].remembered = 1;
    if (params->return_remembered || params->return_authenticated)
        for (int i = 0; i < n_paired; i++)
            find->found[find->count++] = paired[i];
    if (params->return_unknown)
        for (int i = 0; i < n_range && find->count < MAX_DEVICES; i++)
            if (find_device(paired, n_paired, range[i].address) < 0)
                find->found[find->count++] = range[i];
    if (!BluetoothFindNextDevice(find, info)) {
        free(find);
        return NULL;
    }
    return find;
}

int BluetoothFindNextDevice(void *handle, BLUETOOTH_DEVICE_INFO *info)
{
    device_find *find = handle;
    if (find->next >= find->count)
        return 0;
    fill_info(info, &find->found[find->next++]);
    return 1;
}

int BluetoothFindDeviceClose(void *find)
{
    free(find);
    return 1;
}

/* Forgets a pairing. */
uint32_t BluetoothRemoveDevice(const uint64_t *address)
{
    device paired[MAX_DEVICES];
    const char *path = env_or("PELRORIA_BT_PAIRINGS", "bluetooth-pairings.state");
    int n = read_devices(path, paired, MAX_DEVICES);
    int at = find_device(paired, n, *address);
    if (at < 0)
        return ERROR_NOT_FOUND;
    paired[at] = paired[--n];
    write_devices(path, paired, n);
    return ERROR_SUCCESS;
}

/* Pairs with a device in range; the user is taken to accept. */
uint32_t BluetoothAuthenticateDeviceEx(void *parent, void *radio, BLUETOOTH_DEVICE_INFO *info, void *oob, int requirements)
{
    (void)parent; (void)radio; (void)oob; (void)requirements;
    device range[MAX_DEVICES], paired[MAX_DEVICES];
    const char *path = env_or("PELRORIA_BT_PAIRINGS", "bluetooth-pairings.state");
    int n_range = in_range(range, MAX_DEVICES);
    int at = find_device(range, n_range, info->address);
    if (at < 0)
        return ERROR_DEVICE_NOT_CONNECTED;
    int n = read_devices(path, paired, MAX_DEVICES);
    if (find_device(paired, n, info->address) < 0 && n < MAX_DEVICES) {
        paired[n++] = range[at];
        write_devices(path, paired, n);
    }
    info->remembered = info->authenticated = 1;
    return ERROR_SUCCESS;
}
