/*
 * A stand-in for the vendor's DFU executors (the programs bundled under the service's eDfu folder
 * that flash a device's firmware over its DFU protocol), because neither they nor the devices are
 * available here. It flashes a device simulated by the JalreLix stand-in: the device's entry in the
 * devices file ($JALRELIX_DEVICES_FILE, else ../clockwork/devices.json beside this program).
 *
 *   <protocol>Executor --device <bus device id> --firmware <image> [--language <name>]
 *
 * The image is the cloud stand-in's firmware file: {"Product": "0x430B", "Version": "2.2.0",
 * "Components": {...}}. The flash takes five steps, written as "progress N" lines; a device that
 * leaves the file meanwhile fails it. Then the entry gets the image's version (and component
 * versions, where the device lists them in Generic.firmwareVersionsList), or for a language the
 * "Language Selection" setting, and the library restarts the flashed device.
 * Exit codes: 0 flashed, 1 usage, 2 unreadable image, 3 device not found or disconnected,
 * 4 image of another product, 5 devices file not written.
 */
#include <cjson/cJSON.h>
#include <libgen.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

#define STEPS 5
#define STEP_MS 400

static char devices_path[4096];

static cJSON *read_json(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    rewind(f);
    char *text = size >= 0 ? malloc((size_t)size + 1) : NULL;
    cJSON *root = NULL;
    if (text && fread(text, 1, (size_t)size, f) == (size_t)size) {
        text[size] = '\0';
        root = cJSON_Parse(text);
    }
    free(text);
    fclose(f);
    return root;
}

static const char *str(const cJSON *o, const char *key)
{
    const cJSON *v = cJSON_GetObjectItemCaseSensitive(o, key);
    return cJSON_IsString(v) ? v->valuestring : "";
}

static cJSON *find_named(const cJSON *array, const char *key, const char *name)
{
    cJSON *item;
    cJSON_ArrayForEach(item, array) if (!strcmp(str(item, key), name)) return item;
    return NULL;
}

static cJSON *find_device(const cJSON *root, const char *device)
{
    return find_named(cJSON_GetObjectItemCaseSensitive(root, "Devices"), "DeviceId", device);
}

static int fail(int code, const char *message, const char *what)
{
    fprintf(stderr, "%s: %s\n", message, what);
    return code;
}

int main(int argc, char **argv)
{
    const char *device = NULL, *image_path = NULL, *language = NULL;
    for (int i = 1; i + 1 < argc; i += 2) {
        if (!strcmp(argv[i], "--device")) device = argv[i + 1];
        else if (!strcmp(argv[i], "--firmware")) image_path = argv[i + 1];
        else if (!strcmp(argv[i], "--language")) language = argv[i + 1];
    }
    if (!device || !image_path) return fail(1, "usage", "--device <id> --firmware <image> [--language <name>]");

    const char *env = getenv("JALRELIX_DEVICES_FILE");
    char self[4096] = "";
    ssize_t n = readlink("/proc/self/exe", self, sizeof self - 1);
    self[n > 0 ? n : 0] = '\0';
    if (env && *env) snprintf(devices_path, sizeof devices_path, "%s", env);
    else snprintf(devices_path, sizeof devices_path, "%s/../clockwork/devices.json", dirname(self));

    cJSON *image = read_json(image_path);
    if (!image || !*str(image, "Version")) return fail(2, "unreadable firmware image", image_path);
    cJSON *root = read_json(devices_path);
    const cJSON *entry = find_device(root, device);
    if (!entry) return fail(3, "device not found", device);
    if (strcasecmp(str(cJSON_GetObjectItemCaseSensitive(entry, "Data"), "DeviceProductId"), str(image, "Product")))
        return fail(4, "the firmware is not for this device", str(image, "Product"));
    cJSON_Delete(root);

    for (int step = 0; step < STEPS; step++) {
        printf("progress %d\n", step * 100 / STEPS);
        fflush(stdout);
        nanosleep(&(struct timespec){ .tv_sec = 0, .tv_nsec = STEP_MS * 1000000L }, NULL);
        root = read_json(devices_path);
        int present = find_device(root, device) != NULL;
        cJSON_Delete(root);
        if (!present) return fail(3, "device disconnected", device);
    }

    root = read_json(devices_path);
    cJSON *flashed = find_device(root, device);
    if (!flashed) return fail(3, "device disconnected", device);
    if (language) {
        cJSON *setting = find_named(cJSON_GetObjectItemCaseSensitive(flashed, "Settings"), "Name", "Language Selection");
        if (setting) cJSON_ReplaceItemInObjectCaseSensitive(setting, "Value", cJSON_CreateString(language));
    } else {
        cJSON_ReplaceItemInObjectCaseSensitive(flashed, "FirmwareVersion", cJSON_CreateString(str(image, "Version")));
        cJSON *generic = cJSON_GetObjectItemCaseSensitive(flashed, "Generic");
        const cJSON *components = cJSON_GetObjectItemCaseSensitive(image, "Components");
        if (components && cJSON_GetObjectItemCaseSensitive(generic, "firmwareVersionsList")) {
            char *list = cJSON_PrintUnformatted(components);
            cJSON_ReplaceItemInObjectCaseSensitive(generic, "firmwareVersionsList", cJSON_CreateString(list));
            free(list);
        }
    }

    /* Written whole and renamed over the file, so the library never reads half of it. */
    char temporary[4200];
    snprintf(temporary, sizeof temporary, "%s.flash", devices_path);
    char *text = cJSON_Print(root);
    FILE *f = fopen(temporary, "wb");
    int written = f && fputs(text, f) >= 0;
    if (f) written = !fclose(f) && written;
    free(text);
    if (!written || rename(temporary, devices_path)) return fail(5, "devices file not written", devices_path);
    printf("progress 100\n");
    return 0;
}
