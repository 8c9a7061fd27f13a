/*
 * Stand-in for the native kdriveExpress library, together with the KNX USB interface and the
 * devices on its bus, so that the kdrive bindings run without the hardware. It exports the
 * functions that kdriveExpressInterop declares.
 *
 * The bus is read once per process from the text file that KDRIVE_BUS names: one device a line,
 * "<area>.<line>.<device> <programming mode 0|1>", then any number of
 * "<object index>/<property id>=<hex bytes>" (a property value) and
 * "@<hex memory address>=<hex bytes>" (device memory); '#' starts a comment.
 * One USB interface is found while KDRIVE_BUS names a readable file, none otherwise.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_PORTS 256
#define MAX_DEVICES 64
#define MAX_VALUES 32
#define MAX_DATA 64

enum { OK, ERR_HANDLE, ERR_INTERFACE, ERR_NOT_OPEN, ERR_DEVICE, ERR_PROPERTY, ERR_MEMORY, ERR_PROG_MODE, ERR_LENGTH, ERR_KEY };

static const char *messages[] = {
    "no error",
    "no such access port or service port",
    "no USB interface at this index",
    "the access port is not open",
    "no device answers at this individual address",
    "the device has no such property",
    "the device has no memory at this address",
    "not exactly one device is in programming mode",
    "the data is too long",
    "no telegram callback with this key"
};

/* AccessPortEvent and CEmiCode values of the bindings */
enum { OPENING = 1, OPENED = 2, CLOSING = 3, CLOSED = 4 };
#define L_DATA_CON 0x2E

typedef void (*event_callback)(int ap, unsigned int e);
typedef void (*telegram_callback)(const unsigned char *telegram, unsigned int telegram_len);

struct value {
    int memory;              /* 1: device memory at key, 0: property at key = object index << 8 | property id */
    unsigned int key;
    unsigned char data[MAX_DATA];
    unsigned int length;
};

struct device {
    unsigned short address;
    int prog_mode;
    struct value values[MAX_VALUES];
    int value_count;
};

struct port {
    int used, open, queue, trace, interfaces;
    unsigned short address, tunnel_address;
    event_callback on_event;
    telegram_callback on_telegram;
};

struct service {
    int used, ap, connection_oriented;
};

static struct device devices[MAX_DEVICES];
static int device_count, bus_read;
static struct port ports[MAX_PORTS];
static struct service services[MAX_PORTS];

static unsigned int hex_bytes(const char *text, unsigned char *data)
{
    unsigned int n = 0, byte;
    while (n < MAX_DATA && sscanf(text + 2 * n, "%2x", &byte) == 1)
        data[n++] = (unsigned char)byte;
    return n;
}

static FILE *open_bus(void)
{
    const char *name = getenv("KDRIVE_BUS");
    return name ? fopen(name, "r") : NULL;
}

static void read_bus(void)
{
    char line[1024], *token;
    unsigned int area, ln, dev, object, property, address;
    FILE *file = open_bus();
    if (!file)
        return;
    bus_read = 1;
    while (fgets(line, sizeof line, file) && device_count < MAX_DEVICES) {
        struct device *d = &devices[device_count];
        line[strcspn(line, "#")] = 0;
        token = strtok(line, " \t\r\n");
        if (!token || sscanf(token, "%u.%u.%u", &area, &ln, &dev) != 3)
            continue;
        memset(d, 0, sizeof *d);
        d->address = (unsigned short)(area << 12 | ln << 8 | dev);
        token = strtok(NULL, " \t\r\n");
        d->prog_mode = token && atoi(token);
        while ((token = strtok(NULL, " \t\r\n")) && d->value_count < MAX_VALUES) {
            struct value *v = &d->values[d->value_count];
            const char *bytes = strchr(token, '=');
            if (!bytes)
                continue;
            if (sscanf(token, "@%x=", &address) == 1) {
                v->memory = 1;
                v->key = address;
            } else if (sscanf(token, "%u/%u=", &object, &property) == 2) {
                v->memory = 0;
                v->key = object << 8 | property;
            } else
                continue;
            v->length = hex_bytes(bytes + 1, v->data);
            d->value_count++;
        }
        device_count++;
    }
    fclose(file);
}

static struct port *port_at(int ap)
{
    return ap >= 0 && ap < MAX_PORTS && ports[ap].used ? &ports[ap] : NULL;
}

static void notify(int ap, unsigned int e)
{
    if (ports[ap].on_event)
        ports[ap].on_event(ap, e);
}

static struct service *service_at(int sp)
{
    return sp >= 0 && sp < MAX_PORTS && services[sp].used ? &services[sp] : NULL;
}

/* OK when sp is a service port whose access port is open */
static int check_service(int sp)
{
    if (!service_at(sp) || !port_at(services[sp].ap))
        return ERR_HANDLE;
    return ports[services[sp].ap].open ? OK : ERR_NOT_OPEN;
}

/* The device at the address, or NULL with the error in *error */
static struct device *device_at(int sp, unsigned short address, int *error)
{
    int i;
    if ((*error = check_service(sp)) != OK)
        return NULL;
    for (i = 0; i < device_count; i++)
        if (devices[i].address == address)
            return &devices[i];
    *error = ERR_DEVICE;
    return NULL;
}

static struct value *value_at(struct device *d, int memory, unsigned int key)
{
    int i;
    for (i = 0; i < d->value_count; i++)
        if (d->values[i].memory == memory && d->values[i].key == key)
            return &d->values[i];
    return NULL;
}

void kdrive_get_error_message(int error, char *message, unsigned int message_length)
{
    const char *text = error >= 0 && error <= ERR_KEY ? messages[error] : "unknown error";
    if (message_length > 0)
        snprintf(message, message_length, "%s", text);
}

int kdrive_set_event_callback(int ap, long long callback)
{
    if (!port_at(ap))
        return ERR_HANDLE;
    ports[ap].on_event = (event_callback)(size_t)callback;
    return OK;
}

int kdrive_ap_create(void)
{
    int ap;
    for (ap = 0; ap < MAX_PORTS; ap++)
        if (!ports[ap].used) {
            memset(&ports[ap], 0, sizeof ports[ap]);
            ports[ap].used = 1;
            return ap;
        }
    return -1;
}

int kdrive_ap_release(int ap)
{
    if (!port_at(ap))
        return ERR_HANDLE;
    ports[ap].used = 0;
    return OK;
}

unsigned int kdrive_ap_enum_usb(int ap)
{
    FILE *file;
    if (!port_at(ap))
        return 0;
    file = open_bus();
    ports[ap].interfaces = file != NULL;
    if (file)
        fclose(file);
    return ports[ap].interfaces;
}

int kdrive_ap_open_usb(int ap, unsigned int interface_index)
{
    if (!port_at(ap))
        return ERR_HANDLE;
    if (interface_index >= (unsigned int)ports[ap].interfaces)
        return ERR_INTERFACE;
    if (!bus_read)
        read_bus();
    notify(ap, OPENING);
    ports[ap].open = 1;
    notify(ap, OPENED);
    return OK;
}

int kdrive_ap_close(int ap)
{
    if (!port_at(ap))
        return ERR_HANDLE;
    if (!ports[ap].open)
        return ERR_NOT_OPEN;
    notify(ap, CLOSING);
    ports[ap].open = 0;
    notify(ap, CLOSED);
    return OK;
}

int kdrive_ap_is_open(int ap)
{
    return port_at(ap) && ports[ap].open;
}

int kdrive_ap_group_read(int ap, unsigned short address)
{
    /* The interface's confirmation of the group read it sent: standard frame, group address, no data */
    unsigned char frame[] = { L_DATA_CON, 0, 0xBC, 0xE0, 0, 0, address >> 8, address & 0xFF, 1, 0, 0 };
    unsigned int i;
    if (!port_at(ap))
        return ERR_HANDLE;
    if (!ports[ap].open)
        return ERR_NOT_OPEN;
    frame[4] = ports[ap].address >> 8;
    frame[5] = ports[ap].address & 0xFF;
    if (ports[ap].trace) {
        for (i = 0; i < sizeof frame; i++)
            printf("%02X%s", frame[i], i + 1 < sizeof frame ? " " : "\n");
        fflush(stdout);
    }
    if (ports[ap].on_telegram)
        ports[ap].on_telegram(frame, sizeof frame);
    return OK;
}

int kdrive_ap_enable_queue(int ap, int enabled)
{
    if (!port_at(ap))
        return ERR_HANDLE;
    ports[ap].queue = enabled;
    return OK;
}

int kdrive_ap_set_ind_addr(int ap, unsigned short address)
{
    if (!port_at(ap))
        return ERR_HANDLE;
    ports[ap].address = address;
    return OK;
}

int kdrive_ap_set_tunnel_ind_addr(int ap, unsigned short address)
{
    if (!port_at(ap))
        return ERR_HANDLE;
    ports[ap].tunnel_address = address;
    return OK;
}

int kdrive_ap_packet_trace_connect(int ap)
{
    if (!port_at(ap))
        return ERR_HANDLE;
    ports[ap].trace = 1;
    return OK;
}

int kdrive_ap_packet_trace_disconnect(int ap)
{
    if (!port_at(ap))
        return ERR_HANDLE;
    ports[ap].trace = 0;
    return OK;
}

/* One telegram callback a port; its key is the port's handle plus one, so never 0. */
int kdrive_ap_register_telegram_callback(int ap, long long callback, unsigned int *key)
{
    if (!port_at(ap))
        return ERR_HANDLE;
    ports[ap].on_telegram = (telegram_callback)(size_t)callback;
    *key = ap + 1;
    return OK;
}

int kdrive_ap_remove_telegram_callback(int ap, unsigned int key)
{
    if (!port_at(ap))
        return ERR_HANDLE;
    if (key != (unsigned int)ap + 1 || !ports[ap].on_telegram)
        return ERR_KEY;
    ports[ap].on_telegram = NULL;
    return OK;
}

int kdrive_sp_create(int ap)
{
    int sp;
    if (!port_at(ap))
        return -1;
    for (sp = 0; sp < MAX_PORTS; sp++)
        if (!services[sp].used) {
            services[sp].used = 1;
            services[sp].ap = ap;
            services[sp].connection_oriented = 0;
            return sp;
        }
    return -1;
}

int kdrive_sp_release(int sp)
{
    if (!service_at(sp))
        return ERR_HANDLE;
    services[sp].used = 0;
    return OK;
}

int kdrive_sp_set_co(int sp, int connection_oriented)
{
    if (!service_at(sp))
        return ERR_HANDLE;
    services[sp].connection_oriented = connection_oriented;
    return OK;
}

int kdrive_sp_is_co(int sp)
{
    return service_at(sp) && services[sp].connection_oriented;
}

static int set_prog_mode(int sp, unsigned short address, int enable)
{
    int error;
    struct device *d = device_at(sp, address, &error);
    if (!d)
        return error;
    d->prog_mode = enable != 0;
    return OK;
}

int kdrive_sp_switch_prog_mode(int sp, unsigned short address, int enable)
{
    return set_prog_mode(sp, address, enable);
}

int kdrive_sp_switch_prog_mode_property_based(int sp, unsigned short address, int enable)
{
    return set_prog_mode(sp, address, enable);
}

int kdrive_sp_switch_prog_mode_memory_mapped(int sp, unsigned short address, int enable)
{
    return set_prog_mode(sp, address, enable);
}

int kdrive_sp_restart_device_type0(int sp, unsigned short address)
{
    return set_prog_mode(sp, address, 0);
}

int kdrive_sp_ind_addr_prog_mode_read(int sp, unsigned int timeout, unsigned short *addresses, unsigned int *count)
{
    int error = check_service(sp), i;
    unsigned int found = 0;
    if (error)
        return error;
    for (i = 0; i < device_count && found < *count; i++)
        if (devices[i].prog_mode)
            addresses[found++] = devices[i].address;
    *count = found;
    return OK;
}

int kdrive_sp_ind_addr_prog_mode_write(int sp, unsigned short address)
{
    unsigned short found[2];
    unsigned int count = 2;
    int error = kdrive_sp_ind_addr_prog_mode_read(sp, 0, found, &count);
    struct device *d;
    if (error)
        return error;
    if (count != 1)
        return ERR_PROG_MODE;
    d = device_at(sp, found[0], &error);
    d->address = address;
    return OK;
}

int kdrive_sp_prop_value_read(int sp, unsigned short address, unsigned char object_index, unsigned char property_id,
                              unsigned char count, unsigned short start_index, unsigned char *data, unsigned int *data_length)
{
    int error;
    struct device *d = device_at(sp, address, &error);
    struct value *v = d ? value_at(d, 0, (unsigned int)object_index << 8 | property_id) : NULL;
    if (!d)
        return error;
    if (!v)
        return ERR_PROPERTY;
    if (v->length > *data_length)
        return ERR_LENGTH;
    memcpy(data, v->data, v->length);
    *data_length = v->length;
    return OK;
}

int kdrive_sp_prop_value_write(int sp, unsigned short address, unsigned char object_index, unsigned char property_id,
                               unsigned char count, unsigned short start_index, const unsigned char *data, unsigned int data_length)
{
    int error;
    struct device *d = device_at(sp, address, &error);
    struct value *v = d ? value_at(d, 0, (unsigned int)object_index << 8 | property_id) : NULL;
    if (!d)
        return error;
    if (!v)
        return ERR_PROPERTY;
    if (data_length > MAX_DATA)
        return ERR_LENGTH;
    memcpy(v->data, data, data_length);
    v->length = data_length;
    return OK;
}

int kdrive_sp_memory_read(int sp, unsigned short address, unsigned short memory_address, unsigned char *data, unsigned int number)
{
    int error, i;
    unsigned int n, at;
    struct device *d = device_at(sp, address, &error);
    if (!d)
        return error;
    for (n = 0; n < number; n++) {
        at = memory_address + n;
        for (i = 0; i < d->value_count; i++) {
            struct value *v = &d->values[i];
            if (v->memory && at >= v->key && at < v->key + v->length)
                break;
        }
        if (i == d->value_count)
            return ERR_MEMORY;
        data[n] = d->values[i].data[at - d->values[i].key];
    }
    return OK;
}
