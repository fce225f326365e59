/*
 * Stand-in for the Windows desktop (user32, gdi32, shcore), for running IndependentInput under
 * Mono on Linux; the exe's config maps the three DLLs here. It is not Windows: monitors and other
 * programs' windows come from the text file named by INDEPENDENTINPUT_DESKTOP, read again when it
 * changes; memory DCs and DIB sections are real; SetWindowPos, ShowWindow and UpdateLayeredWindow
 * keep each window's state and write one trace line a call to the file named by
 * INDEPENDENTINPUT_TRACE (else standard error); UpdateLayeredWindow saves the window's latest
 * picture as a PAM image in the folder named by INDEPENDENTINPUT_PICTURES.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { int x, y; } POINT;
typedef struct { int cx, cy; } SIZE;
typedef struct { uint32_t size; int32_t width, height; uint16_t planes, bitCount; } BITMAPINFOHEADER;
typedef struct { uint8_t op, flags, constantAlpha, format; } BLENDFUNCTION;

typedef struct { int left, top, right, bottom, dpi; } Monitor;
typedef struct { intptr_t handle, parent; int pid, left, top, right, bottom; char name[256]; } Listed;
/* A window the program placed: what SetWindowPos, ShowWindow and UpdateLayeredWindow left. */
typedef struct { intptr_t handle; int x, y, cx, cy, shown, alpha; } Placed;
/* A DIB section, and a memory DC holding one selected object. */
typedef struct { int width, height, topDown; uint8_t *bits; } Dib;
typedef struct { void *selected; } Dc;

static Monitor monitors[16];
static int monitorCount;
static Listed listed[256];
static int listedCount;
static Placed placed[64];
static int placedCount;
static struct stat loaded;
static int loadedOnce;
static FILE *trace;
/* The bitmap a new DC holds before anything is selected into it. */
static Dib stockBitmap = { 1, 1, 1, NULL };

static void Load(void) {
    const char *path = getenv("INDEPENDENTINPUT_DESKTOP");
    struct stat now;
    memset(&now, 0, sizeof now);
    if (path != NULL) stat(path, &now);
    if (loadedOnce && now.st_mtime == loaded.st_mtime && now.st_size == loaded.st_size
        && now.st_ino == loaded.st_ino) return;
    loaded = now;
    loadedOnce = 1;
    monitorCount = listedCount = 0;
    FILE *file = path != NULL ? fopen(path, "r") : NULL;
    char line[512];
    while (file != NULL && fgets(line, sizeof line, file)) {
        Monitor m;
        Listed w;
        int used = 0;
        line[strcspn(line, "\r\n")] = 0;
        if (sscanf(line, " monitor %d %d %d %d %d", &m.left, &m.top, &m.right, &m.bottom,
                   &m.dpi) == 5 && monitorCount < 16) {
            monitors[monitorCount++] = m;
        } else if (sscanf(line, " window %li %li %i %d %d %d %d %n", &w.handle, &w.parent, &w.pid,
                          &w.left, &w.top, &w.right, &w.bottom, &used) == 7 && used > 0
                   && line[used] != 0 && listedCount < 256) {
            snprintf(w.name, sizeof w.name, "%s", line + used);
            listed[listedCount++] = w;
        }
    }
    if (file != NULL) fclose(file);
    if (monitorCount == 0) {
        Monitor fallback = { 0, 0, 1920, 1080, 96 };
        monitors[monitorCount++] = fallback;
    }
}

static Listed *FindListed(intptr_t handle) {
    for (int i = 0; i < listedCount; i++) if (listed[i].handle == handle) return &listed[i];
    return NULL;
}

static long Distance(int value, int low, int high) {
    return value < low ? low - value : value >= high ? value - high + 1 : 0;
}

void *MonitorFromPoint(POINT point, uint32_t flags) {
    Load();
    int best = -1;
    long bestDistance = 0;
    for (int i = 0; i < monitorCount; i++) {
        long dx = Distance(point.x, monitors[i].left, monitors[i].right);
        long dy = Distance(point.y, monitors[i].top, monitors[i].bottom);
        if (best < 0 || dx * dx + dy * dy < bestDistance) {
            best = i;
            bestDistance = dx * dx + dy * dy;
        }
    }
    /* MONITOR_DEFAULTTONULL (0) gives no monitor for a point outside all of them, and
       MONITOR_DEFAULTTOPRIMARY (1) the first one. */
    if (bestDistance != 0 && flags != 2) best = flags == 1 ? 0 : -1;
    return best < 0 ? NULL : (void *)(intptr_t)(0x10000 + best);
}

int32_t GetDpiForMonitor(void *monitor, int type, uint32_t *x, uint32_t *y) {
    Load();
    intptr_t index = (intptr_t)monitor - 0x10000;
    if (index < 0 || index >= monitorCount) return (int32_t)0x80070057; /* E_INVALIDARG */
    *x = *y = (uint32_t)monitors[index].dpi;
    return 0;
}

static int Contains(const Listed *w, POINT point) {
    return point.x >= w->left && point.x < w->right && point.y >= w->top && point.y < w->bottom;
}

/* Among the windows with this parent, the last listed that contains the point, then its
   children in turn. */
void *WindowFromPhysicalPoint(POINT point) {
    Load();
    intptr_t found = 0;
    for (int again = 1; again;) {
        again = 0;
        for (int i = listedCount - 1; i >= 0; i--) {
            if (listed[i].parent == found && listed[i].handle != found
                && Contains(&listed[i], point)) {
                found = listed[i].handle;
                again = 1;
                break;
            }
        }
    }
    return (void *)found;
}

/* Every flag gives the top-level window here; the program asks only for GA_ROOT (2). */
void *GetAncestor(void *window, uint32_t flags) {
    Load();
    Listed *w = FindListed((intptr_t)window);
    for (int depth = 0; w != NULL && w->parent != 0 && depth < 256; depth++) {
        Listed *parent = FindListed(w->parent);
        if (parent == NULL) break;
        w = parent;
    }
    (void)flags;
    return w == NULL ? NULL : (void *)w->handle;
}

int GetClassNameW(void *window, uint16_t *name, int length) {
    Load();
    Listed *w = FindListed((intptr_t)window);
    if (w == NULL || length <= 0) return 0;
    int count = 0;
    /* The names are ASCII, so each byte becomes one UTF-16 unit. */
    for (; w->name[count] != 0 && count < length - 1; count++) name[count] = (uint8_t)w->name[count];
    name[count] = 0;
    return count;
}

/* CharSet.Unicode makes Mono look for the W entry first; the plain name is the same call. */
int GetClassName(void *window, uint16_t *name, int length) {
    return GetClassNameW(window, name, length);
}

void *CreateCompatibleDC(void *dc) {
    (void)dc;
    Dc *created = calloc(1, sizeof(Dc));
    if (created != NULL) created->selected = &stockBitmap;
    return created;
}

void *CreateDIBSection(void *dc, const BITMAPINFOHEADER *header, uint32_t usage, void **bits,
                       void *section, uint32_t offset) {
    (void)dc; (void)usage; (void)section; (void)offset;
    *bits = NULL;
    if (header->width <= 0 || header->height == 0 || header->bitCount != 32) return NULL;
    Dib *dib = calloc(1, sizeof(Dib));
    if (dib == NULL) return NULL;
    dib->width = header->width;
    dib->height = abs(header->height);
    dib->topDown = header->height < 0;
    dib->bits = calloc((size_t)dib->width * dib->height, 4);
    if (dib->bits == NULL) { free(dib); return NULL; }
    *bits = dib->bits;
    return dib;
}

void *SelectObject(void *dc, void *object) {
    if (dc == NULL || object == NULL) return NULL;
    void *previous = ((Dc *)dc)->selected;
    ((Dc *)dc)->selected = object;
    return previous;
}

int DeleteDC(void *dc) {
    free(dc);
    return dc != NULL;
}

int DeleteObject(void *object) {
    if (object == NULL || object == &stockBitmap) return 0;
    free(((Dib *)object)->bits);
    free(object);
    return 1;
}

static Placed *Place(void *window) {
    for (int i = 0; i < placedCount; i++) if (placed[i].handle == (intptr_t)window) return &placed[i];
    if (placedCount == 64) return NULL;
    Placed fresh = { (intptr_t)window, 0, 0, 0, 0, 0, 255 };
    placed[placedCount] = fresh;
    return &placed[placedCount++];
}

static void Trace(const char *call, const Placed *p, const char *detail) {
    if (trace == NULL) {
        const char *path = getenv("INDEPENDENTINPUT_TRACE");
        trace = path != NULL ? fopen(path, "a") : NULL;
        if (trace == NULL) trace = stderr;
    }
    fprintf(trace, "%s window=0x%lx %s pos=%d,%d size=%dx%d shown=%d alpha=%d\n", call,
            (long)p->handle, detail, p->x, p->y, p->cx, p->cy, p->shown, p->alpha);
    fflush(trace);
}

int SetWindowPos(void *window, void *after, int x, int y, int cx, int cy, uint32_t flags) {
    Placed *p = Place(window);
    if (p == NULL) return 0;
    if (!(flags & 0x0002)) { p->x = x; p->y = y; }        /* SWP_NOMOVE */
    if (!(flags & 0x0001)) { p->cx = cx; p->cy = cy; }    /* SWP_NOSIZE */
    if (flags & 0x0040) p->shown = 1;                     /* SWP_SHOWWINDOW */
    if (flags & 0x0080) p->shown = 0;                     /* SWP_HIDEWINDOW */
    char detail[96];
    snprintf(detail, sizeof detail, "after=%ld flags=0x%x", (long)(intptr_t)after, flags);
    Trace("SetWindowPos", p, detail);
    return 1;
}

int ShowWindow(void *window, int command) {
    Placed *p = Place(window);
    if (p == NULL) return 0;
    int was = p->shown;
    p->shown = command != 0; /* SW_HIDE is 0; every other command shows */
    char detail[32];
    snprintf(detail, sizeof detail, "command=%d", command);
    Trace("ShowWindow", p, detail);
    return was;
}

/* Writes the picture straight, not premultiplied, as PAM's RGB_ALPHA expects. */
static void SavePicture(const Placed *p, const Dib *dib, POINT source) {
    const char *folder = getenv("INDEPENDENTINPUT_PICTURES");
    if (folder == NULL) return;
    char path[1024];
    snprintf(path, sizeof path, "%s/window-0x%lx.pam", folder, (long)p->handle);
    FILE *file = fopen(path, "wb");
    if (file == NULL) return;
    fprintf(file, "P7\nWIDTH %d\nHEIGHT %d\nDEPTH 4\nMAXVAL 255\nTUPLTYPE RGB_ALPHA\nENDHDR\n",
            p->cx, p->cy);
    for (int y = 0; y < p->cy; y++) {
        for (int x = 0; x < p->cx; x++) {
            int sx = source.x + x, sy = source.y + y;
            uint8_t out[4] = { 0, 0, 0, 0 };
            if (sx >= 0 && sy >= 0 && sx < dib->width && sy < dib->height) {
                const uint8_t *bgra = dib->bits
                    + ((size_t)(dib->topDown ? sy : dib->height - 1 - sy) * dib->width + sx) * 4;
                for (int c = 0; c < 3 && bgra[3] != 0; c++) {
                    int value = bgra[2 - c] * 255 / bgra[3];
                    out[c] = (uint8_t)(value > 255 ? 255 : value);
                }
                out[3] = bgra[3];
            }
            fwrite(out, 1, 4, file);
        }
    }
    fclose(file);
}

int UpdateLayeredWindow(void *window, void *screen, const POINT *destination, const SIZE *size,
                        void *sourceDc, const POINT *source, uint32_t colorKey,
                        const BLENDFUNCTION *blend, uint32_t flags) {
    (void)screen; (void)colorKey;
    Placed *p = Place(window);
    if (p == NULL) return 0;
    if (destination != NULL) { p->x = destination->x; p->y = destination->y; }
    if (size != NULL) { p->cx = size->cx; p->cy = size->cy; }
    if (blend != NULL) p->alpha = blend->constantAlpha;
    char detail[32];
    snprintf(detail, sizeof detail, "flags=0x%x", flags);
    Trace("UpdateLayeredWindow", p, detail);
    POINT origin = { 0, 0 };
    Dib *dib = sourceDc != NULL ? ((Dc *)sourceDc)->selected : NULL;
    if (dib != NULL && dib != &stockBitmap) SavePicture(p, dib, source != NULL ? *source : origin);
    return 1;
}
