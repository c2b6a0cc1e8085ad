/*
 * Stand-in for papgen.dll, the native pattern generator that 003 NPapgen.Evmetix wraps: every entry point
 * that PPGMInternalCAPI declares, built by the 003 project into dll/papgen.dll.
 *
 * Calling conventions the wrappers rely on: strings in and out are UTF-8; a string or handle list asked for
 * with a null buffer returns the length it needs (for strings including the terminating zero), a buffer
 * fills with at most size bytes or handles; errors are the negative GAPAT_ERROR codes; a failed creation
 * returns a zero handle.
 *
 * What it does: documents, pages, drawing areas, user areas, pidgets, texts, images, clear pattern, paper
 * layouts, print codes, colours and app info are kept and read back. A PAD is this library's own XML, one
 * element per line:
 *   <pad dpi scale origo [color|cmy] [repeatstart]>, <appinfo name value/>,
 *   <page address name width height [layout layoutpage printcode printcodesize repeated]>,
 *   <drawingarea name top left width height>, <userarea name top left width height>, <pidget name top left width height/>
 * and CreateEvmetixDocFromFileU loads it back. Background images are the pages' paper layouts (EPS, or a
 * page of a PDF) rendered by Ghostscript (gs on the PATH) as PNG files <address>.png into the given folder.
 * Printers are the folders of the spool directory, $PREPROCESSOR_SPOOL (default: spool in the working folder).
 *
 * Licences: the pattern itself can't be had. License_LoadFromFileU never loads a licence, so no handle is ever
 * a licence: named pidgets (which come from a licence) are not found, a unique-page store has no licensed
 * pages to hand out, and whatever puts pattern on paper fails with NO_LICENSE_FOR_PATTERN.
 */
#include <dirent.h>
#include <fcntl.h>
#include <spawn.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))

enum {
	UNSPEC_ERROR = -1, INPUT_SWITCH_ERROR = -2, FILE_NOT_FOUND = -4, IO_ERROR = -5, XML_PARSE_ERROR = -6,
	INVALID_LICENSE = -16, NO_LICENSE_FOR_PATTERN = -18, IMAGE_CONVERSION_ERROR = -19,
	PAPER_ELEMENT_NOT_FOUND = -22, ILLEGAL_PAPER_ADRESS = -23, OUT_OF_FORMS = -24, PAGE_OUTSIDE_DOC_RANGE = -39
};
enum { T_DOC = 0x50410001, T_PAGE, T_AREA, T_USER, T_PIDGET, T_UPC };

typedef struct { int n; void **items; } List;
typedef struct { int n; char **names, **values; } AppInfo;
typedef struct { int tag; char *name; float top, left, width, height; AppInfo info; } UserArea;
typedef struct { int tag; char *name; float top, left, width, height; List users; } Area;
typedef struct { int tag; char *name; float top, left, width, height; int builtIn; } Pidget;
typedef struct { float top, left, angle; char *text, *size, *font, *encoding; } Text;
typedef struct { char *file; float bottom, left, width, height, angle; } Image;
typedef struct { float bottom, left, width, height; } Clear;
typedef struct Doc Doc;
typedef struct {
	int tag; Doc *doc; char *address, *name; float width, height;
	List areas, pidgets, texts, images, clears; AppInfo info;
	char *layout, *printcode, *printcodeSize, *imageName; int layoutPage, repeated;
} Page;
struct Doc { int tag; List pages; AppInfo info; char *color, *switches; };
typedef struct { int tag; char *store; int handedOut; } Upc;

/* Library settings: kept; scale and origo say how the coordinates of a PAD are read. */
static int scale = 1, origo = 1, usingCache, maxSizeCache, resolutionGDI = 300;
static char *path2Cache;

static char *copy(const char *s) { return strdup(s ? s : ""); }
static void *add(List *l, void *item)
{
	l->items = realloc(l->items, sizeof(void *) * (l->n + 1));
	l->items[l->n++] = item;
	return item;
}
static int is(void *p, int tag) { return p && *(int *)p == tag; }

static int outString(const char *s, char *buffer, int size)
{
	int length = (int)strlen(s) + 1;
	if (buffer && size > 0) {
		int n = length < size ? length : size;
		memcpy(buffer, s, n - 1);
		buffer[n - 1] = 0;
	}
	return length;
}
static int outList(List *l, void **buffer, int size)
{
	if (buffer)
		for (int i = 0; i < l->n && i < size; i++) buffer[i] = l->items[i];
	return l->n;
}

/* App info: name/value pairs, a name set again replaces its value. */
static int infoFind(AppInfo *a, const char *name)
{
	for (int i = 0; i < a->n; i++)
		if (!strcmp(a->names[i], name)) return i;
	return -1;
}
static int infoSet(AppInfo *a, const char *name, const char *value)
{
	int i = infoFind(a, name);
	if (i < 0) {
		a->names = realloc(a->names, sizeof(char *) * (a->n + 1));
		a->values = realloc(a->values, sizeof(char *) * (a->n + 1));
		a->names[i = a->n++] = copy(name);
	} else free(a->values[i]);
	a->values[i] = copy(value);
	return i;
}
static int infoGet(AppInfo *a, const char *name, char *buffer, int size)
{
	int i = infoFind(a, name);
	return i < 0 ? PAPER_ELEMENT_NOT_FOUND : outString(a->values[i], buffer, size);
}
static int infoName(AppInfo *a, int index, char *buffer, int size)
{
	return index < 0 || index >= a->n ? PAPER_ELEMENT_NOT_FOUND : outString(a->names[index], buffer, size);
}
static int infoRemove(AppInfo *a, const char *name)
{
	int i = infoFind(a, name);
	if (i < 0) return PAPER_ELEMENT_NOT_FOUND;
	free(a->names[i]); free(a->values[i]);
	memmove(a->names + i, a->names + i + 1, sizeof(char *) * (a->n - i - 1));
	memmove(a->values + i, a->values + i + 1, sizeof(char *) * (a->n - i - 1));
	return --a->n;
}
static void infoFree(AppInfo *a)
{
	for (int i = 0; i < a->n; i++) { free(a->names[i]); free(a->values[i]); }
	free(a->names); free(a->values);
}

/* A page address has four parts, each a number or the wildcard "*". */
static int validAddress(const char *s)
{
	int parts = 1, digits = 0;
	for (; s && *s; s++) {
		if (*s == '.') { if (!digits) return 0; parts++; digits = 0; }
		else if (*s == '*' && !digits && (s[1] == '.' || !s[1])) digits = 1;
		else if (*s >= '0' && *s <= '9' && digits != 1) digits = 2;
		else return 0;
	}
	return s && parts == 4 && digits;
}

static int exists(const char *path) { struct stat st; return path && stat(path, &st) == 0; }

/* Millimetres in the units of the current scale (1 AD, 2 mm, 3 inch, 4 pt). */
static float fromMM(float mm)
{
	switch (scale) {
	case 2: return mm;
	case 3: return mm / 25.4f;
	case 4: return mm * 72 / 25.4f;
	default: return mm / 0.3f;
	}
}

/* ---- documents ---- */

API Doc *CreateEvmetixDoc(void)
{
	Doc *d = calloc(1, sizeof(Doc));
	d->tag = T_DOC;
	return d;
}

static void freeText(Text *t)
{
	free(t->text); free(t->size); free(t->font); free(t->encoding); free(t);
}

static void freePage(Page *p)
{
	for (int i = 0; i < p->areas.n; i++) {
		Area *a = p->areas.items[i];
		for (int j = 0; j < a->users.n; j++) {
			UserArea *u = a->users.items[j];
			free(u->name); infoFree(&u->info); free(u);
		}
		free(a->users.items); free(a->name); free(a);
	}
	for (int i = 0; i < p->pidgets.n; i++) { free(((Pidget *)p->pidgets.items[i])->name); free(p->pidgets.items[i]); }
	for (int i = 0; i < p->texts.n; i++) freeText(p->texts.items[i]);
	for (int i = 0; i < p->images.n; i++) { free(((Image *)p->images.items[i])->file); free(p->images.items[i]); }
	for (int i = 0; i < p->clears.n; i++) free(p->clears.items[i]);
	free(p->areas.items); free(p->pidgets.items); free(p->texts.items); free(p->images.items); free(p->clears.items);
	infoFree(&p->info);
	free(p->address); free(p->name); free(p->layout); free(p->printcode); free(p->printcodeSize); free(p->imageName);
	p->tag = 0;
	free(p);
}

API int EvmetixDoc_Delete(Doc *d)
{
	if (!is(d, T_DOC)) return UNSPEC_ERROR;
	for (int i = 0; i < d->pages.n; i++) freePage(d->pages.items[i]);
	free(d->pages.items); infoFree(&d->info); free(d->color); free(d->switches);
	d->tag = 0;
	free(d);
	return 0;
}

API int EvmetixDoc_SetColorRGB(Doc *d, int red, int green, int blue)
{
	char color[40];
	if (!is(d, T_DOC)) return UNSPEC_ERROR;
	if (red < 0 || red > 255 || green < 0 || green > 255 || blue < 0 || blue > 255) return INPUT_SWITCH_ERROR;
	snprintf(color, sizeof color, "rgb %d %d %d", red, green, blue);
	free(d->color); d->color = copy(color);
	return 0;
}

API int EvmetixDoc_SetColorCMY(Doc *d, float cyan, float magenta, float yellow)
{
	char color[80];
	if (!is(d, T_DOC)) return UNSPEC_ERROR;
	if (cyan < 0 || cyan > 1 || magenta < 0 || magenta > 1 || yellow < 0 || yellow > 1) return INPUT_SWITCH_ERROR;
	snprintf(color, sizeof color, "cmy %.9g %.9g %.9g", cyan, magenta, yellow);
	free(d->color); d->color = copy(color);
	return 0;
}

API Page *EvmetixDoc_CreatePageU(Doc *d, const char *address, const char *name, float width, float height)
{
	Page *p;
	if (!is(d, T_DOC) || !validAddress(address) || width <= 0 || height <= 0) return NULL;
	p = calloc(1, sizeof(Page));
	p->tag = T_PAGE; p->doc = d; p->address = copy(address); p->name = copy(name);
	p->width = width; p->height = height;
	return add(&d->pages, p);
}

API Page *EvmetixDoc_GetPage(Doc *d, const char *address)
{
	if (!is(d, T_DOC) || !address) return NULL;
	for (int i = 0; i < d->pages.n; i++)
		if (!strcmp(((Page *)d->pages.items[i])->address, address)) return d->pages.items[i];
	return NULL;
}

API int EvmetixDoc_GetPages(Doc *d, void **pages, int size)
{
	return is(d, T_DOC) ? outList(&d->pages, pages, size) : UNSPEC_ERROR;
}

API int EvmetixDoc_ChangePageAddress(Doc *d, Page *p, const char *address)
{
	if (!is(d, T_DOC) || !is(p, T_PAGE) || p->doc != d) return PAPER_ELEMENT_NOT_FOUND;
	if (!validAddress(address)) return ILLEGAL_PAPER_ADRESS;
	free(p->address); p->address = copy(address);
	return 1;
}

API int EvmetixDoc_AdditionalSwitches(Doc *d, const char *switches)
{
	if (!is(d, T_DOC)) return UNSPEC_ERROR;
	free(d->switches); d->switches = copy(switches);
	return 0;
}

/* No handle is a licence: none is ever loaded. */
API int EvmetixDoc_SetLicense(Doc *d, void *license) { return INVALID_LICENSE; }
API int EvmetixDoc_SetPidgetLicense(Doc *d, void *license) { return INVALID_LICENSE; }
API void *EvmetixDoc_GetLicense(Doc *d) { return NULL; }

API int EvmetixDoc_SetAppInfoU(Doc *d, const char *name, const char *value) { return is(d, T_DOC) ? infoSet(&d->info, name, value) : UNSPEC_ERROR; }
API int EvmetixDoc_GetAppInfoU(Doc *d, const char *name, char *value, int size) { return is(d, T_DOC) ? infoGet(&d->info, name, value, size) : UNSPEC_ERROR; }
API int EvmetixDoc_GetAppInfoNameU(Doc *d, int index, char *buffer, int size) { return is(d, T_DOC) ? infoName(&d->info, index, buffer, size) : UNSPEC_ERROR; }
API int EvmetixDoc_GetAppInfoCount(Doc *d) { return is(d, T_DOC) ? d->info.n : UNSPEC_ERROR; }
API int EvmetixDoc_RemoveAppInfoU(Doc *d, const char *name) { return is(d, T_DOC) ? infoRemove(&d->info, name) : UNSPEC_ERROR; }

/* ---- pattern on paper: behind the licence ---- */

static int pattern(Doc *d) { return is(d, T_DOC) ? NO_LICENSE_FOR_PATTERN : UNSPEC_ERROR; }
API int EvmetixDoc_PrintWithPatternOnLaser(Doc *d, int printerId, char limitedColors, char autoSwitches) { return pattern(d); }
API int EvmetixDoc_GeneratePatternForLaserU(Doc *d, const char *file, char limitedColors) { return pattern(d); }
API int EvmetixDoc_GeneratePatternPDFForLaserU(Doc *d, const char *file, char limitedColors) { return pattern(d); }
API int EvmetixDoc_GeneratePatternForOffsetU(Doc *d, const char *file) { return pattern(d); }
API int EvmetixDoc_GeneratePatternPDFForOffsetU(Doc *d, const char *file) { return pattern(d); }
API int EvmetixDoc_GenerateEPSForLaserU(Doc *d, const char *file, char limitedColors, int page) { return pattern(d); }
API int EvmetixDoc_GenerateEPSForOffsetU(Doc *d, const char *file, int page) { return pattern(d); }

/* ---- PAD ---- */

typedef struct { char *s; size_t n, cap; } Buf;

static void put(Buf *b, const char *format, ...)
{
	va_list ap;
	int n;
	va_start(ap, format);
	n = vsnprintf(NULL, 0, format, ap);
	va_end(ap);
	if (b->n + n + 1 > b->cap) b->s = realloc(b->s, b->cap = (b->n + n + 1) * 2);
	va_start(ap, format);
	vsnprintf(b->s + b->n, n + 1, format, ap);
	va_end(ap);
	b->n += n;
}

static void putAttr(Buf *b, const char *name, const char *value)
{
	put(b, " %s=\"", name);
	for (; *value; value++)
		switch (*value) {
		case '&': put(b, "&amp;"); break;
		case '<': put(b, "&lt;"); break;
		case '>': put(b, "&gt;"); break;
		case '"': put(b, "&quot;"); break;
		default: put(b, "%c", *value);
		}
	put(b, "\"");
}

static void putBox(Buf *b, const char *element, const char *name, float top, float left, float width, float height, const char *end)
{
	put(b, "<%s", element);
	putAttr(b, "name", name);
	put(b, " top=\"%.9g\" left=\"%.9g\" width=\"%.9g\" height=\"%.9g\"%s\n", top, left, width, height, end);
}

static void putInfo(Buf *b, AppInfo *a)
{
	for (int i = 0; i < a->n; i++) {
		put(b, "<appinfo");
		putAttr(b, "name", a->names[i]);
		putAttr(b, "value", a->values[i]);
		put(b, "/>\n");
	}
}

static void putPage(Buf *b, Page *p, const char *address, int repeated)
{
	char number[16];
	put(b, "<page");
	putAttr(b, "address", address);
	putAttr(b, "name", p->name);
	put(b, " width=\"%.9g\" height=\"%.9g\"", p->width, p->height);
	if (p->layout) {
		putAttr(b, "layout", p->layout);
		snprintf(number, sizeof number, "%d", p->layoutPage);
		putAttr(b, "layoutpage", number);
	}
	if (p->printcode) putAttr(b, "printcode", p->printcode);
	if (p->printcodeSize) putAttr(b, "printcodesize", p->printcodeSize);
	if (repeated) put(b, " repeated=\"true\"");
	put(b, ">\n");
	putInfo(b, &p->info);
	for (int i = 0; i < p->areas.n; i++) {
		Area *a = p->areas.items[i];
		putBox(b, "drawingarea", a->name, a->top, a->left, a->width, a->height, ">");
		for (int j = 0; j < a->users.n; j++) {
			UserArea *u = a->users.items[j];
			putBox(b, "userarea", u->name, u->top, u->left, u->width, u->height, ">");
			putInfo(b, &u->info);
			put(b, "</userarea>\n");
		}
		put(b, "</drawingarea>\n");
	}
	for (int i = 0; i < p->pidgets.n; i++) {
		Pidget *g = p->pidgets.items[i];
		putBox(b, "pidget", g->name, g->top, g->left, g->width, g->height, "/>");
	}
	put(b, "</page>\n");
}

/* The PAD of the document; with repeatedPages > 0 the pages after staticPages get the wildcard parts of the
 * mask wildcards ("*" keeps that part open) and, for a continuous PAD, a start page. */
static int pad(Doc *d, Buf *b, float dpi, int staticPages, int repeatedPages, const char *wildcards, int start)
{
	if (!is(d, T_DOC)) return UNSPEC_ERROR;
	if (dpi <= 0 || staticPages < 0 || repeatedPages < 0) return INPUT_SWITCH_ERROR;
	if (repeatedPages && staticPages + repeatedPages > d->pages.n) return PAGE_OUTSIDE_DOC_RANGE;
	if (repeatedPages && !validAddress(wildcards)) return ILLEGAL_PAPER_ADRESS;
	put(b, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<pad dpi=\"%.9g\" scale=\"%d\" origo=\"%d\"", dpi, scale, origo);
	if (d->color) putAttr(b, "color", d->color);
	if (start > 0) put(b, " repeatstart=\"%d\"", start);
	put(b, ">\n");
	putInfo(b, &d->info);
	for (int i = 0; i < (repeatedPages ? staticPages + repeatedPages : d->pages.n); i++) {
		Page *p = d->pages.items[i];
		char address[256] = "";
		if (i >= staticPages && repeatedPages) {
			const char *mask = wildcards, *own = p->address;
			for (int part = 0; part < 4; part++) {
				size_t ml = strcspn(mask, "."), ol = strcspn(own, ".");
				if (part) strcat(address, ".");
				strncat(address, *mask == '*' ? "*" : own, *mask == '*' ? 1 : (ol < 60 ? ol : 60));
				mask += ml + (mask[ml] != 0); own += ol + (own[ol] != 0);
			}
		} else snprintf(address, sizeof address, "%s", p->address);
		putPage(b, p, address, i >= staticPages && repeatedPages);
	}
	put(b, "</pad>\n");
	return 0;
}

static int padToFile(Doc *d, const char *file, float dpi, int staticPages, int repeatedPages, const char *wildcards, int start)
{
	Buf b = { 0 };
	FILE *f;
	int result = pad(d, &b, dpi, staticPages, repeatedPages, wildcards, start);
	if (result >= 0) {
		if (!(f = fopen(file, "w"))) result = IO_ERROR;
		else {
			if (fwrite(b.s, 1, b.n, f) != b.n) result = IO_ERROR;
			if (fclose(f)) result = IO_ERROR;
		}
	}
	free(b.s);
	return result;
}

API int EvmetixDoc_GeneratePADAsFileU(Doc *d, const char *file, float dpi) { return padToFile(d, file, dpi, 0, 0, NULL, 0); }
API int EvmetixDoc_GenerateRepeatedPADU(Doc *d, const char *file, float dpi, int staticPages, int repeatedPages, const char *wildcards)
{
	return padToFile(d, file, dpi, staticPages, repeatedPages, wildcards, 0);
}
API int EvmetixDoc_GenerateRepeatedContinuousPADU(Doc *d, const char *file, float dpi, int staticPages, int repeatedPages, const char *wildcards, int start)
{
	return start < 1 ? INPUT_SWITCH_ERROR : padToFile(d, file, dpi, staticPages, repeatedPages, wildcards, start);
}

API int EvmetixDoc_GeneratePADAsString(Doc *d, char *buffer, int size, float dpi)
{
	Buf b = { 0 };
	int result = pad(d, &b, dpi, 0, 0, NULL, 0);
	if (result >= 0) result = outString(b.s, buffer, size);
	free(b.s);
	return result;
}

/* The value of attribute name in a PAD line, unescaped, or NULL. */
static char *attr(const char *line, const char *name)
{
	char key[32], *value, *out;
	const char *s;
	snprintf(key, sizeof key, " %s=\"", name);
	if (!(s = strstr(line, key))) return NULL;
	s += strlen(key);
	out = value = malloc(strlen(s) + 1);
	for (; *s && *s != '"'; s++) {
		static const char *names[] = { "&amp;", "&lt;", "&gt;", "&quot;" }, chars[] = "&<>\"";
		int k;
		for (k = 0; k < 4 && strncmp(s, names[k], strlen(names[k])); k++);
		if (k < 4) { *out++ = chars[k]; s += strlen(names[k]) - 1; }
		else *out++ = *s;
	}
	*out = 0;
	return value;
}
static float num(const char *line, const char *name)
{
	char *v = attr(line, name);
	float f = v ? strtof(v, NULL) : 0;
	free(v);
	return f;
}

API Area *Page_CreateDrawingAreaU(Page *p, const char *name, float top, float left, float width, float height);
API UserArea *DrawingArea_CreateUserAreaU(Area *a, const char *name, float top, float left, float width, float height);

API Doc *CreateEvmetixDocFromFileU(const char *file)
{
	FILE *f = fopen(file, "r");
	char *line = NULL, *name, *value;
	size_t cap = 0;
	Doc *d = NULL;
	Page *page = NULL;
	Area *area = NULL;
	UserArea *user = NULL;
	int ok = 1;
	if (!f) return NULL;
	while (ok && getline(&line, &cap, f) > 0) {
		if (!strncmp(line, "<pad ", 5)) { if (!d) (d = CreateEvmetixDoc())->color = attr(line, "color"); else ok = 0; }
		else if (!d || !strncmp(line, "<?xml", 5) || !strncmp(line, "</pad>", 6)) ok = d || !strncmp(line, "<?xml", 5);
		else if (!strncmp(line, "<page ", 6)) {
			name = attr(line, "name"); value = attr(line, "address");
			ok = (page = EvmetixDoc_CreatePageU(d, value, name, num(line, "width"), num(line, "height"))) != NULL;
			free(name); free(value);
			if (ok) {
				page->layout = attr(line, "layout"); page->layoutPage = (int)num(line, "layoutpage");
				page->printcode = attr(line, "printcode"); page->printcodeSize = attr(line, "printcodesize");
				page->repeated = strstr(line, " repeated=\"true\"") != NULL;
			}
		} else if (!strncmp(line, "<drawingarea ", 13) || !strncmp(line, "<userarea ", 10) || !strncmp(line, "<pidget ", 8)) {
			name = attr(line, "name");
			if (line[1] == 'd') ok = (area = page ? Page_CreateDrawingAreaU(page, name, num(line, "top"), num(line, "left"), num(line, "width"), num(line, "height")) : NULL) != NULL;
			else if (line[1] == 'u') ok = (user = area ? DrawingArea_CreateUserAreaU(area, name, num(line, "top"), num(line, "left"), num(line, "width"), num(line, "height")) : NULL) != NULL;
			else if ((ok = page != NULL)) {
				Pidget *g = add(&page->pidgets, calloc(1, sizeof(Pidget)));
				g->tag = T_PIDGET; g->name = copy(name);
				g->top = num(line, "top"); g->left = num(line, "left"); g->width = num(line, "width"); g->height = num(line, "height");
			}
			free(name);
		} else if (!strncmp(line, "<appinfo ", 9)) {
			name = attr(line, "name"); value = attr(line, "value");
			if ((ok = name && value)) infoSet(user ? &user->info : page ? &page->info : &d->info, name, value);
			free(name); free(value);
		} else if (!strncmp(line, "</userarea>", 11)) user = NULL;
		else if (!strncmp(line, "</drawingarea>", 14)) area = NULL;
		else if (!strncmp(line, "</page>", 7)) page = NULL;
		else ok = line[strspn(line, " \t\r\n")] == 0;
	}
	free(line);
	fclose(f);
	if (!ok && d) { EvmetixDoc_Delete(d); d = NULL; }
	return d;
}

/* ---- background images ---- */

static int render(const char *layout, int page, const char *output, float dpi)
{
	char resolution[32], first[32], last[32], out[4200];
	char *argv[] = { "gs", "-q", "-dSAFER", "-dBATCH", "-dNOPAUSE", "-sDEVICE=png16m", resolution, "-dEPSCrop", out, NULL, NULL, NULL, NULL };
	int status, n = 9;
	pid_t pid;
	posix_spawn_file_actions_t actions;
	extern char **environ;
	snprintf(resolution, sizeof resolution, "-r%.9g", dpi);
	snprintf(out, sizeof out, "-sOutputFile=%s", output);
	if (page > 0) {
		snprintf(first, sizeof first, "-dFirstPage=%d", page);
		snprintf(last, sizeof last, "-dLastPage=%d", page);
		argv[n++] = first; argv[n++] = last;
	}
	argv[n] = (char *)layout;
	posix_spawn_file_actions_init(&actions);
	posix_spawn_file_actions_addopen(&actions, 1, "/dev/null", O_WRONLY, 0);
	posix_spawn_file_actions_addopen(&actions, 2, "/dev/null", O_WRONLY, 0);
	status = posix_spawnp(&pid, "gs", &actions, NULL, argv, environ);
	posix_spawn_file_actions_destroy(&actions);
	if (status || waitpid(pid, &status, 0) < 0 || !WIFEXITED(status) || WEXITSTATUS(status) || !exists(output))
		return IMAGE_CONVERSION_ERROR;
	return 0;
}

/* Renders each page's paper layout into folder as <address>.png, or <address>_<dpi>.png for both dpis. */
static int backgrounds(Doc *d, const char *folder, float dpi1, float dpi2)
{
	int images = 0;
	if (!is(d, T_DOC)) return UNSPEC_ERROR;
	if (dpi1 <= 0 || dpi2 < 0) return INPUT_SWITCH_ERROR;
	if (!exists(folder)) return FILE_NOT_FOUND;
	for (int i = 0; i < d->pages.n; i++) {
		Page *p = d->pages.items[i];
		char file[4096];
		if (!p->layout) continue;
		for (int k = 0; k < (dpi2 > 0 ? 2 : 1); k++) {
			float dpi = k ? dpi2 : dpi1;
			if (dpi2 > 0) snprintf(file, sizeof file, "%s/%s_%g.png", folder, p->address, dpi);
			else snprintf(file, sizeof file, "%s/%s.png", folder, p->address);
			if (render(p->layout, p->layoutPage, file, dpi)) return IMAGE_CONVERSION_ERROR;
			images++;
		}
	}
	return images;
}

API int EvmetixDoc_GenerateBackgroundImageU(Doc *d, const char *folder, float dpi) { return backgrounds(d, folder, dpi, 0); }
API int EvmetixDoc_GenerateBackgroundImagesU(Doc *d, const char *folder, float dpi1, float dpi2)
{
	return dpi2 <= 0 ? INPUT_SWITCH_ERROR : backgrounds(d, folder, dpi1, dpi2);
}

/* ---- settings and printers ---- */

API void SetScale(int value) { if (value >= 1 && value <= 4) scale = value; }
API void SetOrigo(int value) { if (value >= 1 && value <= 3) origo = value; }
API void SetUsingCache(char mode) { usingCache = mode; }
API void SetMaxSizeCache(int maxSizeMB) { maxSizeCache = maxSizeMB; }
API void SetPath2Cache(const char *path) { free(path2Cache); path2Cache = copy(path); }
API void SetResolutionForGDIPrint(int resolution) { if (resolution > 0) resolutionGDI = resolution; }

static int onlyFolders(const struct dirent *e) { return e->d_name[0] != '.' && e->d_type == DT_DIR; }

/* The printers: the folders of the spool directory, by name. */
static int printers(struct dirent ***list)
{
	const char *spool = getenv("PREPROCESSOR_SPOOL");
	int n = scandir(spool && *spool ? spool : "spool", list, onlyFolders, alphasort);
	return n < 0 ? 0 : n;
}

API int GetAvailablePrintersU(char **names)
{
	struct dirent **list = NULL;
	int n = printers(&list);
	for (int i = 0; i < n; i++) {
		if (names && names[i]) outString(list[i]->d_name, names[i], 256);
		free(list[i]);
	}
	free(list);
	return n;
}

API char PrinterHasPSSupport(int printerId)
{
	struct dirent **list = NULL;
	int n = printers(&list);
	for (int i = 0; i < n; i++) free(list[i]);
	free(list);
	return printerId >= 0 && printerId < n;
}

/* ---- licences: none ever loads ---- */

API void *License_LoadFromFileU(const char *file) { return NULL; }
API void License_Delete(void *license) {}
API int License_GetMaxPages(void *license) { return INVALID_LICENSE; }
API int License_GetMaxBooks(void *license) { return INVALID_LICENSE; }
API int License_GetMaxShelves(void *license) { return INVALID_LICENSE; }
API int License_GetTemplateId(void *license) { return INVALID_LICENSE; }
API int License_GetTemplateNameU(void *license, char *buffer, int size) { return INVALID_LICENSE; }
API int License_GetNameU(void *license, char *buffer, int size) { return INVALID_LICENSE; }
API int License_GetPageAddress(void *license, char *buffer, int size) { return INVALID_LICENSE; }
API int License_GetTemplateWidth(void *license) { return INVALID_LICENSE; }
API int License_GetTemplateHeight(void *license) { return INVALID_LICENSE; }
API char License_FitsTemplate(void *license, float top, float left, float width, float height) { return 0; }
API int License_GetPidgets(void *license, void **pidgets, int size) { return INVALID_LICENSE; }

/* ---- pages ---- */

API float Page_GetWidth(Page *p) { return is(p, T_PAGE) ? p->width : UNSPEC_ERROR; }
API float Page_GetHeight(Page *p) { return is(p, T_PAGE) ? p->height : UNSPEC_ERROR; }
API int Page_GetAddress(Page *p, char *buffer, int size) { return is(p, T_PAGE) ? outString(p->address, buffer, size) : UNSPEC_ERROR; }
API int Page_GetNameU(Page *p, char *buffer, int size) { return is(p, T_PAGE) ? outString(p->name, buffer, size) : UNSPEC_ERROR; }

API int Page_AddClearPattern(Page *p, float bottom, float left, float width, float height)
{
	Clear *c;
	if (!is(p, T_PAGE)) return UNSPEC_ERROR;
	if (width <= 0 || height <= 0) return INPUT_SWITCH_ERROR;
	c = add(&p->clears, malloc(sizeof(Clear)));
	c->bottom = bottom; c->left = left; c->width = width; c->height = height;
	return p->clears.n - 1;
}

API void Page_SetPaperPrintcode(Page *p, const char *code) { if (is(p, T_PAGE)) { free(p->printcode); p->printcode = copy(code); } }
API void Page_SetPaperPrintcodeSize(Page *p, const char *size) { if (is(p, T_PAGE)) { free(p->printcodeSize); p->printcodeSize = copy(size); } }

static int layout(Page *p, const char *file, int page)
{
	if (!is(p, T_PAGE)) return UNSPEC_ERROR;
	if (!exists(file)) return FILE_NOT_FOUND;
	if (page < 0) return PAGE_OUTSIDE_DOC_RANGE;
	free(p->layout); p->layout = copy(file); p->layoutPage = page;
	return 0;
}
API int Page_SetPaperLayoutU(Page *p, const char *file) { return layout(p, file, 0); }
API int Page_SetPaperLayoutPDFU(Page *p, const char *file, int page) { return layout(p, file, page < 1 ? -1 : page); }

API int Page_AddImageU(Page *p, const char *file, float bottom, float left, float width, float height, float angle)
{
	Image *m;
	if (!is(p, T_PAGE)) return UNSPEC_ERROR;
	if (!exists(file)) return FILE_NOT_FOUND;
	m = add(&p->images, malloc(sizeof(Image)));
	m->file = copy(file); m->bottom = bottom; m->left = left; m->width = width; m->height = height; m->angle = angle;
	return p->images.n - 1;
}

API int Page_SetImageNameU(Page *p, const char *name)
{
	if (!is(p, T_PAGE)) return UNSPEC_ERROR;
	free(p->imageName); p->imageName = copy(name);
	return 0;
}

API Area *Page_CreateDrawingAreaU(Page *p, const char *name, float top, float left, float width, float height)
{
	Area *a;
	if (!is(p, T_PAGE) || width <= 0 || height <= 0) return NULL;
	a = calloc(1, sizeof(Area));
	a->tag = T_AREA; a->name = copy(name); a->top = top; a->left = left; a->width = width; a->height = height;
	return add(&p->areas, a);
}
API int Page_GetDrawingAreas(Page *p, void **areas, int size) { return is(p, T_PAGE) ? outList(&p->areas, areas, size) : UNSPEC_ERROR; }

API int Page_AddTextU(Page *p, float top, float left, float angle, const char *text, const char *size, const char *font, const char *encoding)
{
	Text *t;
	static const char *encodings[] = { "Unicode", "JIS", "SJIS", "MacOS" };
	int known = 0;
	if (!is(p, T_PAGE)) return UNSPEC_ERROR;
	for (int i = 0; i < 4; i++) known |= !strcmp(encoding, encodings[i]);
	if (!known || strtof(size, NULL) <= 0) return INPUT_SWITCH_ERROR;
	t = add(&p->texts, malloc(sizeof(Text)));
	t->top = top; t->left = left; t->angle = angle;
	t->text = copy(text); t->size = copy(size); t->font = copy(font); t->encoding = copy(encoding);
	return p->texts.n - 1;
}

API int Page_RemoveAllText(Page *p)
{
	int n;
	if (!is(p, T_PAGE)) return UNSPEC_ERROR;
	for (int i = 0; i < p->texts.n; i++) freeText(p->texts.items[i]);
	n = p->texts.n;
	p->texts.n = 0;
	return n;
}

/* Named pidgets come from the pidget licence, and none is loaded. */
API void *Page_CreatePidget(Page *p, const char *name, float top, float left) { return NULL; }
API float Page_getPidgetWidth(Page *p, const char *name) { return PAPER_ELEMENT_NOT_FOUND; }
API float Page_getPidgetHeight(Page *p, const char *name) { return PAPER_ELEMENT_NOT_FOUND; }
API int Page_GetPidgets(Page *p, void **pidgets, int size) { return is(p, T_PAGE) ? outList(&p->pidgets, pidgets, size) : UNSPEC_ERROR; }

/* Colour and line pidgets: small, medium and large are 4, 7 and 10 mm high; a colour pidget is square. */
static int placePidget(Page *p, const char *name, float top, float left, float width, int size, char graphics)
{
	static const float heights[] = { 4, 7, 10 };
	Pidget *g;
	if (!is(p, T_PAGE)) return UNSPEC_ERROR;
	if (size < 0 || size > 2 || width < 0) return INPUT_SWITCH_ERROR;
	g = add(&p->pidgets, calloc(1, sizeof(Pidget)));
	g->tag = T_PIDGET; g->name = copy(name); g->top = top; g->left = left; g->builtIn = graphics;
	g->height = fromMM(heights[size]);
	g->width = width > 0 ? width : g->height;
	return p->pidgets.n - 1;
}

API int Page_CreateColorPidget(Page *p, float top, float left, int red, int green, int blue, int size, char graphics)
{
	char name[64];
	if (red < 0 || red > 255 || green < 0 || green > 255 || blue < 0 || blue > 255) return INPUT_SWITCH_ERROR;
	snprintf(name, sizeof name, "Color pidget %d %d %d", red, green, blue);
	return placePidget(p, name, top, left, 0, size, graphics);
}

API int Page_CreateLinePidget(Page *p, float top, float left, int width, int size, char graphics)
{
	return width <= 0 ? INPUT_SWITCH_ERROR : placePidget(p, "Line pidget", top, left, (float)width, size, graphics);
}

API int Page_SetAppInfoU(Page *p, const char *name, const char *value) { return is(p, T_PAGE) ? infoSet(&p->info, name, value) : UNSPEC_ERROR; }
API int Page_GetAppInfoU(Page *p, const char *name, char *value, int size) { return is(p, T_PAGE) ? infoGet(&p->info, name, value, size) : UNSPEC_ERROR; }
API int Page_GetAppInfoNameU(Page *p, int index, char *buffer, int size) { return is(p, T_PAGE) ? infoName(&p->info, index, buffer, size) : UNSPEC_ERROR; }
API int Page_GetAppInfoCount(Page *p) { return is(p, T_PAGE) ? p->info.n : UNSPEC_ERROR; }
API int Page_RemoveAppInfoU(Page *p, const char *name) { return is(p, T_PAGE) ? infoRemove(&p->info, name) : UNSPEC_ERROR; }

/* ---- drawing areas and user areas ---- */

API UserArea *DrawingArea_CreateUserAreaU(Area *a, const char *name, float top, float left, float width, float height)
{
	UserArea *u;
	if (!is(a, T_AREA) || width <= 0 || height <= 0) return NULL;
	u = calloc(1, sizeof(UserArea));
	u->tag = T_USER; u->name = copy(name); u->top = top; u->left = left; u->width = width; u->height = height;
	return add(&a->users, u);
}
API int DrawingArea_GetUserAreas(Area *a, void **users, int size) { return is(a, T_AREA) ? outList(&a->users, users, size) : UNSPEC_ERROR; }
API int DrawingArea_GetNameU(Area *a, char *buffer, int size) { return is(a, T_AREA) ? outString(a->name, buffer, size) : UNSPEC_ERROR; }
API float DrawingArea_GetTop(Area *a) { return is(a, T_AREA) ? a->top : UNSPEC_ERROR; }
API float DrawingArea_GetLeft(Area *a) { return is(a, T_AREA) ? a->left : UNSPEC_ERROR; }
API float DrawingArea_GetWidth(Area *a) { return is(a, T_AREA) ? a->width : UNSPEC_ERROR; }
API float DrawingArea_GetHeight(Area *a) { return is(a, T_AREA) ? a->height : UNSPEC_ERROR; }

API int UserArea_GetNameU(UserArea *u, char *buffer, int size) { return is(u, T_USER) ? outString(u->name, buffer, size) : UNSPEC_ERROR; }
API float UserArea_GetTop(UserArea *u) { return is(u, T_USER) ? u->top : UNSPEC_ERROR; }
API float UserArea_GetLeft(UserArea *u) { return is(u, T_USER) ? u->left : UNSPEC_ERROR; }
API float UserArea_GetWidth(UserArea *u) { return is(u, T_USER) ? u->width : UNSPEC_ERROR; }
API float UserArea_GetHeight(UserArea *u) { return is(u, T_USER) ? u->height : UNSPEC_ERROR; }
/* A user area answers a set with its number of app info entries. */
API int UserArea_SetAppInfoU(UserArea *u, const char *name, const char *value) { return is(u, T_USER) ? (infoSet(&u->info, name, value), u->info.n) : UNSPEC_ERROR; }
API int UserArea_GetAppInfoU(UserArea *u, const char *name, char *value, int size) { return is(u, T_USER) ? infoGet(&u->info, name, value, size) : UNSPEC_ERROR; }
API int UserArea_GetAppInfoNameU(UserArea *u, int index, char *buffer, int size) { return is(u, T_USER) ? infoName(&u->info, index, buffer, size) : UNSPEC_ERROR; }
API int UserArea_GetAppInfoCount(UserArea *u) { return is(u, T_USER) ? u->info.n : UNSPEC_ERROR; }
API int UserArea_RemoveAppInfoU(UserArea *u, const char *name) { return is(u, T_USER) ? infoRemove(&u->info, name) : UNSPEC_ERROR; }

/* ---- pidgets ---- */

API int Pidget_GetNameU(Pidget *g, char *buffer, int size) { return is(g, T_PIDGET) ? outString(g->name, buffer, size) : UNSPEC_ERROR; }
API float Pidget_GetTop(Pidget *g) { return is(g, T_PIDGET) ? g->top : UNSPEC_ERROR; }
API float Pidget_GetLeft(Pidget *g) { return is(g, T_PIDGET) ? g->left : UNSPEC_ERROR; }
API float Pidget_GetWidth(Pidget *g) { return is(g, T_PIDGET) ? g->width : UNSPEC_ERROR; }
API float Pidget_GetHeight(Pidget *g) { return is(g, T_PIDGET) ? g->height : UNSPEC_ERROR; }
API int Pidget_UseBuiltInGraphics(Pidget *g, char value)
{
	if (!is(g, T_PIDGET)) return UNSPEC_ERROR;
	g->builtIn = value;
	return 0;
}

/* ---- unique-page store: upc<templateId>.store in the directory, counting the pages handed out ---- */

static int saveStore(Upc *u)
{
	FILE *f = fopen(u->store, "w");
	if (!f) return IO_ERROR;
	fprintf(f, "%d\n", u->handedOut);
	return fclose(f) ? IO_ERROR : 0;
}

API Upc *Upc_EnableU(const char *directory, int templateId)
{
	char store[4096];
	struct stat st;
	FILE *f;
	Upc *u;
	if (stat(directory, &st) || !S_ISDIR(st.st_mode)) return NULL;
	snprintf(store, sizeof store, "%s/upc%d.store", directory, templateId);
	u = calloc(1, sizeof(Upc));
	u->tag = T_UPC; u->store = copy(store);
	if ((f = fopen(store, "r"))) { if (fscanf(f, "%d", &u->handedOut) != 1) u->handedOut = 0; fclose(f); }
	else if (saveStore(u)) { free(u->store); free(u); return NULL; }
	return u;
}

/* The pages come from the store's licences, and none is loaded. */
API int Upc_GetUniquePage(Upc *u, char *buffer, int size) { return is(u, T_UPC) ? OUT_OF_FORMS : UNSPEC_ERROR; }
API int Upc_GetNextAddress(Upc *u, char *buffer, int size) { return is(u, T_UPC) ? OUT_OF_FORMS : UNSPEC_ERROR; }
API void *Upc_GetLicense(Upc *u) { return NULL; }
API void *Upc_SwitchLicense(Upc *u) { return NULL; }
API char Upc_SwitchBook(Upc *u) { return 0; }
API char Upc_Commit(Upc *u) { return is(u, T_UPC) && saveStore(u) == 0; }
API int Upc_GetRemainingPages(Upc *u) { return 0; }
API int Upc_GetRemainingPagesInBook(Upc *u) { return 0; }
API int Upc_GetRemainingBooksInShelf(Upc *u) { return 0; }
API int Upc_GetRemainingShelvesInSegment(Upc *u) { return 0; }
API int Upc_ResetAll(Upc *u)
{
	if (!is(u, T_UPC)) return UNSPEC_ERROR;
	u->handedOut = 0;
	return saveStore(u);
}
API int Upc_Delete(Upc *u)
{
	if (!is(u, T_UPC)) return UNSPEC_ERROR;
	u->tag = 0;
	free(u->store); free(u);
	return 0;
}
