/*
 * Stand-in for an RP1210 vendor library and the adapter behind it; no adapter is attached here.
 * Built once under the vendor name that the program's setting names and once as SOFTRP32.
 * It is a plain adapter whose answers come from its own state:
 *  - clients (device 1 for the vehicle protocols, device 100 for WIRELESS_CONFIG) are handed out
 *    and checked; a message sent goes to the other clients, and to the sender when echo is on,
 *    as on a loopback bus, once a client's filters pass;
 *  - ioctl parameters are stored and read back; the K-line inits answer with the bytes sent, as
 *    the single wire echoes them; bus statistics are counted from the traffic (a frame that no
 *    other client takes gets no acknowledge and counts as an error frame);
 *  - the wireless module (device 100) keeps its memory in the file named by
 *    PELRORIA_ADAPTER_STATE (default rp1210-adapter.state), so it outlives a load of the library.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define MAX_CLIENTS 16
#define QUEUE_LEN 32
#define MAX_MESSAGE 2048
#define MAX_PARAMS 64
#define WIRELESS_DEVICE 100
#define CONFIG_RECORD 350
#define CAN_BITS_PER_SECOND 250000.0

enum {
    NO_ERRORS = 0, ERR_INVALID_CLIENT_ID = 129, ERR_CLIENT_AREA_FULL = 131, ERR_INVALID_DEVICE = 134,
    ERR_INVALID_PROTOCOL = 136, ERR_MESSAGE_TOO_LONG = 141, ERR_HARDWARE_NOT_RESPONDING = 142,
    ERR_COMMAND_NOT_SUPPORTED = 143, ERR_INVALID_COMMAND = 144, ERR_CODE_NOT_FOUND = 154,
    ERR_INVALID_IOCTL_ID = 600, ERR_NULL_PARAMETER = 601
};

static const struct { short code; const char *text; } error_texts[] = {
    {NO_ERRORS, "No error"},
    {128, "The library is not initialized"},
    {ERR_INVALID_CLIENT_ID, "Invalid client id"},
    {130, "Client already connected"},
    {ERR_CLIENT_AREA_FULL, "No more clients can connect"},
    {ERR_INVALID_DEVICE, "Invalid device"},
    {ERR_INVALID_PROTOCOL, "Invalid protocol"},
    {ERR_MESSAGE_TOO_LONG, "Message too long"},
    {ERR_HARDWARE_NOT_RESPONDING, "The adapter is not responding"},
    {ERR_COMMAND_NOT_SUPPORTED, "Command not supported"},
    {ERR_INVALID_COMMAND, "Invalid command"},
    {ERR_CODE_NOT_FOUND, "Error code not found"},
    {ERR_INVALID_IOCTL_ID, "Invalid ioctl id"},
    {ERR_NULL_PARAMETER, "Null parameter"},
};

typedef struct { uint32_t count; uint8_t *bytes; } SBYTE_ARRAY;
typedef struct { uint32_t parameter, value; } SCONFIG;
typedef struct { uint32_t count; SCONFIG *items; } SCONFIG_LIST;
#pragma pack(push, 1)
typedef struct { uint8_t pin_base; uint32_t message_code; uint16_t pin_voltage; } PIN_VOLTAGE;
#pragma pack(pop)

typedef struct {
    int used, device, echo, pass;
    char protocol[32];
    short last_error;
    int head, count;
    short lengths[QUEUE_LEN];
    uint8_t queue[QUEUE_LEN][MAX_MESSAGE];
} client;

static client clients[MAX_CLIENTS];
static SCONFIG params[MAX_PARAMS];
static int param_count;
static uint8_t eol[256];
static uint32_t eol_length;
static struct { double bits, peak; uint32_t error_frames; double since; } stats;

/* The wireless module's memory, kept in the state file. */
static struct {
    int present, type, wifi, pairing, supply_mv;
    uint8_t wifi_mac[6], bt_mac[6];
    char firmware[128], wifi_driver[33], bt_driver[33];
    uint8_t config[2046];
    int config_length;
} module;

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static const char *state_path(void)
{
    const char *p = getenv("PELRORIA_ADAPTER_STATE");
    return p && *p ? p : "rp1210-adapter.state";
}

static void hex_to_bytes(const char *hex, uint8_t *out, int max, int *length)
{
    int n = 0;
    unsigned int b;
    while (n < max && sscanf(hex + 2 * n, "%2x", &b) == 1)
        out[n++] = (uint8_t)b;
    if (length)
        *length = n;
}

/* Factory settings: Station mode with DHCP, WiFi disabled, named after the end of the WiFi MAC. */
static void factory_config(void)
{
    memset(module.config, 0, sizeof(module.config));
    snprintf((char *)module.config, 33, "PLR-%02X%02X%02X", module.wifi_mac[3], module.wifi_mac[4], module.wifi_mac[5]);
    module.config[66] = 1;    /* security type Disabled */
    module.config[333] = 1;   /* DHCP */
    module.config_length = CONFIG_RECORD;
}

static void load_module(void)
{
    char line[8192];
    memset(&module, 0, sizeof(module));
    module.present = 1;
    module.type = 1;
    module.supply_mv = 12000;
    hex_to_bytes("020000000001", module.wifi_mac, 6, NULL);
    hex_to_bytes("020000000002", module.bt_mac, 6, NULL);
    factory_config();
    FILE *f = fopen(state_path(), "r");
    if (!f)
        return;
    while (fgets(line, sizeof(line), f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *value = strchr(line, '=');
        if (!value)
            continue;
        *value++ = 0;
        if (!strcmp(line, "present")) module.present = atoi(value);
        else if (!strcmp(line, "type")) module.type = atoi(value);
        else if (!strcmp(line, "wifi")) module.wifi = atoi(value);
        else if (!strcmp(line, "pairing")) module.pairing = atoi(value);
        else if (!strcmp(line, "supply_mv")) module.supply_mv = atoi(value);
        else if (!strcmp(line, "wifi_mac")) hex_to_bytes(value, module.wifi_mac, 6, NULL);
        else if (!strcmp(line, "bt_mac")) hex_to_bytes(value, module.bt_mac, 6, NULL);
        else if (!strcmp(line, "firmware")) snprintf(module.firmware, sizeof(module.firmware), "%s", value);
        else if (!strcmp(line, "wifi_driver")) snprintf(module.wifi_driver, sizeof(module.wifi_driver), "%s", value);
        else if (!strcmp(line, "bt_driver")) snprintf(module.bt_driver, sizeof(module.bt_driver), "%s", value);
        else if (!strcmp(line, "config")) hex_to_bytes(value, module.config, sizeof(module.config), &module.config_length);
    }
    fclose(f);
}

static void save_module(void)
{
    FILE *f = fopen(state_path(), "w");
    if (!f)
        return;
    fprintf(f, "present=%d\ntype=%d\nwifi=%d\npairing=%d\nsupply_mv=%d\n", module.present, module.type,
            module.wifi, module.pairing, module.supply_mv);
    fprintf(f, "wifi_mac=");
    for (int i = 0; i < 6; i++) fprintf(f, "%02X", module.wifi_mac[i]);
    fprintf(f, "\nbt_mac=");
    for (int i = 0; i < 6; i++) fprintf(f, "%02X", module.bt_mac[i]);
    fprintf(f, "\nfirmware=%s\nwifi_driver=%s\nbt_driver=%s\nconfig=", module.firmware, module.wifi_driver, module.bt_driver);
    for (int i = 0; i < module.config_length; i++) fprintf(f, "%02X", module.config[i]);
    fprintf(f, "\n");
    fclose(f);
}

static client *get_client(short id)
{
    return id >= 0 && id < MAX_CLIENTS && clients[id].used ? &clients[id] : NULL;
}

static short fail(client *c, short code)
{
    if (c)
        c->last_error = code;
    return code;
}

static int known_protocol(const char *protocol)
{
    static const char *names[] = {"J1939", "CAN", "J1708", "ISO15765", "J1850", "ISO9141", "KWP2000", "PLC"};
    size_t len = strcspn(protocol, ":");
    for (size_t i = 0; i < sizeof(names) / sizeof(names[0]); i++)
        if (strlen(names[i]) == len && strncasecmp(protocol, names[i], len) == 0)
            return 1;
    return 0;
}

short RP1210_ClientConnect(void *hwnd, short device, const char *protocol, int tx, int rx, short packetize)
{
    (void)hwnd; (void)tx; (void)rx; (void)packetize;
    if (device != 1 && device != WIRELESS_DEVICE)
        return ERR_INVALID_DEVICE;
    if (!protocol || (device == WIRELESS_DEVICE ? strcmp(protocol, "WIRELESS_CONFIG") != 0 : !known_protocol(protocol)))
        return ERR_INVALID_PROTOCOL;
    load_module();
    if (!module.present)
        return ERR_HARDWARE_NOT_RESPONDING;
    for (short id = 0; id < MAX_CLIENTS; id++) {
        if (!clients[id].used) {
            memset(&clients[id], 0, sizeof(client));
            clients[id].used = 1;
            clients[id].device = device;
            snprintf(clients[id].protocol, sizeof(clients[id].protocol), "%.*s", (int)strcspn(protocol, ":"), protocol);
            if (stats.since == 0)
                stats.since = now();
            return id;
        }
    }
    return ERR_CLIENT_AREA_FULL;
}

short RP1210_ClientDisconnect(short id)
{
    client *c = get_client(id);
    if (!c)
        return ERR_INVALID_CLIENT_ID;
    c->used = 0;
    return NO_ERRORS;
}

static double load_percent(void)
{
    double elapsed = now() - stats.since;
    return stats.bits / ((elapsed < 1 ? 1 : elapsed) * CAN_BITS_PER_SECOND) * 100.0;
}

short RP1210_SendMessage(short id, const uint8_t *message, short size, short notify, short block)
{
    (void)notify; (void)block;
    client *c = get_client(id);
    if (!c)
        return ERR_INVALID_CLIENT_ID;
    if (size < 0 || size > MAX_MESSAGE - 4)
        return fail(c, ERR_MESSAGE_TOO_LONG);
    int acknowledged = 0;
    uint32_t stamp = (uint32_t)(now() * 1000);
    for (int i = 0; i < MAX_CLIENTS; i++) {
        client *r = &clients[i];
        if (!r->used || strcmp(r->protocol, c->protocol) != 0 || (r == c && !c->echo) || !r->pass)
            continue;
        if (r != c)
            acknowledged = 1;
        if (r->count == QUEUE_LEN)
            continue;
        int slot = (r->head + r->count++) % QUEUE_LEN;
        /* A message is read back behind a 4-byte big-endian timestamp in milliseconds. */
        r->queue[slot][0] = stamp >> 24; r->queue[slot][1] = stamp >> 16;
        r->queue[slot][2] = stamp >> 8; r->queue[slot][3] = stamp;
        memcpy(r->queue[slot] + 4, message, size);
        r->lengths[slot] = size + 4;
    }
    stats.bits += 47 + 8 * (size > 8 ? 8 : size);
    if (!acknowledged)
        stats.error_frames++;
    double load = load_percent();
    if (load > stats.peak)
        stats.peak = load;
    return NO_ERRORS;
}

short RP1210_ReadMessage(short id, uint8_t *message, short size, short block)
{
    (void)block;
    client *c = get_client(id);
    if (!c)
        return ERR_INVALID_CLIENT_ID;
    if (c->count == 0)
        return 0;
    short length = c->lengths[c->head];
    if (length > size)
        return fail(c, ERR_MESSAGE_TOO_LONG);
    memcpy(message, c->queue[c->head], length);
    c->head = (c->head + 1) % QUEUE_LEN;
    c->count--;
    return length;
}

static void clear_stats(void)
{
    memset(&stats, 0, sizeof(stats));
    stats.since = now();
}

static void copy_field(uint8_t **p, const void *src, size_t width)
{
    memset(*p, 0, width);
    memcpy(*p, src, strnlen(src, width - 1));
    *p += width;
}

static short wireless_command(client *c, short command, uint8_t *buffer, short size)
{
    load_module();
    switch (command) {
    case 0x134: /* module type */
        if (size < 1) return fail(c, ERR_MESSAGE_TOO_LONG);
        buffer[0] = (uint8_t)module.type;
        return NO_ERRORS;
    case 304: /* read the configuration record behind its 2-byte length */
        if (size < module.config_length + 2) return fail(c, ERR_MESSAGE_TOO_LONG);
        buffer[0] = module.config_length & 0xFF;
        buffer[1] = module.config_length >> 8;
        memcpy(buffer + 2, module.config, module.config_length);
        return NO_ERRORS;
    case 307: /* store a configuration record */
        if (size <= 0 || size > (short)sizeof(module.config)) return fail(c, ERR_MESSAGE_TOO_LONG);
        memcpy(module.config, buffer, size);
        module.config_length = size;
        break;
    case 306:
        factory_config();
        break;
    case 309:
        if (size < 1) return fail(c, ERR_INVALID_COMMAND);
        module.wifi = buffer[0] != 0;
        break;
    case 310: { /* name, firmware, WiFi MAC, WiFi driver, Bluetooth MAC, Bluetooth driver */
        if (size < 2 + 33 + 128 + 6 + 33 + 6 + 33) return fail(c, ERR_MESSAGE_TOO_LONG);
        uint8_t *p = buffer + 2;
        copy_field(&p, module.config, 33);
        copy_field(&p, module.firmware, 128);
        memcpy(p, module.wifi_mac, 6); p += 6;
        copy_field(&p, module.wifi_driver, 33);
        memcpy(p, module.bt_mac, 6); p += 6;
        copy_field(&p, module.bt_driver, 33);
        buffer[0] = (p - buffer - 2) & 0xFF;
        buffer[1] = (p - buffer - 2) >> 8;
        return NO_ERRORS;
    }
    default:
        return fail(c, ERR_COMMAND_NOT_SUPPORTED);
    }
    save_module();
    return NO_ERRORS;
}

short RP1210_SendCommand(short command, short id, uint8_t *buffer, short size)
{
    client *c = get_client(id);
    if (!c)
        return ERR_INVALID_CLIENT_ID;
    if (c->device == WIRELESS_DEVICE)
        return wireless_command(c, command, buffer, size);
    switch (command) {
    case 3: c->pass = 1; return NO_ERRORS;
    case 0x11: c->pass = 0; return NO_ERRORS;
    case 0x10:
        if (size != 1) return fail(c, ERR_INVALID_COMMAND);
        c->echo = buffer[0] != 0;
        return NO_ERRORS;
    case 304: case 305: clear_stats(); return NO_ERRORS; /* SOFTRP32 statistics */
    case 306: case 307: return NO_ERRORS;
    default: return fail(c, ERR_COMMAND_NOT_SUPPORTED);
    }
}

short RP1210_ReadSerialNumber(short id, char *serial)
{
    if (!get_client(id))
        return ERR_INVALID_CLIENT_ID;
    snprintf(serial, 17, "PLR%02X%02X%02X%02X%02X%02X", module.wifi_mac[0], module.wifi_mac[1], module.wifi_mac[2],
             module.wifi_mac[3], module.wifi_mac[4], module.wifi_mac[5]);
    return NO_ERRORS;
}

void RP1210_ReadVersion(char *dll_major, char *dll_minor, char *api_major, char *api_minor)
{
    strcpy(dll_major, "1");
    strcpy(dll_minor, "0");
    strcpy(api_major, "3");
    strcpy(api_minor, "0");
}

short RP1210_ReadDetailedVersion(short id, char *api, char *dll, char *firmware)
{
    if (!get_client(id))
        return ERR_INVALID_CLIENT_ID;
    strcpy(api, "3.0");
    strcpy(dll, "1.0");
    snprintf(firmware, 80, "%.79s", module.firmware);
    return NO_ERRORS;
}

static const char *error_text(short code)
{
    for (size_t i = 0; i < sizeof(error_texts) / sizeof(error_texts[0]); i++)
        if (error_texts[i].code == code)
            return error_texts[i].text;
    return NULL;
}

short RP1210_GetErrorMsg(short code, char *description)
{
    const char *text = error_text(code);
    if (!text)
        return ERR_CODE_NOT_FOUND;
    strcpy(description, text);
    return NO_ERRORS;
}

short RP1210_GetLastErrorMsg(short code, int *sub_error, char *description, short id)
{
    client *c = get_client(id);
    if (!c)
        return ERR_INVALID_CLIENT_ID;
    const char *text = error_text(code);
    if (!text)
        return ERR_CODE_NOT_FOUND;
    strcpy(description, text);
    *sub_error = c->last_error;
    return NO_ERRORS;
}

short RP1210_GetHardwareStatus(short id, uint8_t *buffer, short size, short block)
{
    (void)block;
    if (!get_client(id))
        return ERR_INVALID_CLIENT_ID;
    if (size < 16)
        return ERR_MESSAGE_TOO_LONG;
    int connected = 0;
    for (int i = 0; i < MAX_CLIENTS; i++)
        connected += clients[i].used;
    memset(buffer, 0, size);
    buffer[0] = 0x03; /* device located, device active */
    buffer[1] = (uint8_t)connected;
    return NO_ERRORS;
}

static uint32_t *find_param(uint32_t parameter, int create)
{
    for (int i = 0; i < param_count; i++)
        if (params[i].parameter == parameter)
            return &params[i].value;
    if (!create || param_count == MAX_PARAMS)
        return NULL;
    params[param_count].parameter = parameter;
    params[param_count].value = 0;
    return &params[param_count++].value;
}

short RP1210_Ioctl(short id, uint32_t ioctl, void *input, void *output)
{
    client *c = get_client(id);
    if (!c)
        return ERR_INVALID_CLIENT_ID;
    switch (ioctl) {
    case 1: case 2: { /* get / set config */
        SCONFIG_LIST *list = input;
        if (!list) return fail(c, ERR_NULL_PARAMETER);
        for (uint32_t i = 0; i < list->count; i++) {
            SCONFIG *item = &list->items[i];
            if (item->parameter == 0x10003 || item->parameter == 0x10004) { /* pairing mode, reset */
                load_module();
                if (ioctl == 1) {
                    item->value = item->parameter == 0x10003 ? (uint32_t)module.pairing : 0;
                    continue;
                }
                module.pairing = item->parameter == 0x10003 ? item->value != 0 : 0;
                if (item->parameter == 0x10004)
                    memset(clients, 0, sizeof(clients));
                save_module();
            } else if (ioctl == 1) {
                uint32_t *value = find_param(item->parameter, 0);
                item->value = value ? *value : 0;
            } else {
                uint32_t *value = find_param(item->parameter, 1);
                if (value) *value = item->value;
            }
        }
        return NO_ERRORS;
    }
    case 4: case 5: { /* five baud and fast init: the K-line echoes what was sent */
        SBYTE_ARRAY *in = input, *out = output;
        if (!in || !out) return fail(c, ERR_NULL_PARAMETER);
        uint32_t n = in->count < out->count ? in->count : out->count;
        memcpy(out->bytes, in->bytes, n);
        out->count = n;
        return NO_ERRORS;
    }
    case 6: {
        SBYTE_ARRAY *in = input;
        if (!in || in->count != 1 || in->bytes[0] > 2) return fail(c, ERR_INVALID_COMMAND);
        *find_param(6, 1) = in->bytes[0];
        return NO_ERRORS;
    }
    case 0x10000: { /* bus statistics: 7 error frames, 80 bus load in tenths of a percent */
        SCONFIG_LIST *list = input;
        if (!list) return fail(c, ERR_NULL_PARAMETER);
        for (uint32_t i = 0; i < list->count; i++) {
            SCONFIG *item = &list->items[i];
            item->value = item->parameter == 7 ? stats.error_frames
                        : item->parameter == 80 ? (uint32_t)(load_percent() * 10 + 0.5) : 0;
        }
        return NO_ERRORS;
    }
    case 0x10001:
        clear_stats();
        return NO_ERRORS;
    case 0x10002: { /* end-of-line configuration: written with input, read with output */
        SBYTE_ARRAY *in = input, *out = output;
        if (in) {
            if (in->count > sizeof(eol)) return fail(c, ERR_MESSAGE_TOO_LONG);
            memcpy(eol, in->bytes, in->count);
            eol_length = in->count;
        } else if (out) {
            uint32_t n = eol_length < out->count ? eol_length : out->count;
            memcpy(out->bytes, eol, n);
            out->count = n;
        } else {
            return fail(c, ERR_NULL_PARAMETER);
        }
        return NO_ERRORS;
    }
    case 0x10010: { /* pin voltage: the adapter reads its supply on every pin */
        PIN_VOLTAGE *pin = input;
        if (!pin) return fail(c, ERR_NULL_PARAMETER);
        pin->pin_voltage = (uint16_t)module.supply_mv;
        return NO_ERRORS;
    }
    default:
        return fail(c, ERR_INVALID_IOCTL_ID);
    }
}

short ReadDataBusStats(short id, int *error_frames, float *error_frames_per_sec, float *load, float *peak)
{
    if (!get_client(id))
        return ERR_INVALID_CLIENT_ID;
    double elapsed = now() - stats.since;
    *error_frames = (int)stats.error_frames;
    *error_frames_per_sec = (float)(stats.error_frames / (elapsed < 1 ? 1 : elapsed));
    *load = (float)load_percent();
    *peak = (float)stats.peak;
    return NO_ERRORS;
}
