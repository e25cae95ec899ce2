/*
 * Stand-in for the Windows desktop (user32.dll, kernel32.dll) and for RimStream's Windows Graphics
 * Capture bridge, which cannot run here; the example's build makes user32.dll.so, kernel32.dll.so
 * and libRimStreamWgc.so of it. Monitors and windows come from the file named by RIMSTREAM_DESKTOP,
 * re-read on every call, one a line, windows topmost first:
 *   monitor <hmon> <image>
 *   window <hwnd> <hmon> <visible 0|1> <pid> <exe path> <image> <title to end of line>
 * Images are binary PPM (P6, maxval 255) beside the file. A process handle is its pid; frames are
 * the source's image as BGRA, rows top-down.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef long H;
typedef struct { int window, visible, pid; H h, mon; char exe[260], image[260], title[260]; } Item;

/* Returns how many items were read, or -1 when the file cannot be read. */
static int load(Item *it) {
    char *path = getenv("RIMSTREAM_DESKTOP"), line[1024];
    FILE *f = path ? fopen(path, "r") : NULL;
    int n = 0, at;
    if (!f) return -1;
    while (n < 64 && fgets(line, sizeof line, f)) {
        Item *i = memset(&it[n], 0, sizeof *it);
        line[strcspn(line, "\r\n")] = 0;
        at = (int)strlen(line);
        i->window = sscanf(line, "window %ld %ld %d %d %259s %259s %n", &i->h, &i->mon, &i->visible, &i->pid, i->exe, i->image, &at) == 6;
        strcpy(i->title, line + at);
        n += i->window || sscanf(line, "monitor %ld %259s", &i->mon, i->image) == 2;
    }
    fclose(f);
    return n;
}

/* The window (1), monitor (0) or process's window (2) with handle h, or NULL. */
static Item *find(int kind, H h) {
    static __thread Item it[64];
    for (int k = 0, n = load(it); k < n; k++)
        if (it[k].window == (kind > 0) && (kind == 2 ? it[k].pid : kind ? it[k].h : it[k].mon) == h) return &it[k];
    return NULL;
}

/* Copies s as 16-bit characters with a terminator, cut to fit max; returns the count copied. */
static int wide(const char *s, uint16_t *out, int max) {
    int k = 0;
    for (; s[k] && k < max - 1; k++) out[k] = (unsigned char)s[k];
    out[k] = 0;
    return k;
}

int EnumDisplayMonitors(H dc, void *clip, int (*proc)(H, H, void *, H), H data) {
    Item it[64];
    int n = load(it);
    for (int k = 0; k < n; k++) if (!it[k].window && !proc(it[k].mon, 0, NULL, data)) break;
    return n >= 0;
}
int EnumWindows(int (*proc)(H, H), H data) {
    Item it[64];
    int n = load(it);
    for (int k = 0; k < n; k++) if (it[k].window && !proc(it[k].h, data)) break;
    return n >= 0;
}
int IsWindow(H w) { return find(1, w) != NULL; }
int IsWindowVisible(H w) { Item *i = find(1, w); return i && i->visible; }
H MonitorFromWindow(H w, uint32_t flags) { Item *i = find(1, w); return i ? i->mon : 0; }
uint32_t GetWindowThreadProcessId(H w, uint32_t *pid) { Item *i = find(1, w); *pid = i ? i->pid : 0; return i != NULL; }
int GetWindowTextLengthW(H w) { Item *i = find(1, w); return i ? (int)strlen(i->title) : 0; }
int GetWindowTextW(H w, uint16_t *buf, int max) { Item *i = find(1, w); return wide(i ? i->title : "", buf, max); }

H OpenProcess(uint32_t access, int inherit, uint32_t pid) { return find(2, pid) ? (H)pid : 0; }
int QueryFullProcessImageNameW(H process, uint32_t flags, uint16_t *buf, uint32_t *size) {
    Item *i = find(2, process);
    return i && (*size = wide(i->exe, buf, (int)*size)) == strlen(i->exe);
}
int CloseHandle(H handle) { return 1; }

/* The capture bridge: a session is the Item it captures and its last frame. */
typedef struct { Item source; uint8_t *frame; } Session;
int RSW_IsSupported(void) { Item it[64]; return load(it) >= 0; }
static Session *start(int kind, H h) {
    Item *i = find(kind, h);
    Session *s = i ? calloc(1, sizeof *s) : NULL;
    if (s) s->source = *i;
    return s;
}
Session *RSW_StartWindow(H w) { return start(1, w); }
Session *RSW_StartMonitor(H mon) { return start(0, mon); }
/* Valid until the session's next read or stop; NULL when the source or its image is gone. */
uint8_t *RSW_GetFrame(Session *s, int *w, int *h) {
    Item *i = find(s->source.window, s->source.window ? s->source.h : s->source.mon);
    char *env = getenv("RIMSTREAM_DESKTOP"), *slash = strrchr(env, '/'), path[600];
    int max;
    if (!i) return NULL;
    snprintf(path, sizeof path, "%.*s%s", slash ? (int)(slash - env + 1) : 0, env, i->image);
    FILE *f = fopen(path, "rb");
    size_t px = 0;
    if (f && fscanf(f, "P6 %d %d %d", w, h, &max) == 3 && fgetc(f) != EOF && *w > 0 && *h > 0) {
        px = (size_t)*w * *h;
        s->frame = realloc(s->frame, px * 4);
        if (fread(s->frame, 3, px, f) != px) px = 0;
    }
    if (f) fclose(f);
    /* Widened in place from the end, so no pixel is overwritten before it is read. */
    for (size_t k = px; k-- > 0;) {
        uint8_t *p = s->frame, r = p[3 * k], g = p[3 * k + 1], b = p[3 * k + 2];
        p[4 * k] = b; p[4 * k + 1] = g; p[4 * k + 2] = r; p[4 * k + 3] = 255;
    }
    return px ? s->frame : NULL;
}
void RSW_Stop(Session *s) { free(s->frame); free(s); }
