/*
 * Stand-in for the headset vendor's native call-control SDK (call_control_internal_sdk), because neither that
 * library nor its USB headset can be had here. It exports the seven functions CallControlSDK's CallControl.cs imports
 * and simulates one connected headset:
 *   - connect_headset/disconnect_headset connect it by serial number and report the result through the
 *     registered event handler, as the SDK does, from its own thread;
 *   - set_call_state/set_mute_state record what the app shows on the headset;
 *   - send_internal_command keeps the exclusive-mode count and reports exclusive mode on/off through the
 *     internal event handler;
 *   - button presses come from a file a tester appends words to, one per line.
 * Files live in $CALL_CONTROL_SDK_DIR (default /tmp/call_control_sdk):
 *   buttons  answer, end, reject, hold, resume, redial, flash, mute, unmute, volup, voldown, unplug
 *            (only lines written after connect_headset count);
 *   state    what the headset holds now: connected, serial, call, mute, exclusive (rewritten on each change).
 * Numbers are those of CallControlSDK's enums: CallState, SdkEvent, InternalCommand, InternalEvent.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef void (*event_handler)(int);

enum { EV_ANSWER, EV_TERMINATE, EV_REJECT, EV_HOLD, EV_RESUME, EV_REDIAL, EV_FLASH, EV_MUTE, EV_UNMUTE,
       EV_DISCONNECT, EV_CONNECT_SUCCESS, EV_CONNECT_FAILED };
enum { IE_EXCLUSIVE_ENABLED = 0, IE_EXCLUSIVE_DISABLED = 1, IE_VOLUME_UP = 12, IE_VOLUME_DOWN = 13 };
enum { CMD_EXCLUSIVE_INC, CMD_EXCLUSIVE_DEC, CMD_EXCLUSIVE_CLEAR, CMD_MOC_HOOK_OFF, CMD_MOC_HOOK_ON, CMD_MOC_FLASH,
       CMD_HID2_REJECT };

static const char *call_state_names[] = { "Idle", "Incoming", "Outgoing", "Active", "ActiveAndIncoming",
                                          "ActiveAndHeld", "Held" };

static const struct { const char *word; int internal; int event; } buttons[] = {
    { "answer", 0, EV_ANSWER }, { "end", 0, EV_TERMINATE }, { "reject", 0, EV_REJECT }, { "hold", 0, EV_HOLD },
    { "resume", 0, EV_RESUME }, { "redial", 0, EV_REDIAL }, { "flash", 0, EV_FLASH }, { "mute", 0, EV_MUTE },
    { "unmute", 0, EV_UNMUTE }, { "unplug", 0, EV_DISCONNECT },
    { "volup", 1, IE_VOLUME_UP }, { "voldown", 1, IE_VOLUME_DOWN },
};

#define QUEUE_SIZE 64

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t worker;
static int worker_started;
static event_handler handler;
static event_handler internal_handler;
static struct { int internal; int event; } queue[QUEUE_SIZE];
static int queue_head, queue_count;

static char dir[1024];
static long buttons_offset;
static int connected, call_state, muted, exclusive_count;
static char serial[256];

/* Called with the lock held. */
static void enqueue(int internal, int event)
{
    if (queue_count == QUEUE_SIZE)
        return;
    queue[(queue_head + queue_count) % QUEUE_SIZE].internal = internal;
    queue[(queue_head + queue_count) % QUEUE_SIZE].event = event;
    queue_count++;
}

/* Called with the lock held. */
static void write_state(void)
{
    char path[1100], tmp[1100];
    snprintf(path, sizeof path, "%s/state", dir);
    snprintf(tmp, sizeof tmp, "%s/state.tmp", dir);
    FILE *f = fopen(tmp, "w");
    if (!f)
        return;
    fprintf(f, "connected=%d\nserial=%s\ncall=%s\nmute=%d\nexclusive=%d\n", connected, serial,
            call_state_names[call_state], muted, exclusive_count > 0);
    fclose(f);
    rename(tmp, path);
}

static void make_dirs(const char *path)
{
    char buf[1024];
    snprintf(buf, sizeof buf, "%s", path);
    for (char *p = buf + 1; *p; p++) {
        if (*p == '/') {
            *p = 0;
            mkdir(buf, 0777);
            *p = '/';
        }
    }
    mkdir(buf, 0777);
}

/* Called with the lock held: turns the lines appended to the buttons file into events. */
static void read_buttons(void)
{
    char path[1100], line[128];
    snprintf(path, sizeof path, "%s/buttons", dir);
    FILE *f = fopen(path, "r");
    if (!f)
        return;
    fseek(f, 0, SEEK_END);
    if (ftell(f) < buttons_offset)
        buttons_offset = 0; /* the tester truncated the file */
    fseek(f, buttons_offset, SEEK_SET);
    while (fgets(line, sizeof line, f)) {
        if (!strchr(line, '\n'))
            break; /* a line still being written: read it next time */
        buttons_offset = ftell(f);
        line[strcspn(line, " \r\n")] = 0;
        for (size_t i = 0; i < sizeof buttons / sizeof buttons[0]; i++) {
            if (strcmp(line, buttons[i].word) != 0 || !connected)
                continue;
            if (buttons[i].event == EV_MUTE || buttons[i].event == EV_UNMUTE)
                muted = buttons[i].event == EV_MUTE;
            if (buttons[i].event == EV_DISCONNECT) {
                connected = 0;
                exclusive_count = 0;
                call_state = 0;
            }
            enqueue(buttons[i].internal, buttons[i].event);
            write_state();
        }
    }
    fclose(f);
}

static void *run(void *unused)
{
    (void)unused;
    for (;;) {
        pthread_mutex_lock(&lock);
        read_buttons();
        while (queue_count > 0) {
            int internal = queue[queue_head].internal, event = queue[queue_head].event;
            queue_head = (queue_head + 1) % QUEUE_SIZE;
            queue_count--;
            event_handler target = internal ? internal_handler : handler;
            /* The app's handlers call back into this library, so they run without the lock. */
            pthread_mutex_unlock(&lock);
            if (target)
                target(event);
            pthread_mutex_lock(&lock);
        }
        pthread_mutex_unlock(&lock);
        usleep(50 * 1000);
    }
    return NULL;
}

unsigned char connect_headset(const char *serial_number)
{
    pthread_mutex_lock(&lock);
    const char *base = getenv("CALL_CONTROL_SDK_DIR");
    snprintf(dir, sizeof dir, "%s", base && *base ? base : "/tmp/call_control_sdk");
    make_dirs(dir);

    char path[1100];
    snprintf(path, sizeof path, "%s/buttons", dir);
    FILE *f = fopen(path, "a"); /* creates it for the tester; presses made before this connect do not count */
    if (f) {
        fseek(f, 0, SEEK_END);
        buttons_offset = ftell(f);
        fclose(f);
    }

    if (!worker_started && pthread_create(&worker, NULL, run, NULL) == 0) {
        pthread_detach(worker);
        worker_started = 1;
    }

    unsigned char result = serial_number && *serial_number;
    if (result) {
        snprintf(serial, sizeof serial, "%s", serial_number);
        connected = 1;
        call_state = 0;
        muted = 0;
        exclusive_count = 0;
    }
    enqueue(0, result ? EV_CONNECT_SUCCESS : EV_CONNECT_FAILED);
    write_state();
    pthread_mutex_unlock(&lock);
    return result;
}

unsigned char disconnect_headset(void)
{
    pthread_mutex_lock(&lock);
    connected = 0;
    call_state = 0;
    exclusive_count = 0;
    write_state();
    pthread_mutex_unlock(&lock);
    return 1;
}

unsigned char register_event_handler(event_handler event_handler)
{
    pthread_mutex_lock(&lock);
    handler = event_handler;
    pthread_mutex_unlock(&lock);
    return 1;
}

unsigned char register_internal_event_handler(event_handler event_handler)
{
    pthread_mutex_lock(&lock);
    internal_handler = event_handler;
    pthread_mutex_unlock(&lock);
    return 1;
}

unsigned char set_call_state(int state)
{
    pthread_mutex_lock(&lock);
    unsigned char result = connected && state >= 0 && state <= 6;
    if (result) {
        call_state = state;
        write_state();
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* The app marshals its bool as a 4-byte Win32 BOOL. */
unsigned char set_mute_state(int mute_state)
{
    pthread_mutex_lock(&lock);
    unsigned char result = connected;
    if (result) {
        muted = mute_state != 0;
        write_state();
    }
    pthread_mutex_unlock(&lock);
    return result;
}

unsigned char send_internal_command(int command)
{
    pthread_mutex_lock(&lock);
    unsigned char result = connected && command >= CMD_EXCLUSIVE_INC && command <= CMD_HID2_REJECT;
    if (result) {
        int was_exclusive = exclusive_count > 0;
        if (command == CMD_EXCLUSIVE_INC)
            exclusive_count++;
        else if (command == CMD_EXCLUSIVE_DEC && exclusive_count > 0)
            exclusive_count--;
        else if (command == CMD_EXCLUSIVE_CLEAR)
            exclusive_count = 0;
        /* The hook, flash and reject commands mirror a softphone's state to the headset, which shows no more. */
        if (command <= CMD_EXCLUSIVE_CLEAR) {
            if (!was_exclusive && exclusive_count > 0)
                enqueue(1, IE_EXCLUSIVE_ENABLED);
            else if (exclusive_count == 0)
                enqueue(1, IE_EXCLUSIVE_DISABLED);
        }
        write_state();
    }
    pthread_mutex_unlock(&lock);
    return result;
}
