/*
 * Stand-in for Windows' shell32.dll under Mono (built as libshell32.dll.so, found through
 * LD_LIBRARY_PATH): the notification area that NativeTrayIcon talks to. Shell_NotifyIconW accepts
 * NIM_ADD, NIM_MODIFY, NIM_DELETE and NIM_SETVERSION for the icons it holds and prints each
 * balloon's title and text and each new tooltip to standard error; Shell_NotifyIconGetRect answers
 * a small rectangle at the bottom-right of the X screen.
 * The mouse on the icon: when SHELL32_STUB_INPUT names a FIFO, each line written to it ("hover",
 * "leave", "click" or "menu") reaches the newest icon's window as the shell's callback message,
 * posted through Mono's System.Windows.Forms.XplatUI.PostMessage.
 */
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <mono/jit/jit.h>
#include <mono/metadata/debug-helpers.h>
#include <mono/metadata/threads.h>

typedef struct {
    uint32_t size;
    void *window;
    uint32_t id;
    uint32_t flags;
    uint32_t callback_message;
    void *icon;
    uint16_t tip[128];
    uint32_t state;
    uint32_t state_mask;
    uint16_t info[256];
    uint32_t version;
    uint16_t info_title[64];
    uint32_t info_flags;
    uint8_t guid[16];
    void *balloon_icon;
} NotifyIconData;

typedef struct {
    uint32_t size;
    void *window;
    uint32_t id;
    uint8_t guid[16];
} NotifyIconIdentifier;

typedef struct { int32_t left, top, right, bottom; } Rect;

enum { NIM_ADD, NIM_MODIFY, NIM_DELETE, NIM_SETFOCUS, NIM_SETVERSION };
#define NIF_TIP 0x04
#define NIF_INFO 0x10
#define MAX_ICONS 16

static struct { void *window; uint32_t id; uint32_t callback; uint16_t tip[128]; } icons[MAX_ICONS];
static int newest = -1;

/* The slot of an icon, or with a null window the first free slot. */
static int find(void *window, uint32_t id)
{
    for (int i = 0; i < MAX_ICONS; i++)
        if (icons[i].window == window && (!window || icons[i].id == id))
            return i;
    return -1;
}

/* Writes UTF-16 text as UTF-8. */
static void print_utf16(const uint16_t *text, int length)
{
    for (int i = 0; i < length && text[i]; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80)
            fputc(c, stderr);
        else if (c < 0x800)
            fprintf(stderr, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000)
            fprintf(stderr, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else
            fprintf(stderr, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

/* Posts a callback code to the newest icon's window. It runs on a thread of its own that ends
 * after the call: a thread that stays known to Mono while it waits in native code would hold up
 * the garbage collector. */
static void *post(void *argument)
{
    intptr_t code = (intptr_t)argument;
    static MonoMethod *method;
    MonoThread *thread = mono_thread_attach(mono_get_root_domain());
    if (!method) {
        MonoMethodDesc *desc = mono_method_desc_new(
            "System.Windows.Forms.XplatUI:PostMessage(intptr,System.Windows.Forms.Msg,intptr,intptr)", 1);
        method = mono_method_desc_search_in_image(desc, mono_image_loaded("System.Windows.Forms"));
        mono_method_desc_free(desc);
    }
    if (method && newest >= 0 && icons[newest].window) {
        intptr_t window = (intptr_t)icons[newest].window, wparam = 0;
        intptr_t lparam = code | (intptr_t)icons[newest].id << 16;
        int32_t msg = (int32_t)icons[newest].callback;
        void *args[] = { &window, &msg, &wparam, &lparam };
        mono_runtime_invoke(method, NULL, args, NULL);
    }
    mono_thread_detach(thread);
    return NULL;
}

/* Reads the FIFO's lines and posts each word's code. */
static void *read_input(void *path)
{
    static const struct { const char *word; intptr_t code; } codes[] = {
        { "hover", 0x406 }, { "leave", 0x407 }, { "click", 0x202 }, { "menu", 0x7B } };
    char line[64];
    for (FILE *input; (input = fopen(path, "r")); fclose(input))
        while (fgets(line, sizeof line, input))
            for (size_t i = 0; i < sizeof codes / sizeof codes[0]; i++)
                if (!strncmp(line, codes[i].word, strlen(codes[i].word))) {
                    pthread_t poster;
                    pthread_create(&poster, NULL, post, (void *)codes[i].code);
                    pthread_join(poster, NULL);
                }
    return NULL;
}

static void start_input(void)
{
    static int started;
    const char *path = getenv("SHELL32_STUB_INPUT");
    pthread_t thread;
    if (path && !started++)
        pthread_create(&thread, NULL, read_input, (void *)path);
}

int Shell_NotifyIconW(uint32_t message, NotifyIconData *data)
{
    int index = data->window ? find(data->window, data->id) : -1;
    switch (message) {
    case NIM_ADD:
        if (index >= 0 || (index = find(NULL, 0)) < 0)
            return 0;
        icons[index].window = data->window;
        icons[index].id = data->id;
        icons[index].callback = data->callback_message;
        icons[index].tip[0] = 0;
        newest = index;
        fprintf(stderr, "[shell32] icon %u added\n", data->id);
        start_input();
        /* fall through: the new icon's tooltip is printed as well */
    case NIM_MODIFY:
        if (index < 0)
            return 0;
        if ((data->flags & NIF_TIP) && memcmp(icons[index].tip, data->tip, sizeof data->tip)) {
            memcpy(icons[index].tip, data->tip, sizeof data->tip);
            fputs("[shell32] tooltip: ", stderr);
            print_utf16(data->tip, 128);
            fputs("\n", stderr);
            fflush(stderr);
        }
        if (data->flags & NIF_INFO) {
            fputs("[shell32] balloon: ", stderr);
            print_utf16(data->info_title, 64);
            fputs("\n", stderr);
            print_utf16(data->info, 256);
            fputs("\n", stderr);
            fflush(stderr);
        }
        return 1;
    case NIM_DELETE:
        if (index < 0)
            return 0;
        icons[index].window = NULL;
        fprintf(stderr, "[shell32] icon %u deleted\n", data->id);
        return 1;
    case NIM_SETVERSION:
        return index >= 0 && data->version == 4;
    default:
        return 0;
    }
}

/* The X screen's size through libX11, loaded at run time so no X headers are needed. */
static int screen_size(int *width, int *height)
{
    void *x11 = dlopen("libX11.so.6", RTLD_LAZY);
    void *(*open_display)(const char *) = x11 ? dlsym(x11, "XOpenDisplay") : NULL;
    int (*default_screen)(void *) = x11 ? dlsym(x11, "XDefaultScreen") : NULL;
    int (*display_width)(void *, int) = x11 ? dlsym(x11, "XDisplayWidth") : NULL;
    int (*display_height)(void *, int) = x11 ? dlsym(x11, "XDisplayHeight") : NULL;
    int (*close_display)(void *) = x11 ? dlsym(x11, "XCloseDisplay") : NULL;
    void *display = open_display && default_screen && display_width && display_height && close_display
        ? open_display(NULL) : NULL;
    if (!display)
        return 0;
    int screen = default_screen(display);
    *width = display_width(display, screen);
    *height = display_height(display, screen);
    close_display(display);
    return 1;
}

int32_t Shell_NotifyIconGetRect(const NotifyIconIdentifier *identifier, Rect *location)
{
    int width, height;
    if (!identifier->window || find(identifier->window, identifier->id) < 0 || !screen_size(&width, &height))
        return (int32_t)0x80004005; /* E_FAIL */
    location->left = width - 40;
    location->top = height - 28;
    location->right = width - 16;
    location->bottom = height - 4;
    return 0;
}
