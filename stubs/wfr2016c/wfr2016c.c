/*
 * Stand-in for the report engine's preview and print DLL, which is not to be had here. Built with
 * gcc as libwfr2016c.so, it exports the functions that WfrLib's Preview calls, with Preview's
 * signatures (cdecl, UTF-16 strings, BSTR out strings). It renders nothing, shows no window and
 * drives no printer: it keeps a report's pages, options, print options, variables, titles and CSV
 * data sets, and writes them out as plain text. Each call clears the last error; a failure sets a
 * negative code and a one-line message and returns that code.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t wchar;

typedef struct Pair { char *name, *value; struct Pair *next; } Pair;

/* A data set: cells holds the field names as row 0, then the rows, cols cells each. */
typedef struct { char *name; int cols, rows; char **cells; } Data;

typedef struct {
	int code;
	char msg[1024];
	int open, pages, page_no;
	Pair *options, *print_options, *variables;
	char *print_option_id, *font_file, *item_script, *title, *report_title;
	int data_count;
	Data *data;
} Wfr;

enum { ERR_NOT_OPEN = -1, ERR_FILE = -2, ERR_NO_DATA = -3, ERR_RANGE = -4, ERR_NO_WINDOW = -5, ERR_FIELD = -6 };

/*---------------- strings ----------------*/
static char *u8(const wchar *s)
{
	size_t n = 0;
	while (s && s[n]) n++;
	char *r = malloc(n * 3 + 1), *p = r;
	for (size_t i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80) *p++ = c;
		else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
		else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
	}
	*p = 0;
	return r;
}

/* A BSTR as Mono frees it: malloc'd, its byte count in 4 bytes, then the UTF-16 text and a 0. */
static wchar *bstr(const char *s)
{
	const unsigned char *p = (const unsigned char *)s;
	char *block = malloc(4 + strlen(s) * 2 + 2);
	wchar *r = (wchar *)(block + 4), *q = r;
	while (*p) {
		uint32_t c = *p++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
		while (more-- && *p) c = c << 6 | (*p++ & 0x3F);
		if (c >= 0x10000) { c -= 0x10000; *q++ = 0xD800 + (c >> 10); *q++ = 0xDC00 + (c & 0x3FF); }
		else *q++ = c;
	}
	*q = 0;
	*(uint32_t *)block = (uint32_t)((q - r) * 2);
	return r;
}

/*---------------- errors ----------------*/
static void clear(Wfr *w)
{
	w->code = 0;
	w->msg[0] = 0;
}

/* A call that keeps a value, or gives one back. */
static int keep(Wfr *w, char **field, const wchar *value)
{
	clear(w);
	free(*field);
	*field = u8(value);
	return 0;
}

static int give(Wfr *w, const char *value, wchar **result)
{
	clear(w);
	*result = bstr(value ? value : "");
	return 0;
}

static int fail(Wfr *w, int code, const char *what, const char *arg)
{
	w->code = code;
	snprintf(w->msg, sizeof w->msg, "%s: %s", what, arg);
	return code;
}

static int need_open(Wfr *w)
{
	return w->open ? 0 : fail(w, ERR_NOT_OPEN, "no report is open", "open or create one first");
}

static int need_file(Wfr *w, const wchar *file)
{
	char *path = u8(file);
	int rc = access(path, R_OK) == 0 ? 0 : fail(w, ERR_FILE, "file not found", path);
	free(path);
	return rc;
}

/*---------------- name=value lists ----------------*/
static void pair_set(Pair **list, const char *name, const char *value)
{
	Pair *p;
	for (p = *list; p && strcmp(p->name, name) != 0; p = p->next);
	if (!p) {
		p = calloc(1, sizeof *p);
		p->name = strdup(name);
		p->next = *list;
		*list = p;
	}
	free(p->value);
	p->value = strdup(value);
}

static const char *pair_get(Pair *list, const char *name)
{
	for (; list; list = list->next)
		if (strcmp(list->name, name) == 0) return list->value;
	return "";
}

static void pair_free(Pair *list)
{
	while (list) {
		Pair *next = list->next;
		free(list->name);
		free(list->value);
		free(list);
		list = next;
	}
}

static int set_pair(Wfr *w, Pair **list, const wchar *name, const wchar *value)
{
	char *n = u8(name), *v = u8(value);
	clear(w);
	pair_set(list, n, v);
	free(n);
	free(v);
	return 0;
}

/* Pairs name=value separated by ';'. */
static int set_pairs(Wfr *w, Pair **list, const wchar *options)
{
	char *all = u8(options), *save = NULL;
	clear(w);
	for (char *item = strtok_r(all, ";", &save); item; item = strtok_r(NULL, ";", &save)) {
		char *eq = strchr(item, '=');
		if (eq) *eq = 0;
		pair_set(list, item, eq ? eq + 1 : "");
	}
	free(all);
	return 0;
}

static int get_pair(Wfr *w, Pair *list, const wchar *name, wchar **result)
{
	char *n = u8(name);
	give(w, pair_get(list, n), result);
	free(n);
	return 0;
}

/*---------------- data sets ----------------*/
static Data *find_data(Wfr *w, const char *name)
{
	for (int i = 0; i < w->data_count; i++)
		if (strcmp(w->data[i].name, name) == 0) return &w->data[i];
	return NULL;
}

static Data *data_by_id(Wfr *w, int id)
{
	char text[16];
	if (id >= 0 && id < w->data_count) return &w->data[id];
	snprintf(text, sizeof text, "%d", id);
	fail(w, ERR_NO_DATA, "no data set has the id", text);
	return NULL;
}

static void data_clear(Data *d)
{
	for (int i = 0; i < (d->rows + 1) * d->cols; i++) free(d->cells[i]);
	free(d->cells);
	d->cells = NULL;
	d->cols = d->rows = 0;
}

static Data *data_add(Wfr *w, const char *name)
{
	Data *d = find_data(w, name);
	if (d) {
		data_clear(d);
		return d;
	}
	w->data = realloc(w->data, (w->data_count + 1) * sizeof *w->data);
	d = &w->data[w->data_count++];
	memset(d, 0, sizeof *d);
	d->name = strdup(name);
	return d;
}

/* Splits one CSV line into cells; a quoted cell may hold ',' and "" for a quote. */
static int csv_split(char *line, char **out, int max)
{
	int n = 0;
	char *p = line;
	line[strcspn(line, "\r\n")] = 0;
	for (;;) {
		char *cell = p, *q = p;
		if (*p == '"') {
			for (p++; *p && !(*p == '"' && p[1] != '"'); p++) {
				if (*p == '"') p++;
				*q++ = *p;
			}
			if (*p) p++;
		} else {
			while (*p && *p != ',') *q++ = *p++;
		}
		char end = *p;
		*q = 0;
		if (n < max) out[n] = strdup(cell);
		n++;
		if (end != ',') break;
		p++;
	}
	return n;
}

static void csv_cell(FILE *f, const char *cell)
{
	if (strpbrk(cell, ",\"\r\n") == NULL) {
		fputs(cell, f);
		return;
	}
	fputc('"', f);
	for (; *cell; cell++) {
		if (*cell == '"') fputc('"', f);
		fputc(*cell, f);
	}
	fputc('"', f);
}

static void csv_write(FILE *f, Data *d)
{
	for (int y = 0; y <= d->rows; y++) {
		for (int x = 0; x < d->cols; x++) {
			if (x > 0) fputc(',', f);
			csv_cell(f, d->cells[y * d->cols + x]);
		}
		fputc('\n', f);
	}
}

/* The report's variables and data sets as text, for Save and GetBinaryImage. */
static void report_write(FILE *f, Wfr *w)
{
	for (Pair *p = w->variables; p; p = p->next) fprintf(f, "variable: %s=%s\n", p->name, p->value);
	for (int i = 0; i < w->data_count; i++) {
		fprintf(f, "data: %s\n", w->data[i].name);
		csv_write(f, &w->data[i]);
	}
}

/* A data set as CSV, or with none the report, into a file (path) or into memory (text). */
static int write_out(Wfr *w, Data *d, const wchar *path, char **text, size_t *size)
{
	char *name = path ? u8(path) : NULL;
	FILE *f = path ? fopen(name, "w") : open_memstream(text, size);
	if (f) {
		if (d) csv_write(f, d);
		else report_write(f, w);
		fclose(f);
	} else {
		fail(w, ERR_FILE, "can not write", name);
	}
	free(name);
	return w->code;
}

/*---------------- object ----------------*/
void *Wfr_CreateObject(void)
{
	return calloc(1, sizeof(Wfr));
}

int Wfr_DeleteInterface(Wfr *w)
{
	pair_free(w->options);
	pair_free(w->print_options);
	pair_free(w->variables);
	free(w->print_option_id);
	free(w->font_file);
	free(w->item_script);
	free(w->title);
	free(w->report_title);
	for (int i = 0; i < w->data_count; i++) {
		data_clear(&w->data[i]);
		free(w->data[i].name);
	}
	free(w->data);
	free(w);
	return 0;
}

int Wfr_GetErrorCode(Wfr *w)
{
	return w->code;
}

int Wfr_BSTR_GetErrorMessage(Wfr *w, wchar **result)
{
	*result = bstr(w->msg);
	return 0;
}

/*---------------- report ----------------*/
int Wfr_Open(Wfr *w, const wchar *file, const wchar *user, const wchar *passwd)
{
	clear(w);
	if (need_file(w, file)) return w->code;
	w->open = 1;
	w->pages = w->page_no = 1;
	return 0;
}

int Wfr_Create(Wfr *w)
{
	clear(w);
	w->open = 1;
	w->pages = w->page_no = 0;
	return 0;
}

int Wfr_AddReport(Wfr *w)
{
	clear(w);
	if (need_open(w)) return w->code;
	w->page_no = ++w->pages;
	return 0;
}

int Wfr_Close(Wfr *w)
{
	clear(w);
	if (need_open(w)) return w->code;
	w->open = 0;
	w->pages = w->page_no = 0;
	return 0;
}

int Wfr_GetPageCount(Wfr *w)
{
	clear(w);
	return w->pages;
}

int Wfr_GetPageNo(Wfr *w)
{
	clear(w);
	return w->page_no;
}

void Wfr_SetPageNo(Wfr *w, int page_no)
{
	char text[16];
	clear(w);
	snprintf(text, sizeof text, "%d", page_no);
	if (page_no < 1 || page_no > w->pages) fail(w, ERR_RANGE, "no such page", text);
	else w->page_no = page_no;
}

int Wfr_DoModal2(Wfr *w, void *parent, int cmd_show, const wchar *caption, int x, int y, int width, int height)
{
	clear(w);
	if (need_open(w)) return w->code;
	return parent ? 0 : fail(w, ERR_NO_WINDOW, "no parent window", "ShowDialog");
}

int Wfr_PrintOut2(Wfr *w, void *parent, int mode, const wchar *printer, const wchar *options, int current_page_no)
{
	clear(w);
	if (need_open(w)) return w->code;
	return parent ? 0 : fail(w, ERR_NO_WINDOW, "no parent window", "PrintOut");
}

/*---------------- options, variables and titles ----------------*/
int Wfr_SetOptions(Wfr *w, const wchar *options) { return set_pairs(w, &w->options, options); }
int Wfr_SetOption(Wfr *w, const wchar *name, const wchar *value) { return set_pair(w, &w->options, name, value); }
int Wfr_BSTR_GetOption(Wfr *w, const wchar *name, wchar **result) { return get_pair(w, w->options, name, result); }
int Wfr_SetPrintOptions(Wfr *w, const wchar *options) { return set_pairs(w, &w->print_options, options); }
int Wfr_SetPrintOption(Wfr *w, const wchar *name, const wchar *value) { return set_pair(w, &w->print_options, name, value); }
int Wfr_BSTR_GetPrintOption(Wfr *w, const wchar *name, wchar **result) { return get_pair(w, w->print_options, name, result); }
int Wfr_SetVariable(Wfr *w, const wchar *name, const wchar *value) { return set_pair(w, &w->variables, name, value); }
int Wfr_BSTR_GetVariable(Wfr *w, const wchar *name, wchar **result) { return get_pair(w, w->variables, name, result); }

int Wfr_SetPrintOptionId(Wfr *w, const wchar *id) { return keep(w, &w->print_option_id, id); }

int Wfr_SetFontFile(Wfr *w, const wchar *font_file)
{
	clear(w);
	return need_file(w, font_file) ? w->code : keep(w, &w->font_file, font_file);
}

int Wfr_ItemScript(Wfr *w, const wchar *script) { return keep(w, &w->item_script, script); }

int Wfr_SetTitle(Wfr *w, const wchar *title) { return keep(w, &w->title, title); }

int Wfr_BSTR_GetTitle(Wfr *w, wchar **result) { return give(w, w->title, result); }

int Wfr_SetReportTitle(Wfr *w, const wchar *title) { return keep(w, &w->report_title, title); }

int Wfr_BSTR_GetReportTitle(Wfr *w, wchar **result) { return give(w, w->report_title, result); }

/*---------------- data ----------------*/
int Wfr_Import(Wfr *w, const wchar *name, int type, const wchar *info1, const wchar *info2, const wchar *option, const wchar *image_folder, const wchar *where, const wchar *order)
{
	char *path = u8(info1), *n = u8(name), *line = NULL;
	size_t size = 0;
	FILE *f = fopen(path, "r");
	clear(w);
	if (!f) {
		fail(w, ERR_FILE, "file not found", path);
	} else {
		Data *d = data_add(w, n);
		if (getline(&line, &size, f) > 0) {
			char *fields[256];
			d->cols = csv_split(line, fields, 256);
			if (d->cols > 256) d->cols = 256;
			d->cells = malloc(d->cols * sizeof(char *));
			memcpy(d->cells, fields, d->cols * sizeof(char *));
			while (getline(&line, &size, f) > 0) {
				char **row;
				d->rows++;
				d->cells = realloc(d->cells, (d->rows + 1) * d->cols * sizeof(char *));
				row = d->cells + d->rows * d->cols;
				int got = csv_split(line, row, d->cols);
				for (int x = got; x < d->cols; x++) row[x] = strdup("");
			}
		}
		free(line);
		fclose(f);
	}
	free(path);
	free(n);
	return w->code;
}

int Wfr_GetDataId(Wfr *w, const wchar *name, int initialize)
{
	char *n = u8(name);
	Data *d;
	clear(w);
	d = find_data(w, n);
	if (!d && initialize) d = data_add(w, n);
	int id = d ? (int)(d - w->data) : fail(w, ERR_NO_DATA, "no data set is called", n);
	free(n);
	return id;
}

int Wfr_GetDataCountX(Wfr *w, int id)
{
	clear(w);
	Data *d = data_by_id(w, id);
	return d ? d->cols : w->code;
}

int Wfr_GetDataCountY(Wfr *w, int id)
{
	clear(w);
	Data *d = data_by_id(w, id);
	return d ? d->rows : w->code;
}

int Wfr_SearchDataX(Wfr *w, int id, const wchar *field_name)
{
	clear(w);
	Data *d = data_by_id(w, id);
	if (!d) return w->code;
	char *n = u8(field_name);
	int x;
	for (x = 0; x < d->cols && strcmp(d->cells[x], n) != 0; x++);
	if (x == d->cols) x = fail(w, ERR_FIELD, "no field is called", n);
	free(n);
	return x;
}

static int out_of_range(Wfr *w, int x, int y)
{
	char text[32];
	snprintf(text, sizeof text, "x=%d y=%d", x, y);
	return fail(w, ERR_RANGE, "no such cell", text);
}

int Wfr_BSTR_GetDataValue(Wfr *w, int id, int x, int y, wchar **result)
{
	clear(w);
	*result = NULL;
	Data *d = data_by_id(w, id);
	if (!d) return w->code;
	if (x < 0 || x >= d->cols || y < 0 || y >= d->rows) return out_of_range(w, x, y);
	*result = bstr(d->cells[(y + 1) * d->cols + x]);
	return 0;
}

/* A value set on the row after the last adds a row. */
int Wfr_SetDataValue(Wfr *w, int id, int x, int y, const wchar *value)
{
	clear(w);
	Data *d = data_by_id(w, id);
	if (!d) return w->code;
	if (x < 0 || x >= d->cols || y < 0 || y > d->rows) return out_of_range(w, x, y);
	if (y == d->rows) {
		d->rows++;
		d->cells = realloc(d->cells, (d->rows + 1) * d->cols * sizeof(char *));
		for (int i = 0; i < d->cols; i++) d->cells[d->rows * d->cols + i] = strdup("");
	}
	return keep(w, &d->cells[(y + 1) * d->cols + x], value);
}

static Data *data_by_name(Wfr *w, const wchar *name)
{
	char *n = u8(name);
	Data *d = find_data(w, n);
	if (!d) fail(w, ERR_NO_DATA, "no data set is called", n);
	free(n);
	return d;
}

int Wfr_Export(Wfr *w, const wchar *name, int type, const wchar *info1, const wchar *info2, const wchar *option, const wchar *image_folder)
{
	clear(w);
	Data *d = data_by_name(w, name);
	return d ? write_out(w, d, info1, NULL, NULL) : w->code;
}

int Wfr_BSTR_ExportStr(Wfr *w, const wchar *name, const wchar *option, const wchar *image_folder, wchar **result)
{
	char *text = NULL;
	size_t size = 0;
	clear(w);
	*result = NULL;
	Data *d = data_by_name(w, name);
	if (!d) return w->code;
	write_out(w, d, NULL, &text, &size);
	*result = bstr(text);
	free(text);
	return 0;
}

/*---------------- output ----------------*/
int Wfr_Save(Wfr *w, int mode, const wchar *file)
{
	clear(w);
	return need_open(w) ? w->code : write_out(w, NULL, file, NULL, NULL);
}

/* A VARIANT holding a one-dimensional SAFEARRAY of bytes (VT_ARRAY | VT_UI1). */
typedef struct { uint16_t dims, features; uint32_t element_size, locks; void *data; uint32_t count; int32_t lower_bound; } SafeArray;
typedef struct { uint16_t vt, reserved[3]; union { SafeArray *array; uint8_t pad[16]; } u; } Variant;

int Wfr_GetBinaryImage(Wfr *w, int mode, Variant *image)
{
	char *bytes = NULL;
	size_t size = 0;
	clear(w);
	memset(image, 0, sizeof *image);
	if (need_open(w)) return w->code;
	write_out(w, NULL, NULL, &bytes, &size);
	SafeArray *a = calloc(1, sizeof *a);
	a->dims = 1;
	a->element_size = 1;
	a->data = bytes;
	a->count = (uint32_t)size;
	image->vt = 0x2000 | 17;
	image->u.array = a;
	return 0;
}
