/*
 * A stand-in for the vendor's native device library clockwork/JalreLix.dll, because neither the
 * library nor its devices are available here. It simulates the devices described in a JSON devices
 * file ($JALRELIX_DEVICES_FILE, else devices.json next to this library): it enumerates them, answers
 * the JSON requests that JalreLixDll.cs sends, keeps their settings, and reports attach, detach,
 * update and setting-change notifications through the registered callback, also when the file
 * changes while it runs. The wire contract is described in README.md.
 */
#define _GNU_SOURCE
#include <cjson/cJSON.h>
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
#define LIBRARY_VERSION "1.0.0-standin"
#define POLL_MS 500

/* Result codes, in the order of the C# enum JalreLixDllResult. */
enum {
    JL_Success, JL_Failure, JL_BufferTooSmall, JL_IllegalArgument, JL_NotFound, JL_NotSupported,
    JL_DataNotAvailable, JL_Busy, JL_UsageNotFound, JL_NotImplemented, JL_InvalidProductSerialNumber,
    JL_InvalidProductBuildNumber, JL_InvalidReference, JL_InvalidPointer, JL_InvalidHandle,
    JL_InvalidDeviceHandle, JL_InvalidDeviceApi, JL_HidDeviceError, JL_SystemError, JL_NoMemory,
    JL_NotEnoughMemory, JL_AccessDenied, JL_SharingViolation, JL_Timeout, JL_BladeRunnerNotSupported,
    JL_BladeRunnerProtocolError, JL_BladeRunnerResultException, JL_BladeRunnerBadVersion,
    JL_BladeRunnerCancelled, JL_BladeRunnerCanRepeat, JL_HidWriteError, JL_HidReadError, JL_IoSystemError,
    JL_StdLibException, JL_QueueCancelled, JL_DeviceAlreadyExists, JL_DeviceNotConnected, JL_ServiceClosed,
    JL_JsonSyntaxError, JL_JsonInvalidRequestList, JL_JsonInvalidRequest
};

typedef void (*notification_callback)(const char *json);

typedef struct device {
    struct device *next;
    int handle;
    cJSON *file;     /* the device's entry as read from the file (settings normalised) */
    cJSON *settings; /* the settings with their current values */
    cJSON *aers;     /* the AERS settings last sent for this device */
} device;

typedef struct note {
    struct note *next;
    char *json;
} note;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t wake = PTHREAD_COND_INITIALIZER;
static pthread_t watcher;
static notification_callback callback;
static note *notes_head, *notes_tail;
static device *devices;
static int loaded, running, next_handle = 1, log_level = 2, context;
static char devices_path[4096], seen[64], excluded[1024], primary[512], log_path[512];

/* Keys that carry a setting's value; everything else in a setting is its name and metadata. */
static const char *const value_keys[] = {
    "Value", "ValueString", "ValueBool", "ValueInt", "ValueEnum", "ValueCompound", "ValueStructArray", "AutoMode"
};
#define VALUE_KEYS (sizeof value_keys / sizeof *value_keys)

/* ---- small JSON helpers ---- */

static const char *str(const cJSON *o, const char *key)
{
    const cJSON *v = cJSON_GetObjectItem(o, key);
    return cJSON_IsString(v) ? v->valuestring : "";
}

static int flag(const cJSON *o, const char *key) { return cJSON_IsTrue(cJSON_GetObjectItem(o, key)); }

static void put(cJSON *o, const char *key, cJSON *v)
{
    cJSON_DeleteItemFromObject(o, key);
    cJSON_AddItemToObject(o, key, v);
}

static cJSON *find_named(const cJSON *array, const char *name)
{
    cJSON *item;
    cJSON_ArrayForEach(item, array)
        if (!strcmp(str(item, "Name"), name)) return item;
    return NULL;
}

static const char *type_of(const cJSON *setting) { return str(cJSON_GetObjectItem(setting, "meta"), "Type"); }

static const char *dev_id(const device *d) { return str(d->file, "DeviceId"); }

static device *find_device(device *list, const char *id)
{
    for (; list && *id; list = list->next)
        if (!strcmp(dev_id(list), id)) return list;
    return NULL;
}

static char *print(cJSON *o)
{
    char *text = cJSON_PrintUnformatted(o);
    cJSON_Delete(o);
    return text;
}

static char *done(cJSON *reply)
{
    cJSON *r = cJSON_CreateObject();
    cJSON_AddTrueToObject(r, "Successful");
    if (reply) cJSON_AddItemToObject(r, "Reply", reply);
    return print(r);
}

static char *fail(const char *format, ...)
{
    char message[600];
    va_list args;
    va_start(args, format);
    vsnprintf(message, sizeof message, format, args);
    va_end(args);
    cJSON *r = cJSON_CreateObject();
    cJSON_AddFalseToObject(r, "Successful");
    cJSON_AddStringToObject(r, "ErrorMessage", message);
    return print(r);
}

/* ---- setting values ---- */

/* Stores v (owned) as the value of a setting or compound entry: "Value" plus the field of its type. */
static void put_value(cJSON *o, const char *type, cJSON *v)
{
    const char *typed = !strcmp(type, "int") ? "ValueInt"
        : !strcmp(type, "bool") || !strcmp(type, "boolean") ? "ValueBool"
        : !strcmp(type, "enum") ? "ValueEnum"
        : !strcmp(type, "string") ? "ValueString" : NULL;
    if (typed) put(o, typed, cJSON_Duplicate(v, 1));
    put(o, "Value", v);
}

/* The requested value converted to the setting's type, or NULL with err set when it does not fit. */
static cJSON *coerce(const cJSON *setting, const cJSON *v, char *err, size_t size)
{
    const cJSON *meta = cJSON_GetObjectItem(setting, "meta"), *p;
    const char *type = type_of(setting), *s = cJSON_IsString(v) ? v->valuestring : NULL;
    char *end = NULL;
    if (!strcmp(type, "bool")) {
        if (cJSON_IsBool(v)) return cJSON_CreateBool(cJSON_IsTrue(v));
        if (cJSON_IsNumber(v)) return cJSON_CreateBool(v->valuedouble != 0);
        if (s && (!strcasecmp(s, "true") || !strcasecmp(s, "false"))) return cJSON_CreateBool(!strcasecmp(s, "true"));
    } else if (!strcmp(type, "int") || !strcmp(type, "float")) {
        double d = cJSON_IsNumber(v) ? v->valuedouble : s ? strtod(s, &end) : 0;
        const cJSON *min = cJSON_GetObjectItem(meta, "MinRange"), *max = cJSON_GetObjectItem(meta, "MaxRange");
        if ((cJSON_IsNumber(v) || (s && end != s && *end == '\0')) && (type[0] == 'f' || d == (double)(long long)d)) {
            if ((cJSON_IsNumber(min) && d < min->valuedouble) || (cJSON_IsNumber(max) && d > max->valuedouble)) {
                snprintf(err, size, "[OUT_OF_RANGE] %g is outside the range of setting '%s'", d, str(setting, "Name"));
                return NULL;
            }
            return cJSON_CreateNumber(d);
        }
    } else if (!strcmp(type, "enum")) {
        const cJSON *possible = cJSON_GetObjectItem(meta, "PossibleValues");
        if (s && cJSON_GetArraySize(possible) == 0) return cJSON_CreateString(s);
        cJSON_ArrayForEach(p, possible)
            if (s && cJSON_IsString(p) && !strcasecmp(p->valuestring, s)) return cJSON_CreateString(p->valuestring);
    } else if (!strcmp(type, "string")) {
        if (s) return cJSON_CreateString(s);
    } else {
        return cJSON_Duplicate(v, 1);
    }
    snprintf(err, size, "[INVALID_VALUE] the value does not fit setting '%s' of type %s", str(setting, "Name"), type);
    return NULL;
}

static cJSON *compound_entry(const cJSON *entry)
{
    cJSON *c = cJSON_Duplicate(entry, 1), *v = cJSON_GetObjectItem(c, "Value");
    if (v && !cJSON_IsNull(v)) put_value(c, str(c, "Type"), cJSON_Duplicate(v, 1));
    return c;
}

/* Completes a setting from the file: meta with Type, Enabled and Visible, AutoMode, typed value fields. */
static void normalize(cJSON *s)
{
    cJSON *meta = cJSON_GetObjectItem(s, "meta"), *v = cJSON_GetObjectItem(s, "Value");
    cJSON *compound = cJSON_GetObjectItem(s, "ValueCompound"), *entry;
    if (!cJSON_IsObject(meta)) put(s, "meta", meta = cJSON_CreateObject());
    if (!cJSON_IsString(cJSON_GetObjectItem(meta, "Type")))
        put(meta, "Type", cJSON_CreateString(cJSON_IsArray(compound) ? "compound" : cJSON_IsBool(v) ? "bool"
                                             : cJSON_IsNumber(v) ? "int" : "string"));
    if (!cJSON_GetObjectItem(meta, "Enabled")) cJSON_AddTrueToObject(meta, "Enabled");
    if (!cJSON_GetObjectItem(meta, "Visible")) cJSON_AddTrueToObject(meta, "Visible");
    if (!cJSON_IsBool(cJSON_GetObjectItem(s, "AutoMode"))) put(s, "AutoMode", cJSON_CreateFalse());
    if (v && !cJSON_IsNull(v)) put_value(s, type_of(s), cJSON_Duplicate(v, 1));
    if (cJSON_IsArray(compound)) {
        cJSON *fresh = cJSON_CreateArray();
        cJSON_ArrayForEach(entry, compound) cJSON_AddItemToArray(fresh, compound_entry(entry));
        put(s, "ValueCompound", fresh);
    }
}

static int same_values(const cJSON *a, const cJSON *b)
{
    for (size_t i = 0; i < VALUE_KEYS; i++) {
        const cJSON *x = cJSON_GetObjectItem(a, value_keys[i]), *y = cJSON_GetObjectItem(b, value_keys[i]);
        if (!x != !y || (x && !cJSON_Compare(x, y, 1))) return 0;
    }
    return 1;
}

static void copy_values(cJSON *to, const cJSON *from)
{
    for (size_t i = 0; i < VALUE_KEYS; i++) {
        const cJSON *v = cJSON_GetObjectItem(from, value_keys[i]);
        if (v) put(to, value_keys[i], cJSON_Duplicate(v, 1));
        else cJSON_DeleteItemFromObject(to, value_keys[i]);
    }
}

/* ---- notifications ---- */

/* Queues a notification (owned) for the watcher thread, which hands it to the callback. */
static void push(cJSON *n)
{
    note *q = running ? calloc(1, sizeof *q) : NULL;
    if (q && (q->json = cJSON_PrintUnformatted(n))) {
        if (notes_tail) notes_tail->next = q;
        else notes_head = q;
        notes_tail = q;
        pthread_cond_signal(&wake);
    } else {
        free(q);
    }
    cJSON_Delete(n);
}

/* The device entry of the device list and of the notifications (d may be NULL). */
static cJSON *device_json(const device *d, const char *event, int with_data)
{
    cJSON *o = cJSON_CreateObject(), *data = d ? cJSON_GetObjectItem(d->file, "Data") : NULL;
    cJSON_AddStringToObject(o, "flags", "");
    cJSON_AddNumberToObject(o, "device_handle", d ? d->handle : 0);
    cJSON_AddStringToObject(o, "device_id", d ? dev_id(d) : "");
    cJSON_AddStringToObject(o, "parentDevice_id", d ? str(d->file, "ParentDeviceId") : "");
    cJSON_AddStringToObject(o, "handled_by", d ? str(d->file, "HandledBy") : "");
    if (event) cJSON_AddStringToObject(o, "event", event);
    if (with_data) cJSON_AddItemToObject(o, "data", data ? cJSON_Duplicate(data, 1) : cJSON_CreateObject());
    return o;
}

static void notify_setting(const device *d, const cJSON *setting)
{
    cJSON *o = device_json(d, "DEVICE_SETTING_CHANGED", 0), *n = cJSON_AddObjectToObject(o, "notification");
    cJSON_AddItemToObject(n, "setting", cJSON_Duplicate(setting, 1));
    cJSON_AddStringToObject(n, "type", "FILTER");
    push(o);
}

static void notify_firmware(const device *d, const char *state, const char *version)
{
    cJSON *o = device_json(d, "DEVICE_FIRMWARE_UPDATE", 0), *n = cJSON_AddObjectToObject(o, "notification");
    cJSON_AddStringToObject(n, "state", state);
    cJSON *info = cJSON_AddObjectToObject(n, "firmwareUpdateInfo");
    cJSON_AddStringToObject(info, "version", version);
    cJSON_AddTrueToObject(info, "success");
    push(o);
}

static int can_be_primary(const device *d) { return flag(cJSON_GetObjectItem(d->file, "Data"), "IsAbleToBePrimaryForCallControl"); }

/* Answers a primary-device request the way the library does: later, as a call-control event. */
static void notify_primary(void)
{
    device *d = find_device(devices, primary);
    for (d = d ? d : devices; d && !can_be_primary(d); d = d->next) {}
    cJSON *o = device_json(d, "CALL_CONTROL_EVENT", 0), *payload = cJSON_CreateObject();
    cJSON_AddStringToObject(payload, "DeviceId", d ? dev_id(d) : "");
    cJSON_AddStringToObject(o, "method", "softphoneMetadataInfoNotificationName");
    char *text = print(payload);
    cJSON_AddStringToObject(o, "notification", text ? text : "{}");
    free(text);
    push(o);
}

/* ---- the devices file ---- */

static void resolve_devices_path(void)
{
    const char *env = getenv("JALRELIX_DEVICES_FILE");
    Dl_info info;
    if (env && *env) {
        snprintf(devices_path, sizeof devices_path, "%s", env);
    } else if (dladdr((void *)resolve_devices_path, &info) && info.dli_fname) {
        snprintf(devices_path, sizeof devices_path, "%s", info.dli_fname);
        char *slash = strrchr(devices_path, '/');
        char *name = slash ? slash + 1 : devices_path;
        snprintf(name, sizeof devices_path - (size_t)(name - devices_path), "devices.json");
    } else {
        snprintf(devices_path, sizeof devices_path, "devices.json");
    }
}

static void file_stamp(char *out, size_t size)
{
    struct stat st;
    if (stat(devices_path, &st)) *out = '\0';
    else snprintf(out, size, "%lld.%ld.%lld", (long long)st.st_mtim.tv_sec, st.st_mtim.tv_nsec, (long long)st.st_size);
}

static cJSON *read_json(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    cJSON *root = NULL;
    long size = fseek(f, 0, SEEK_END) ? -1 : ftell(f);
    char *text = size >= 0 ? malloc((size_t)size + 1) : NULL;
    rewind(f);
    if (text && fread(text, 1, (size_t)size, f) == (size_t)size) {
        text[size] = '\0';
        root = cJSON_Parse(text);
    }
    free(text);
    fclose(f);
    return root;
}

/* Devices whose DeviceLib is in the '|'-separated list given at initialization are not loaded. */
static int is_excluded(const char *lib)
{
    size_t n = strlen(lib);
    for (const char *p = excluded; n && *p; p += strcspn(p, "|"), p += *p == '|')
        if (strcspn(p, "|") == n && !strncmp(p, lib, n)) return 1;
    return 0;
}

static device *build_devices(const cJSON *root)
{
    device *list = NULL, **tail = &list;
    const cJSON *entry;
    cJSON_ArrayForEach(entry, cJSON_GetObjectItem(root, "Devices")) {
        const char *id = str(entry, "DeviceId");
        if (!*id || find_device(list, id) || is_excluded(str(cJSON_GetObjectItem(entry, "Data"), "DeviceLib"))) continue;
        device *d = calloc(1, sizeof *d);
        if (!d) break;
        d->file = cJSON_Duplicate(entry, 1);
        cJSON *settings = cJSON_GetObjectItem(d->file, "Settings"), *s;
        if (!cJSON_IsArray(settings)) put(d->file, "Settings", settings = cJSON_CreateArray());
        /* The firmware version is a read-only setting: requests cannot change it, only a firmware update. */
        if (!find_named(settings, "Firmware Version")) {
            s = cJSON_CreateObject();
            cJSON_AddStringToObject(s, "Name", "Firmware Version");
            cJSON_AddStringToObject(s, "Value", str(entry, "FirmwareVersion"));
            cJSON *meta = cJSON_AddObjectToObject(s, "meta");
            cJSON_AddStringToObject(meta, "Type", "string");
            cJSON_AddTrueToObject(meta, "ReadOnly");
            cJSON_AddItemToArray(settings, s);
        }
        cJSON_ArrayForEach(s, settings) normalize(s);
        d->settings = cJSON_Duplicate(settings, 1);
        *tail = d;
        tail = &d->next;
    }
    return list;
}

static void free_devices(device *d)
{
    while (d) {
        device *next = d->next;
        cJSON_Delete(d->file);
        cJSON_Delete(d->settings);
        cJSON_Delete(d->aers);
        free(d);
        d = next;
    }
}

static int same_device_data(const cJSON *a, const cJSON *b)
{
    cJSON *x = cJSON_Duplicate(a, 1), *y = cJSON_Duplicate(b, 1);
    cJSON_DeleteItemFromObject(x, "Settings");
    cJSON_DeleteItemFromObject(y, "Settings");
    int same = cJSON_Compare(x, y, 1);
    cJSON_Delete(x);
    cJSON_Delete(y);
    return same;
}

/* A device still in the file keeps its handle, and its settings keep their values unless the file's value changed. */
static void carry_over(device *old, device *d)
{
    const cJSON *old_file_settings = cJSON_GetObjectItem(old->file, "Settings");
    cJSON *s;
    d->handle = old->handle;
    d->aers = old->aers;
    old->aers = NULL;
    if (!same_device_data(old->file, d->file)) push(device_json(d, "DEVICE_UPDATED", 1));
    cJSON_ArrayForEach(s, d->settings) {
        const cJSON *current = find_named(old->settings, str(s, "Name"));
        const cJSON *was = find_named(old_file_settings, str(s, "Name"));
        if (!current) continue;
        if (was && same_values(was, s)) copy_values(s, current);
        else if (!same_values(current, s)) notify_setting(d, s);
    }
}

/* (Re)reads the devices file and reports the differences to the loaded devices. */
static void reload(void)
{
    file_stamp(seen, sizeof seen);
    cJSON *root = *seen ? read_json(devices_path) : NULL;
    if (*seen && !root) return; /* unreadable or half-written: keep the devices until the file changes again */
    device *fresh = build_devices(root), *d, *old;
    cJSON_Delete(root);
    for (d = fresh; d; d = d->next) {
        if ((old = find_device(devices, dev_id(d)))) {
            carry_over(old, d);
        } else {
            d->handle = next_handle++;
            push(device_json(d, "DEVICE_ATTACHED", 1));
        }
    }
    for (old = devices; old; old = old->next)
        if (!find_device(fresh, dev_id(old))) push(device_json(old, "DEVICE_DETACHED", 1));
    free_devices(devices);
    devices = fresh;
    if (!find_device(devices, primary)) *primary = '\0';
}

static void ensure_loaded(void)
{
    if (loaded) return;
    resolve_devices_path();
    reload();
    loaded = 1;
}

/* ---- the watcher thread: delivers queued notifications and polls the devices file ---- */

static void *watch(void *unused)
{
    (void)unused;
    struct timespec next;
    char stamp[64];
    clock_gettime(CLOCK_REALTIME, &next);
    pthread_mutex_lock(&lock);
    while (running) {
        while (notes_head && running) {
            note *q = notes_head;
            notification_callback cb = callback;
            if (!(notes_head = q->next)) notes_tail = NULL;
            pthread_mutex_unlock(&lock);
            if (cb) cb(q->json);
            free(q->json);
            free(q);
            pthread_mutex_lock(&lock);
        }
        if (running && pthread_cond_timedwait(&wake, &lock, &next) == ETIMEDOUT) {
            file_stamp(stamp, sizeof stamp);
            if (strcmp(stamp, seen)) reload();
            clock_gettime(CLOCK_REALTIME, &next);
            next.tv_nsec += POLL_MS * 1000000L;
            next.tv_sec += next.tv_nsec / 1000000000L;
            next.tv_nsec %= 1000000000L;
        }
    }
    pthread_mutex_unlock(&lock);
    return NULL;
}

/* Called with the lock held. */
static void stop_watcher(void)
{
    if (!running) return;
    running = 0;
    pthread_cond_broadcast(&wake);
    pthread_mutex_unlock(&lock);
    if (pthread_equal(pthread_self(), watcher)) pthread_detach(watcher);
    else pthread_join(watcher, NULL);
    pthread_mutex_lock(&lock);
    while (notes_head) {
        note *q = notes_head;
        notes_head = q->next;
        free(q->json);
        free(q);
    }
    notes_tail = NULL;
}

/* ---- requests ---- */

static char *list_settings(const device *d, int with_values)
{
    cJSON *settings = cJSON_Duplicate(d->settings, 1), *s, *r = cJSON_CreateObject();
    if (!with_values)
        cJSON_ArrayForEach(s, settings)
            for (size_t i = 0; i < VALUE_KEYS; i++) cJSON_DeleteItemFromObject(s, value_keys[i]);
    cJSON_AddItemToObject(r, "Settings", settings);
    return done(r);
}

static char *set_setting(const device *d, cJSON *s, const cJSON *params)
{
    const cJSON *meta = cJSON_GetObjectItem(s, "meta"), *value = cJSON_GetObjectItem(params, "Value");
    const cJSON *compound = cJSON_GetObjectItem(params, "ValueCompound"), *auto_mode = cJSON_GetObjectItem(params, "AutoMode"), *e;
    char err[300];
    if (flag(meta, "ReadOnly")) return fail("[READ_ONLY] setting '%s' cannot be written", str(s, "Name"));
    if (cJSON_IsArray(compound)) {
        cJSON *current = cJSON_GetObjectItem(s, "ValueCompound");
        if (!cJSON_IsArray(current)) put(s, "ValueCompound", current = cJSON_CreateArray());
        cJSON_ArrayForEach(e, compound) {
            cJSON *old = find_named(current, str(e, "Name"));
            if (old) cJSON_ReplaceItemViaPointer(current, old, compound_entry(e));
            else cJSON_AddItemToArray(current, compound_entry(e));
        }
    } else if (value && !cJSON_IsNull(value)) {
        cJSON *v = coerce(s, value, err, sizeof err);
        if (!v) return fail("%s", err);
        put_value(s, type_of(s), v);
    }
    if (cJSON_IsBool(auto_mode) && flag(meta, "IsAutoSupported")) put(s, "AutoMode", cJSON_CreateBool(cJSON_IsTrue(auto_mode)));
    notify_setting(d, s);
    return done(NULL);
}

static char *generic_settings(const device *d)
{
    const cJSON *data = cJSON_GetObjectItem(d->file, "Data"), *e;
    const char *firmware = str(find_named(d->settings, "Firmware Version"), "Value");
    cJSON *values = cJSON_CreateObject(), *list = cJSON_CreateArray(), *r = cJSON_CreateObject();
    cJSON_AddStringToObject(values, "Firmware Version", firmware);
    cJSON_AddStringToObject(values, "product_version", firmware);
    cJSON_AddStringToObject(values, "product_id", str(data, "DeviceProductId"));
    cJSON_AddStringToObject(values, "vendor_id", str(data, "DeviceVendorId"));
    cJSON_AddStringToObject(values, "product_name", str(data, "DeviceName"));
    cJSON_AddStringToObject(values, "Serial Number", str(data, "SerialNumber"));
    cJSON_ArrayForEach(e, cJSON_GetObjectItem(d->file, "Generic")) put(values, e->string, cJSON_Duplicate(e, 1));
    cJSON_ArrayForEach(e, values) {
        cJSON *item = cJSON_CreateObject();
        cJSON_AddStringToObject(item, "Name", e->string);
        cJSON_AddItemToObject(item, "Value", cJSON_Duplicate(e, 1));
        cJSON_AddItemToArray(list, item);
    }
    cJSON_Delete(values);
    cJSON_AddItemToObject(r, "GenericSettings", list);
    return done(r);
}

/* Device-managed firmware update to the file's AvailableFirmwareVersion. */
static char *firmware_request(const device *d, const char *name)
{
    cJSON *firmware = find_named(d->settings, "Firmware Version");
    const char *available = str(d->file, "AvailableFirmwareVersion");
    int newer = *available && strcmp(available, str(firmware, "Value"));
    if (!strcmp(name, "check_update")) {
        cJSON *r = cJSON_CreateObject();
        cJSON_AddStringToObject(r, "Name", name);
        put_value(r, "string", cJSON_CreateString(newer ? available : ""));
        return done(r);
    }
    if (strcmp(name, "execute_update")) return fail("[NOT_SUPPORTED] unknown firmware request '%s'", name);
    if (!newer) return fail("[NOT_AVAILABLE] no firmware update available for '%s'", dev_id(d));
    notify_firmware(d, "Initiate", available);
    put_value(firmware, "string", cJSON_CreateString(available));
    notify_setting(d, firmware);
    notify_firmware(d, "Complete", available);
    return done(NULL);
}

static char *control_request(const device *d, const char *action)
{
    if (!strcmp(action, "restart")) {
        push(device_json(d, "DEVICE_DETACHED", 1));
        push(device_json(d, "DEVICE_ATTACHED", 1));
    } else if (!strcmp(action, "reset")) {
        char err[300];
        cJSON *s, *v;
        cJSON_ArrayForEach(s, d->settings) {
            const cJSON *meta = cJSON_GetObjectItem(s, "meta"), *def = cJSON_GetObjectItem(meta, "DefaultValue");
            if (!def || flag(meta, "ReadOnly") || !strcmp(type_of(s), "compound") || !(v = coerce(s, def, err, sizeof err))) continue;
            if (cJSON_Compare(v, cJSON_GetObjectItem(s, "Value"), 1)) {
                cJSON_Delete(v);
                continue;
            }
            put_value(s, type_of(s), v);
            notify_setting(d, s);
        }
    } else if (strcmp(action, "prepareForDfu") && strcmp(action, "releaseFromDfu")) {
        return fail("[NOT_SUPPORTED] unknown control request '%s'", action);
    }
    return done(NULL);
}

static char *call_control_request(const cJSON *request, const char *command)
{
    if (!strcmp(command, "GetPrimaryDevice")) {
        notify_primary();
        return done(NULL);
    }
    if (!strcmp(command, "SetPrimaryDevice")) {
        const char *id = str(cJSON_GetObjectItem(request, "Payload"), "DeviceId");
        device *d = find_device(devices, id);
        if (!d) return fail("[NOT_FOUND] unknown device '%s'", id);
        if (!can_be_primary(d)) return fail("[NOT_SUPPORTED] device '%s' cannot be the primary call-control device", id);
        snprintf(primary, sizeof primary, "%s", id);
        notify_primary();
        return done(NULL);
    }
    if (!strcmp(command, "SetAERSSettings")) {
        const cJSON *aers = cJSON_GetObjectItem(request, "AERSSetting");
        device *d = find_device(devices, str(aers, "DeviceId"));
        if (!d) return fail("[NOT_FOUND] unknown device '%s'", str(aers, "DeviceId"));
        cJSON_Delete(d->aers);
        d->aers = cJSON_Duplicate(cJSON_GetObjectItem(aers, "Settings"), 1);
        return done(NULL);
    }
    return fail("[NOT_IMPLEMENTED] unknown call-control request '%s'", command);
}

static char *handle_request(const cJSON *request)
{
    static const char call_control[] = "/extension/legacyhost/callcontrol/", control[] = "/device/control/";
    const char *method = str(request, "Method"), *resource = str(request, "ResourceId"), *id = str(request, "DeviceId");
    const cJSON *params = cJSON_GetObjectItem(request, "Params");
    if (!strcasecmp(method, "LIST") && !strcmp(resource, "driver")) {
        cJSON *versions = cJSON_CreateArray(), *version = cJSON_CreateObject();
        cJSON_AddStringToObject(version, "LibraryVersion", LIBRARY_VERSION);
        cJSON_AddItemToArray(versions, version);
        return done(versions);
    }
    if (!strcasecmp(method, "POST") && !strncmp(resource, call_control, sizeof call_control - 1))
        return call_control_request(request, resource + sizeof call_control - 1);
    device *d = find_device(devices, id);
    if (!d) return fail("[NOT_FOUND] unknown device '%s'", id);
    if (!strcmp(resource, "/device/settings")) {
        if (!strcasecmp(method, "LIST")) return list_settings(d, flag(params, "GetValues"));
        cJSON *s = find_named(d->settings, str(params, "Name"));
        if (!s) return fail("[NOT_SUPPORTED] Device cannot support setting '%s'", str(params, "Name"));
        if (!strcasecmp(method, "GET")) return done(cJSON_Duplicate(s, 1));
        if (!strcasecmp(method, "SET")) return set_setting(d, s, params);
    }
    if (!strcasecmp(method, "LIST") && !strcmp(resource, "/device/generic")) return generic_settings(d);
    if (!strcasecmp(method, "GET") && !strcmp(resource, "/device/firmware")) return firmware_request(d, str(params, "Name"));
    if (!strcasecmp(method, "POST") && !strncmp(resource, control, sizeof control - 1))
        return control_request(d, resource + sizeof control - 1);
    return fail("[NOT_IMPLEMENTED] %s %s is not a request of this library", method, resource);
}

/* ---- exports ---- */

EXPORT int poly_initialize_context_ex2(void **ctx, uint32_t flags, const char *excluded_libraries)
{
    (void)flags; /* the Windows HID driver and Bluetooth switches change nothing here: all links are simulated alike */
    if (!ctx) return JL_IllegalArgument;
    pthread_mutex_lock(&lock);
    snprintf(excluded, sizeof excluded, "%s", excluded_libraries ? excluded_libraries : "");
    free_devices(devices);
    devices = NULL;
    loaded = 0;
    ensure_loaded();
    *ctx = &context;
    pthread_mutex_unlock(&lock);
    return JL_Success;
}

EXPORT int poly_cleanup_context(void *ctx)
{
    (void)ctx;
    pthread_mutex_lock(&lock);
    callback = NULL;
    stop_watcher();
    free_devices(devices);
    devices = NULL;
    loaded = 0;
    *primary = '\0';
    pthread_mutex_unlock(&lock);
    return JL_Success;
}

EXPORT int jalrelix_register_notification_callback(notification_callback cb)
{
    if (!cb) return JL_IllegalArgument;
    int rc = JL_Success;
    pthread_mutex_lock(&lock);
    ensure_loaded();
    callback = cb;
    if (!running) {
        running = 1;
        if (pthread_create(&watcher, NULL, watch, NULL)) {
            running = 0;
            callback = NULL;
            rc = JL_SystemError;
        }
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT int jalrelix_unregister_notification_callback(notification_callback cb)
{
    int rc = JL_NotFound;
    pthread_mutex_lock(&lock);
    if (cb && cb == callback) {
        callback = NULL;
        stop_watcher();
        rc = JL_Success;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT int jalrelix_get_devices(uint8_t *buffer, uint32_t size, uint32_t *needed, int flags)
{
    (void)flags;
    cJSON *root = cJSON_CreateObject(), *list = cJSON_AddArrayToObject(root, "list");
    pthread_mutex_lock(&lock);
    ensure_loaded();
    for (device *d = devices; d; d = d->next) cJSON_AddItemToArray(list, device_json(d, NULL, 1));
    pthread_mutex_unlock(&lock);
    char *text = print(root);
    if (!text) return JL_NoMemory;
    uint32_t length = (uint32_t)strlen(text) + 1;
    if (needed) *needed = length;
    int rc = buffer && size >= length ? JL_Success : JL_BufferTooSmall;
    if (rc == JL_Success) memcpy(buffer, text, length);
    free(text);
    return rc;
}

EXPORT int jalrelix_request(const char *request, void **response)
{
    if (!request || !response) return JL_IllegalArgument;
    cJSON *parsed = cJSON_Parse(request);
    if (!parsed) return JL_JsonSyntaxError;
    if (!cJSON_IsString(cJSON_GetObjectItem(parsed, "Method")) || !cJSON_IsString(cJSON_GetObjectItem(parsed, "ResourceId"))) {
        cJSON_Delete(parsed);
        return JL_JsonInvalidRequest;
    }
    pthread_mutex_lock(&lock);
    ensure_loaded();
    char *answer = handle_request(parsed);
    pthread_mutex_unlock(&lock);
    cJSON_Delete(parsed);
    if (!answer) return JL_NoMemory;
    *response = answer;
    return JL_Success;
}

EXPORT const char *jalrelix_get_utf8(void *response) { return response; }

EXPORT int jalrelix_free(void *response)
{
    if (!response) return JL_InvalidHandle;
    free(response);
    return JL_Success;
}

EXPORT int get_logging_level(int *level)
{
    if (!level) return JL_IllegalArgument;
    pthread_mutex_lock(&lock);
    *level = log_level;
    pthread_mutex_unlock(&lock);
    return JL_Success;
}

EXPORT int set_logging_level(int *level)
{
    if (!level) return JL_IllegalArgument;
    pthread_mutex_lock(&lock);
    log_level = *level;
    pthread_mutex_unlock(&lock);
    return JL_Success;
}

/* The caller's buffer holds 512 characters (JalreLixLibrary's StringBuilder). */
EXPORT int get_log_output_path(char *path)
{
    if (!path) return JL_IllegalArgument;
    pthread_mutex_lock(&lock);
    snprintf(path, sizeof log_path, "%s", log_path);
    pthread_mutex_unlock(&lock);
    return JL_Success;
}

EXPORT int set_log_output_path(char *path)
{
    if (!path) return JL_IllegalArgument;
    pthread_mutex_lock(&lock);
    snprintf(log_path, sizeof log_path, "%s", path);
    pthread_mutex_unlock(&lock);
    return JL_Success;
}
