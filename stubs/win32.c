/*
 * Stand-in, not part of the service: a small replacement of the Windows calls that
 * src/Hardware/Win32API.cs declares, for running the service under Mono on Linux.
 * It holds only the functions the service calls:
 *   kernel32 (loaded with LD_PRELOAD): CreateFile, CloseHandle, DeviceIoControl, GetLastError;
 *   setupapi (libsetupapi.so): the device information sets, their properties, and
 *     DIF_PROPERTYCHANGE, which disables or enables a device;
 *   advapi32 (libadvapi32.so): RegisterServiceCtrlHandlerEx;
 *   user32 (libuser32.so): RegisterDeviceNotification, UnregisterDeviceNotification.
 * The USB devices are a plain stand-in: the device list file named by EVDEVAN_USB_DEVICES (see
 * devices.txt), read again whenever it changes. The MCU board on the IIC bus answers
 * IOCTL_IIC_WRITEREAD by the rules of mcu.c.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include "mcu.h"

#define TRUE 1
#define FALSE 0
#define INVALID_HANDLE ((void *)(long)-1)

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259

#define IOCTL_USB_GET_ROOT_HUB_NAME 2229256 /* to a hub the same code asks node information */
#define IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX 2229320
#define IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION 2229264
#define IOCTL_USB_GET_NODE_CONNECTION_NAME 2229268
#define IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME 2229280
#define IOCTL_IIC_OPEN ((0x300 << 16) | 0x1400)
#define IOCTL_IIC_CLOSE ((0x300 << 16) | 0x1404)
#define IOCTL_IIC_WRITEREAD ((0x300 << 16) | 0x1410)

#define DIGCF_DEVICEINTERFACE 0x10
#define DIF_PROPERTYCHANGE 0x12
#define DICS_ENABLE 1
#define DICS_DISABLE 2
#define SPDRP_DEVICEDESC 0x0
#define SPDRP_DRIVER 0x9
#define SPDRP_LOCATION_INFORMATION 0xD
#define SERVICE_CONTROL_DEVICEEVENT 0xB
#define DBT_DEVNODES_CHANGED 0x7
#define DEVICE_NOTIFY_SERVICE_HANDLE 0x1

#define USB_CLASS_GUID "{36fc9e60-c465-11cf-8056-444553540000}"
#define MAX_NODES 128
#define CHAIN_SIZE 64

enum kind { CONTROLLER = 1, ROOT_HUB = 2, HUB = 4, DEVICE = 8 };

struct node {
    enum kind kind;
    char chain[CHAIN_SIZE];
    int ports;
    unsigned vid, pid, cls;
    int interfaces;
    unsigned char interface_class[8];
    char desc[256], manufacturer[128], product[128], serial[128];
    int disabled;
};

struct member {
    enum kind kind;
    char chain[CHAIN_SIZE];
};

/* SetupAPI structures as Win32API.cs marshals them on x86_64 Mono. */
typedef struct { unsigned char bytes[16]; } GUID;
typedef struct { int cbSize; GUID classGuid; int devInst; void *reserved; } SP_DEVINFO_DATA;
typedef struct { int cbSize; GUID interfaceClassGuid; unsigned flags; void *reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { int cbSize; int installFunction; int stateChange; int scope; int hwProfile; } SP_PROPCHANGE_PARAMS;

struct devset {
    int magic;
    int count;
    struct member members[MAX_NODES];
    int params_member;
    SP_PROPCHANGE_PARAMS params;
};

struct handle {
    int magic;
    enum kind kind; /* CONTROLLER, HUB (a root hub too) or 0 for the IIC bus */
    char chain[CHAIN_SIZE];
};

typedef int (*service_handler)(int control, int event_type, void *event_data, void *context);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct node nodes[MAX_NODES];
static int node_count;
static struct timespec list_mtime;
static off_t list_size = -1;
static unsigned generation;
static __thread unsigned last_error;
static struct mcu_board iic_board;
static int iic_ready;
static service_handler handler;
static void *handler_context;
static pthread_t watcher;
static volatile int watching;

static const GUID host_controller_guid = { { 0x2d, 0x6f, 0xbf, 0x3a, 0xc4, 0x71, 0x2a, 0x46,
                                             0x8a, 0x92, 0x1e, 0x68, 0x61, 0xe6, 0xaf, 0x27 } };
static const GUID usb_class_guid = { { 0x60, 0x9e, 0xfc, 0x36, 0x65, 0xc4, 0xcf, 0x11,
                                       0x80, 0x56, 0x44, 0x45, 0x53, 0x54, 0x00, 0x00 } };

static int fail(unsigned error)
{
    last_error = error;
    return FALSE;
}

/* ---- the device list ---- */

static char *next_token(char **cursor)
{
    char *p = *cursor, *start;

    while (*p == ' ' || *p == '\t')
        p++;
    if (!*p || *p == '\n' || *p == '#')
        return NULL;
    start = p;
    while (*p && *p != ' ' && *p != '\t' && *p != '\n') {
        if (*p == '"') {
            memmove(p, p + 1, strlen(p));
            while (*p && *p != '"')
                p++;
            if (*p == '"')
                memmove(p, p + 1, strlen(p));
        } else {
            p++;
        }
    }
    if (*p)
        *p++ = 0;
    *cursor = p;
    return start;
}

static void parse_line(char *line)
{
    char *cursor = line, *word, *value;
    struct node *n;

    if (node_count >= MAX_NODES - 1 || !(word = next_token(&cursor)))
        return;
    n = &nodes[node_count];
    memset(n, 0, sizeof(*n));
    if (!strcmp(word, "controller"))
        n->kind = CONTROLLER;
    else if (!strcmp(word, "hub"))
        n->kind = HUB;
    else if (!strcmp(word, "device"))
        n->kind = DEVICE;
    else
        return;
    if (!(word = next_token(&cursor)))
        return;
    snprintf(n->chain, sizeof(n->chain), "%s", word);
    while ((word = next_token(&cursor))) {
        if (!(value = strchr(word, '=')))
            continue;
        *value++ = 0;
        if (!strcmp(word, "ports"))
            n->ports = atoi(value);
        else if (!strcmp(word, "vid"))
            n->vid = strtoul(value, NULL, 16);
        else if (!strcmp(word, "pid"))
            n->pid = strtoul(value, NULL, 16);
        else if (!strcmp(word, "class"))
            n->cls = strtoul(value, NULL, 16);
        else if (!strcmp(word, "desc"))
            snprintf(n->desc, sizeof(n->desc), "%s", value);
        else if (!strcmp(word, "manufacturer"))
            snprintf(n->manufacturer, sizeof(n->manufacturer), "%s", value);
        else if (!strcmp(word, "product"))
            snprintf(n->product, sizeof(n->product), "%s", value);
        else if (!strcmp(word, "serial"))
            snprintf(n->serial, sizeof(n->serial), "%s", value);
        else if (!strcmp(word, "interfaces"))
            for (char *c = strtok(value, ","); c && n->interfaces < 8; c = strtok(NULL, ","))
                n->interface_class[n->interfaces++] = (unsigned char)strtoul(c, NULL, 16);
    }
    if (n->kind == HUB)
        n->cls = 0x09;
    node_count++;
    if (n->kind == CONTROLLER) {
        /* Each controller has its root hub, under the same chain. */
        nodes[node_count] = *n;
        nodes[node_count].kind = ROOT_HUB;
        node_count++;
    }
}

static struct node *find_node(int kinds, const char *chain)
{
    for (int i = 0; i < node_count; i++)
        if ((nodes[i].kind & kinds) && !strcmp(nodes[i].chain, chain))
            return &nodes[i];
    return NULL;
}

/* Reads the device list again when it has changed; the caller holds the lock. */
static void refresh(void)
{
    const char *path = getenv("EVDEVAN_USB_DEVICES");
    static struct node old[MAX_NODES];
    int old_count = node_count;
    struct stat st;
    char line[1024];
    FILE *f;

    if (!path || stat(path, &st) != 0) {
        st.st_size = -1;
        st.st_mtim.tv_sec = st.st_mtim.tv_nsec = 0;
    }
    if (st.st_size == list_size && st.st_mtim.tv_sec == list_mtime.tv_sec &&
        st.st_mtim.tv_nsec == list_mtime.tv_nsec)
        return;
    list_size = st.st_size;
    list_mtime = st.st_mtim;
    memcpy(old, nodes, sizeof(old));
    node_count = 0;
    if (path && (f = fopen(path, "r"))) {
        while (fgets(line, sizeof(line), f))
            parse_line(line);
        fclose(f);
    }
    /* A device that stays keeps its disabled state. */
    for (int i = 0; i < old_count; i++) {
        struct node *n = find_node(old[i].kind, old[i].chain);
        if (n)
            n->disabled = old[i].disabled;
    }
    generation++;
}

static struct node *child_at(const char *hub_chain, int port)
{
    char chain[CHAIN_SIZE];

    if (port <= 0)
        return NULL;
    snprintf(chain, sizeof(chain), "%s-%d", hub_chain, port);
    return find_node(HUB | DEVICE, chain);
}

static void instance_id(const struct node *n, char *buf, size_t size)
{
    if (n->kind == CONTROLLER)
        snprintf(buf, size, "PCI\\VEN_8086&DEV_A36D\\3&11583659&0&%s", n->chain);
    else if (n->kind == ROOT_HUB)
        snprintf(buf, size, "USB\\ROOT_HUB30\\4&%s", n->chain);
    else
        snprintf(buf, size, "USB\\VID_%04X&PID_%04X\\%s", n->vid, n->pid, n->serial[0] ? n->serial : n->chain);
}

static void driver_key(const struct node *n, char *buf, size_t size)
{
    static const char *prefix[] = { "", "HC", "RH", "", "HUB", "", "", "", "DEV" };
    snprintf(buf, size, USB_CLASS_GUID "\\%s%s", prefix[n->kind], n->chain);
}

static void location(const struct node *n, char *buf, size_t size)
{
    const char *dash = strrchr(n->chain, '-');

    if (!dash)
        snprintf(buf, size, "PCI bus 0, device 20, function %s", n->chain);
    else
        snprintf(buf, size, "Port_#%04d.Hub_#%.*s", atoi(dash + 1), (int)(dash - n->chain), n->chain);
}

static int copy_string(const char *value, char *buf, unsigned size, int *required)
{
    size_t len = strlen(value) + 1;

    if (required)
        *required = (int)len;
    if (!buf || len > size)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(buf, value, len);
    return TRUE;
}

/* ---- kernel32 ---- */

unsigned GetLastError(void)
{
    return last_error;
}

void *CreateFile(const char *name, unsigned access, int share, void *security, int disposition,
                 int flags, void *template_file)
{
    struct handle *h;

    (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)template_file;
    if (!name) {
        last_error = ERROR_FILE_NOT_FOUND;
        return INVALID_HANDLE;
    }
    h = calloc(1, sizeof(*h));
    h->magic = 0x48414e44;
    pthread_mutex_lock(&lock);
    refresh();
    if (!strcmp(name, "\\\\.\\KMSI2CDEVICES")) {
        h->kind = 0;
    } else if (!strncmp(name, "\\\\?\\hc#", 7) && find_node(CONTROLLER, name + 7)) {
        h->kind = CONTROLLER;
        snprintf(h->chain, sizeof(h->chain), "%s", name + 7);
    } else if (!strncmp(name, "\\\\?\\hub#", 8) && find_node(ROOT_HUB | HUB, name + 8)) {
        h->kind = HUB;
        snprintf(h->chain, sizeof(h->chain), "%s", name + 8);
    } else {
        free(h);
        h = INVALID_HANDLE;
        last_error = ERROR_FILE_NOT_FOUND;
    }
    pthread_mutex_unlock(&lock);
    return h;
}

int CloseHandle(void *object)
{
    struct handle *h = object;

    if (!h || h == INVALID_HANDLE || h->magic != 0x48414e44)
        return fail(ERROR_INVALID_HANDLE);
    h->magic = 0;
    free(h);
    return TRUE;
}

static int hub_ioctl(struct handle *h, int code, unsigned char *in, int in_size, unsigned char *out,
                     int out_size, int *returned)
{
    struct node *hub = find_node(ROOT_HUB | HUB, h->chain), *n;
    int port = in_size >= 4 ? *(int *)in : 0;
    char text[300];

    if (!hub)
        return fail(ERROR_FILE_NOT_FOUND);
    n = child_at(hub->chain, port);
    switch (code) {
    case IOCTL_USB_GET_ROOT_HUB_NAME: /* node information */
        if (out_size < 80)
            return fail(ERROR_INSUFFICIENT_BUFFER);
        memset(out, 0, 80);
        out[4] = 9;
        out[5] = 0x29;
        out[6] = (unsigned char)hub->ports;
        *returned = 80;
        return TRUE;
    case IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX:
        if (out_size < 35 || port <= 0 || port > hub->ports)
            return fail(ERROR_INVALID_PARAMETER);
        memset(out, 0, 35);
        *(int *)out = port;
        if (n) {
            unsigned char *d = out + 4;
            d[0] = 18; d[1] = 1; d[2] = 0x00; d[3] = 0x02; d[4] = (unsigned char)n->cls; d[7] = 64;
            d[8] = n->vid & 0xff; d[9] = n->vid >> 8; d[10] = n->pid & 0xff; d[11] = n->pid >> 8;
            d[12] = 0x00; d[13] = 0x01;
            d[14] = n->manufacturer[0] ? 1 : 0;
            d[15] = n->product[0] ? 2 : 0;
            d[16] = n->serial[0] ? 3 : 0;
            d[17] = 1;
            out[22] = 1;                          /* CurrentConfigurationValue */
            out[23] = 2;                          /* high speed */
            out[24] = n->kind == HUB;             /* DeviceIsHub */
            out[25] = (unsigned char)(n - nodes); /* DeviceAddress */
            out[27] = (unsigned char)n->interfaces;
            out[31] = 1;                          /* Connected */
        }
        *returned = 35;
        return TRUE;
    case IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION: {
        int type = in_size >= 8 ? in[7] : 0, index = in_size >= 8 ? in[6] : 0, len = 0;
        unsigned char *d = out + 12;
        if (!n)
            return fail(ERROR_INVALID_PARAMETER);
        if (type == 2) {
            len = 9 + n->interfaces * 16;
            if (out_size < 12 + len)
                return fail(ERROR_INSUFFICIENT_BUFFER);
            unsigned char config[9] = { 9, 2, (unsigned char)len, (unsigned char)(len >> 8),
                                        (unsigned char)n->interfaces, 1, 0, 0x80, 50 };
            memcpy(d, config, 9);
            for (int i = 0; i < n->interfaces; i++) {
                unsigned char *p = d + 9 + i * 16;
                unsigned char interface[9] = { 9, 4, (unsigned char)i, 0, 1, n->interface_class[i], 0, 0, 0 };
                unsigned char endpoint[7] = { 7, 5, (unsigned char)(0x81 + i), 3, 64, 0, 10 };
                memcpy(p, interface, 9);
                memcpy(p + 9, endpoint, 7);
            }
        } else if (type == 3) {
            const char *s = index == 1 ? n->manufacturer : index == 2 ? n->product : index == 3 ? n->serial : "";
            if (!s[0])
                return fail(ERROR_INVALID_PARAMETER);
            len = 2 + (int)strlen(s) + 1;
            if (out_size < 12 + len)
                return fail(ERROR_INSUFFICIENT_BUFFER);
            d[0] = (unsigned char)(2 + 2 * strlen(s)); /* as the device counts it, in UTF-16 */
            d[1] = 3;
            memcpy(d + 2, s, strlen(s) + 1);
        } else {
            return fail(ERROR_NOT_SUPPORTED);
        }
        *returned = 12 + len;
        return TRUE;
    }
    case IOCTL_USB_GET_NODE_CONNECTION_NAME:
    case IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME:
        if (!n || (code == IOCTL_USB_GET_NODE_CONNECTION_NAME && n->kind != HUB))
            return fail(ERROR_INVALID_PARAMETER);
        if (code == IOCTL_USB_GET_NODE_CONNECTION_NAME)
            snprintf(text, sizeof(text), "hub#%s", n->chain);
        else
            driver_key(n, text, sizeof(text));
        if (out_size < 8 + (int)strlen(text) + 1)
            return fail(ERROR_INSUFFICIENT_BUFFER);
        *(int *)(out + 4) = (int)strlen(text) + 1;
        memcpy(out + 8, text, strlen(text) + 1);
        *returned = 8 + (int)strlen(text) + 1;
        return TRUE;
    }
    return fail(ERROR_NOT_SUPPORTED);
}

int DeviceIoControl(void *device, int code, void *in, int in_size, void *out, int out_size,
                    int *returned, void *overlapped)
{
    struct handle *h = device;
    unsigned char reply[16];
    int ret = FALSE, size, n;

    (void)overlapped;
    if (!h || h == INVALID_HANDLE || h->magic != 0x48414e44)
        return fail(ERROR_INVALID_HANDLE);
    if (returned)
        *returned = 0;
    pthread_mutex_lock(&lock);
    if (h->kind == 0) {
        if (code == IOCTL_IIC_OPEN || code == IOCTL_IIC_CLOSE) {
            ret = TRUE;
        } else if (code == IOCTL_IIC_WRITEREAD) {
            if (!iic_ready) {
                mcu_init(&iic_board, "IIC MCU");
                iic_ready = 1;
            }
            size = mcu_frame_size(in, in_size);
            if (size <= 0 || size != in_size) {
                ret = fail(ERROR_INVALID_DATA);
            } else {
                n = mcu_handle(&iic_board, in, size, reply);
                memset(out, 0, out_size);
                memcpy(out, reply, n < out_size ? n : out_size);
                *returned = n < out_size ? n : out_size;
                ret = TRUE;
            }
        } else {
            ret = fail(ERROR_NOT_SUPPORTED);
        }
    } else {
        /* The list was read when the handle was made; one enumeration sees one list. */
        if (h->kind == CONTROLLER) {
            char name[CHAIN_SIZE + 8];
            snprintf(name, sizeof(name), "hub#%s", h->chain);
            if (code != IOCTL_USB_GET_ROOT_HUB_NAME) {
                ret = fail(ERROR_NOT_SUPPORTED);
            } else if (!find_node(CONTROLLER, h->chain)) {
                ret = fail(ERROR_FILE_NOT_FOUND);
            } else if (out_size < 4 + (int)strlen(name) + 1) {
                ret = fail(ERROR_INSUFFICIENT_BUFFER);
            } else {
                *(int *)out = 4 + (int)strlen(name) + 1;
                memcpy((char *)out + 4, name, strlen(name) + 1);
                *returned = *(int *)out;
                ret = TRUE;
            }
        } else {
            ret = hub_ioctl(h, code, in, in_size, out, out_size, returned);
        }
    }
    pthread_mutex_unlock(&lock);
    return ret;
}

/* ---- setupapi ---- */

void *SetupDiGetClassDevs(const GUID *class_guid, const char *enumerator, void *parent, int flags)
{
    struct devset *set = calloc(1, sizeof(*set));
    char id[300];
    size_t prefix = enumerator ? strlen(enumerator) : 0;

    (void)parent;
    set->magic = 0x53455453;
    set->params_member = -1;
    pthread_mutex_lock(&lock);
    refresh();
    for (int i = 0; i < node_count; i++) {
        struct node *n = &nodes[i];
        if (flags & DIGCF_DEVICEINTERFACE) {
            /* Only the host controller interface class has members here. */
            if (n->kind != CONTROLLER || !class_guid || memcmp(class_guid, &host_controller_guid, sizeof(GUID)))
                continue;
        } else if (enumerator) {
            instance_id(n, id, sizeof(id));
            if (strncasecmp(id, enumerator, prefix) || id[prefix] != '\\')
                continue;
        }
        set->members[set->count].kind = n->kind;
        memcpy(set->members[set->count].chain, n->chain, CHAIN_SIZE);
        set->count++;
    }
    pthread_mutex_unlock(&lock);
    return set;
}

static struct devset *valid_set(void *p)
{
    struct devset *set = p;
    return set && set != INVALID_HANDLE && set->magic == 0x53455453 ? set : NULL;
}

/* The member's node as the list holds it now; the caller holds the lock. */
static struct node *member_node(struct devset *set, int index)
{
    if (!set || index < 0 || index >= set->count)
        return NULL;
    return find_node(set->members[index].kind, set->members[index].chain);
}

int SetupDiDestroyDeviceInfoList(void *p)
{
    struct devset *set = valid_set(p);

    if (!set)
        return fail(ERROR_INVALID_HANDLE);
    set->magic = 0;
    free(set);
    return TRUE;
}

int SetupDiEnumDeviceInterfaces(void *p, void *info, const GUID *guid, int index, SP_DEVICE_INTERFACE_DATA *data)
{
    struct devset *set = valid_set(p);

    (void)info;
    if (!set || !data)
        return fail(ERROR_INVALID_PARAMETER);
    if (index < 0 || index >= set->count)
        return fail(ERROR_NO_MORE_ITEMS);
    data->interfaceClassGuid = *guid;
    data->flags = 1;
    data->reserved = (void *)(long)(index + 1);
    return TRUE;
}

int SetupDiGetDeviceInterfaceDetail(void *p, SP_DEVICE_INTERFACE_DATA *data, void *detail, int detail_size,
                                    int *required, SP_DEVINFO_DATA *info)
{
    struct devset *set = valid_set(p);
    int index = data ? (int)(long)data->reserved - 1 : -1, ret;
    char path[CHAIN_SIZE + 8];

    if (!set || index < 0 || index >= set->count)
        return fail(ERROR_INVALID_PARAMETER);
    snprintf(path, sizeof(path), "\\\\?\\hc#%s", set->members[index].chain);
    ret = copy_string(path, detail ? (char *)detail + 4 : NULL, detail_size > 4 ? detail_size - 4 : 0, required);
    if (required)
        *required += 4;
    if (ret && info) {
        info->classGuid = usb_class_guid;
        info->devInst = index;
        info->reserved = NULL;
    }
    return ret;
}

int SetupDiEnumDeviceInfo(void *p, int index, SP_DEVINFO_DATA *info)
{
    struct devset *set = valid_set(p);

    if (!set || !info)
        return fail(ERROR_INVALID_PARAMETER);
    if (index < 0 || index >= set->count)
        return fail(ERROR_NO_MORE_ITEMS);
    info->classGuid = usb_class_guid;
    info->devInst = index;
    info->reserved = NULL;
    return TRUE;
}

int SetupDiGetDeviceRegistryProperty(void *p, SP_DEVINFO_DATA *info, unsigned property, unsigned type,
                                     char *buffer, unsigned size, void *required)
{
    static const char *default_desc[] = { "", "USB Host Controller", "USB Root Hub", "", "Generic USB Hub",
                                          "", "", "", "USB Composite Device" };
    char value[300] = "";
    struct node *n;
    int ret;

    (void)type; (void)required;
    pthread_mutex_lock(&lock);
    n = info ? member_node(valid_set(p), info->devInst) : NULL;
    if (!n) {
        ret = fail(ERROR_NO_MORE_ITEMS);
    } else {
        if (property == SPDRP_DEVICEDESC)
            snprintf(value, sizeof(value), "%s", n->desc[0] ? n->desc : default_desc[n->kind]);
        else if (property == SPDRP_DRIVER)
            driver_key(n, value, sizeof(value));
        else if (property == SPDRP_LOCATION_INFORMATION)
            location(n, value, sizeof(value));
        ret = value[0] ? copy_string(value, buffer, size, NULL) : fail(ERROR_INVALID_DATA);
    }
    pthread_mutex_unlock(&lock);
    return ret;
}

int SetupDiGetDeviceInstanceId(void *p, SP_DEVINFO_DATA *info, char *buffer, int size, int *required)
{
    char id[300];
    struct node *n;
    int ret;

    pthread_mutex_lock(&lock);
    n = info ? member_node(valid_set(p), info->devInst) : NULL;
    if (!n) {
        ret = fail(ERROR_INVALID_PARAMETER);
    } else {
        instance_id(n, id, sizeof(id));
        ret = copy_string(id, buffer, size > 0 ? (unsigned)size : 0, required);
    }
    pthread_mutex_unlock(&lock);
    return ret;
}

int SetupDiSetClassInstallParams(void *p, SP_DEVINFO_DATA *info, SP_PROPCHANGE_PARAMS *params, int size)
{
    struct devset *set = valid_set(p);

    if (!set || !info || !params || size < (int)sizeof(*params) || info->devInst < 0 || info->devInst >= set->count)
        return fail(ERROR_INVALID_PARAMETER);
    set->params_member = info->devInst;
    set->params = *params;
    return TRUE;
}

int SetupDiCallClassInstaller(int function, void *p, SP_DEVINFO_DATA *info)
{
    struct devset *set = valid_set(p);
    char id[300];
    struct node *n;
    int ret = TRUE;

    if (!set || !info || function != DIF_PROPERTYCHANGE || set->params_member != info->devInst ||
        set->params.installFunction != DIF_PROPERTYCHANGE)
        return fail(ERROR_INVALID_PARAMETER);
    pthread_mutex_lock(&lock);
    n = member_node(set, info->devInst);
    if (!n || (set->params.stateChange != DICS_ENABLE && set->params.stateChange != DICS_DISABLE)) {
        ret = fail(ERROR_INVALID_PARAMETER);
    } else {
        n->disabled = set->params.stateChange == DICS_DISABLE;
        instance_id(n, id, sizeof(id));
        printf("USB %s %s: %s\n", n->chain, id, n->disabled ? "disabled" : "enabled");
        fflush(stdout);
        generation++;
    }
    pthread_mutex_unlock(&lock);
    return ret;
}

/* ---- advapi32 and user32: the service control handler and device notifications ---- */

void *RegisterServiceCtrlHandlerEx(const char *name, service_handler callback, void *context)
{
    (void)name;
    if (!callback) {
        last_error = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    handler = callback;
    handler_context = context;
    return (void *)&handler;
}

/* While a notification is registered, tells the handler each time the device set changes. */
static void *watch(void *unused)
{
    unsigned seen;

    (void)unused;
    pthread_mutex_lock(&lock);
    refresh();
    seen = generation;
    pthread_mutex_unlock(&lock);
    while (watching) {
        usleep(200000);
        pthread_mutex_lock(&lock);
        refresh();
        int changed = generation != seen;
        seen = generation;
        pthread_mutex_unlock(&lock);
        if (changed && watching && handler)
            handler(SERVICE_CONTROL_DEVICEEVENT, DBT_DEVNODES_CHANGED, NULL, handler_context);
    }
    return NULL;
}

void *RegisterDeviceNotification(void *recipient, void *filter, unsigned flags)
{
    (void)filter;
    if (recipient != (void *)&handler || !(flags & DEVICE_NOTIFY_SERVICE_HANDLE)) {
        last_error = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    if (!watching) {
        watching = 1;
        pthread_create(&watcher, NULL, watch, NULL);
    }
    return (void *)&watcher;
}

unsigned UnregisterDeviceNotification(void *notification)
{
    if (notification != (void *)&watcher || !watching)
        return fail(ERROR_INVALID_HANDLE);
    watching = 0;
    pthread_join(watcher, NULL);
    return TRUE;
}
