/*
 * Stand-in for the Windows desktop and RimStream's capture bridge, which cannot run here. It reads
 * the file named by RIMSTREAM_DESKTOP on every call, one line each, windows topmost first:
 *   monitor <hmon> <image>
 *   window <hwnd> <hmon> <visible 0|1> <image> <title to end of line>
 * Images are binary PPMs beside the file.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef long H;
typedef struct { int window, visible; H h, mon; char image[260], title[260]; } Item;

/* Returns -1 when the file cannot be read. */
static int load(Item *it) {
    char *path = getenv("RIMSTREAM_DESKTOP"), line[1024];
    FILE *f = path ? fopen(path, "r") : NULL;
    int n = 0, at;
    if (!f) return -1;
    while (n < 64 && fgets(line, sizeof line, f)) {
        Item *i = memset(&it[n], 0, sizeof *it);
        line[strcspn(line, "\r\n")] = 0;
        at = (int)strlen(line);
        i->window = sscanf(line, "window %ld %ld %d %259s %n", &i->h, &i->mon, &i->visible, i->image, &at) == 4;
        strcpy(i->title, line + at);
        n += i->window || sscanf(line, "monitor %ld %259s", &i->mon, i->image) == 2;
    }
    fclose(f);
    return n;
}

/* The window (kind 1) or monitor (0) with handle h, or NULL. */
static Item *find(int kind, H h) {
    static __thread Item it[64];
    for (int k = 0, n = load(it); k < n; k++)
        if (it[k].window == kind && (kind ? it[k].h : it[k].mon) == h) return &it[k];
    return NULL;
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
int GetWindowTextLengthW(H w) { Item *i = find(1, w); return i ? (int)strlen(i->title) : 0; }
int GetWindowTextW(H w, uint16_t *buf, int max) {
    Item *i = find(1, w);
    int k = 0;
    for (; i && i->title[k] && k < max - 1; k++) buf[k] = (unsigned char)i->title[k];
    buf[k] = 0;
    return k;
}

/* A capture session; frames are BGRA, rows top-down. */
typedef struct { int kind; H h; uint8_t *frame; } Session;
int RSW_IsSupported(void) { Item it[64]; return load(it) >= 0; }
static Session *start(int kind, H h) {
    Session *s = find(kind, h) ? calloc(1, sizeof *s) : NULL;
    if (s) s->kind = kind, s->h = h;
    return s;
}
Session *RSW_StartWindow(H w) { return start(1, w); }
Session *RSW_StartMonitor(H mon) { return start(0, mon); }
uint8_t *RSW_GetFrame(Session *s, int *w, int *h) {
    Item *i = find(s->kind, s->h);
    char *env = getenv("RIMSTREAM_DESKTOP"), *slash = strrchr(env, '/'), path[600];
    snprintf(path, sizeof path, "%.*s%s", slash ? (int)(slash - env + 1) : 0, env, i ? i->image : "");
    FILE *f = i ? fopen(path, "rb") : NULL;
    size_t px = 0;
    int max;
    if (f && fscanf(f, "P6 %d %d %d", w, h, &max) == 3 && fgetc(f) != EOF && *w > 0 && *h > 0) {
        px = (size_t)*w * *h;
        s->frame = realloc(s->frame, px * 4);
        px = fread(s->frame, 3, px, f) == px ? px : 0;
    }
    if (f) fclose(f);
    /* Widened in place from the end. */
    for (size_t k = px; k-- > 0;) {
        uint8_t *p = s->frame, r = p[3 * k], g = p[3 * k + 1], b = p[3 * k + 2];
        p[4 * k] = b; p[4 * k + 1] = g; p[4 * k + 2] = r; p[4 * k + 3] = 255;
    }
    return px ? s->frame : NULL;
}
void RSW_Stop(Session *s) { free(s->frame); free(s); }
