/*
 * Stand-in for the native embroidery engine DLLs (WDCEmbEngine.dll, WDCEmbEnginePOS.dll,
 * WDCEmbEngineEWA.dll, WDCEmbEngineJanome.dll). Those are Windows binaries from outside and can't
 * be had here. This is no embroidery engine and no renderer: it reads the spec XML that the library
 * sends, answers with a design_info computed from it, writes a blank placeholder image for each
 * trueview and the spec text itself as the design file. Engine.targets builds it with gcc under
 * each of the four file names.
 *
 * Every export returns 0 or an ErrorCodes value, takes UTF-16 text (CharSet.Unicode) and hands its
 * XML back as a BSTR that the .NET marshaller frees: sizeof(void*) bytes of header whose last 4
 * bytes hold the text's length in bytes, then the UTF-16 text and a 0, all in one malloc'ed block.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0u
#define ERROR_NOT_A_SINGLE_LETTERING_DESIGN 0x22100010u
#define ERROR_INCORRECT_XML_DATA_STRUCTURE 0x22100011u
#define ERROR_INVALID_FILENAME 0x22100013u

#define EXPORT __attribute__((visibility("default")))
#define MAX_DEPTH 32

enum job { TRUEVIEW, LETTERING_PREVIEW, DESIGN };

static const char *const alphabets[] = { "block", "script", "serif" };

typedef struct { char *s; size_t len, cap; } buf;

typedef struct
{
    int num_objects, num_lettering, num_threads;
    char *width, *height;                    /* raw, from <location> */
    char *trueview_file, *design_file;       /* unescaped, from <output> */
    buf threads, stops;                      /* <thread/> and <stop_record/> elements of the answer */
} spec;

static void put(buf *b, const char *s, size_t n)
{
    if (b->len + n + 1 > b->cap)
    {
        b->cap = (b->len + n + 1) * 2;
        b->s = realloc(b->s, b->cap);
    }
    memcpy(b->s + b->len, s, n);
    b->len += n;
    b->s[b->len] = 0;
}

static void putf(buf *b, const char *fmt, ...)
{
    va_list ap, again;
    va_start(ap, fmt);
    va_copy(again, ap);
    int n = vsnprintf(NULL, 0, fmt, ap);
    char *tmp = malloc(n + 1);
    vsnprintf(tmp, n + 1, fmt, again);
    va_end(again);
    va_end(ap);
    put(b, tmp, n);
    free(tmp);
}

static void add(buf *b, const char *s) { put(b, s, strlen(s)); }

static const char *str(const buf *b) { return b->s ? b->s : ""; }

static void put_escaped(buf *b, const char *s)
{
    for (; *s; s++)
    {
        switch (*s)
        {
        case '&': add(b, "&amp;"); break;
        case '<': add(b, "&lt;"); break;
        case '>': add(b, "&gt;"); break;
        case '"': add(b, "&quot;"); break;
        default: put(b, s, 1);
        }
    }
}

static char *unescape(char *s)
{
    static const char *const names[] = { "&amp;", "&lt;", "&gt;", "&quot;", "&apos;" };
    static const char chars[] = "&<>\"'";
    char *r = s, *w = s;
    while (*r)
    {
        int i = 0;
        while (*r == '&' && i < 5 && strncmp(r, names[i], strlen(names[i])) != 0) i++;
        if (*r == '&' && i < 5) { *w++ = chars[i]; r += strlen(names[i]); }
        else *w++ = *r++;
    }
    *w = 0;
    return s;
}

static char *to_utf8(const uint16_t *w)
{
    buf b = { 0 };
    add(&b, "");
    for (; w && *w; w++)
    {
        uint32_t c = *w;
        char u[4];
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c < 0x80) { u[0] = c; put(&b, u, 1); }
        else if (c < 0x800) { u[0] = 0xC0 | c >> 6; u[1] = 0x80 | (c & 0x3F); put(&b, u, 2); }
        else if (c < 0x10000) { u[0] = 0xE0 | c >> 12; u[1] = 0x80 | (c >> 6 & 0x3F); u[2] = 0x80 | (c & 0x3F); put(&b, u, 3); }
        else { u[0] = 0xF0 | c >> 18; u[1] = 0x80 | (c >> 12 & 0x3F); u[2] = 0x80 | (c >> 6 & 0x3F); u[3] = 0x80 | (c & 0x3F); put(&b, u, 4); }
    }
    return b.s;
}

static uint16_t *to_bstr(const char *s)
{
    size_t n = strlen(s), units = 0;
    char *block = malloc(sizeof(void *) + (n + 1) * sizeof(uint16_t));
    uint16_t *text = (uint16_t *)(block + sizeof(void *));
    const unsigned char *p = (const unsigned char *)s;
    while (*p)
    {
        uint32_t c;
        if (*p < 0x80) c = *p++;
        else if (*p < 0xE0) { c = (p[0] & 0x1F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (*p < 0xF0) { c = (p[0] & 0x0F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
        else { c = (p[0] & 0x07) << 18 | (p[1] & 0x3F) << 12 | (p[2] & 0x3F) << 6 | (p[3] & 0x3F); p += 4; }
        if (c >= 0x10000)
        {
            text[units++] = 0xD800 + ((c - 0x10000) >> 10);
            c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        }
        text[units++] = c;
    }
    text[units] = 0;
    ((uint32_t *)text)[-1] = (uint32_t)(units * sizeof(uint16_t));
    return text;
}

/* The raw value of attribute name in the tag [p, end), or NULL. */
static char *attr(const char *p, const char *end, const char *name)
{
    size_t n = strlen(name);
    for (const char *a = p + 1; a + n + 2 < end; a++)
    {
        if ((a[-1] == ' ' || a[-1] == '\t' || a[-1] == '\n' || a[-1] == '\r') &&
            strncmp(a, name, n) == 0 && a[n] == '=' && (a[n + 1] == '"' || a[n + 1] == '\''))
        {
            const char *v = a + n + 2, *q = memchr(v, a[n + 1], end - v);
            if (q) return strndup(v, q - v);
        }
    }
    return NULL;
}

/* The '>' that ends the tag at p, skipping quoted values, or NULL. */
static const char *tag_end(const char *p)
{
    char quote = 0;
    for (; *p; p++)
    {
        if (quote) { if (*p == quote) quote = 0; }
        else if (*p == '"' || *p == '\'') quote = *p;
        else if (*p == '>') return p;
    }
    return NULL;
}

/* Reads the spec that XmlEngineDocument serializes to. 0 when it is an <xml> document. */
static int parse_spec(const char *p, spec *sp)
{
    char names[MAX_DEPTH][32];
    int depth = 0, seen_root = 0;
    memset(sp, 0, sizeof *sp);
    while ((p = strchr(p, '<')) != NULL)
    {
        int prolog = p[1] == '?' || p[1] == '!';
        const char *end = prolog ? strchr(p, '>') : tag_end(p);
        if (!end) return -1;
        if (prolog) { p = end + 1; continue; }
        if (p[1] == '/')
        {
            if (depth-- == 0) return -1;
            p = end + 1;
            continue;
        }
        int n = (int)strcspn(p + 1, " \t\r\n/>"), self_closing = end[-1] == '/';
        char name[32];
        snprintf(name, sizeof name, "%.*s", n, p + 1);
        if (depth == 0 && (seen_root++ || strcmp(name, "xml") != 0)) return -1;
        if (depth == 1 && strcmp(name, "location") == 0)
        {
            sp->width = attr(p, end, "width");
            sp->height = attr(p, end, "height");
        }
        if (depth == 1 && strcmp(name, "output") == 0)
        {
            sp->trueview_file = attr(p, end, "trueview_file");
            sp->design_file = attr(p, end, "design_file");
            if (sp->trueview_file) unescape(sp->trueview_file);
            if (sp->design_file) unescape(sp->design_file);
        }
        if (depth == 2 && strcmp(names[1], "decorations") == 0)
        {
            sp->num_objects++;
            sp->num_lettering += strcmp(name, "lettering") == 0;
        }
        if (strcmp(name, "thread") == 0)
        {
            const char *attrs = p + 1 + n;
            putf(&sp->threads, "<thread%.*s/>", (int)(end - self_closing - attrs), attrs);
            putf(&sp->stops, "<stop_record color_idx=\"%d\" element=\"%s\"/>", sp->num_threads++,
                 depth > 2 ? names[2] : "");
        }
        if (!self_closing)
        {
            if (depth < MAX_DEPTH) strcpy(names[depth], name);
            depth++;
        }
        p = end + 1;
    }
    return seen_root && depth == 0 ? 0 : -1;
}

static void free_spec(spec *sp)
{
    free(sp->width);
    free(sp->height);
    free(sp->trueview_file);
    free(sp->design_file);
    free(sp->threads.s);
    free(sp->stops.s);
}

/* A blank 1x1 24-bit BMP as the trueview placeholder. 0 when it can't be written. */
static int write_blank_image(const char *path)
{
    unsigned char bmp[58] = { 'B', 'M', 58, 0, 0, 0, 0, 0, 0, 0, 54, 0, 0, 0, 40, 0, 0, 0, 1, 0, 0, 0,
                              1, 0, 0, 0, 1, 0, 24, 0, 0, 0, 0, 0, 4, 0, 0, 0 };
    memset(bmp + 54, 0xFF, 3);
    FILE *f = path ? fopen(path, "wb") : NULL;
    return f && fwrite(bmp, sizeof bmp, 1, f) == 1 && fclose(f) == 0;
}

static int write_file(const char *path, const char *text)
{
    FILE *f = path ? fopen(path, "wb") : NULL;
    size_t n = strlen(text);
    return f && fwrite(text, 1, n, f) == n && fclose(f) == 0;
}

static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    buf b = { 0 };
    char chunk[4096];
    size_t n;
    if (!f) return NULL;
    add(&b, "");
    while ((n = fread(chunk, 1, sizeof chunk, f)) > 0) put(&b, chunk, n);
    if (ferror(f)) { free(b.s); b.s = NULL; }
    fclose(f);
    return b.s;
}

static uint32_t answer(const spec *sp, const char *trueview_file, uint16_t **out)
{
    buf b = { 0 };
    putf(&b, "<xml><design_info num_objects=\"%d\" num_colours=\"%d\" width=\"%s\" height=\"%s\">"
             "<colorways><colorway name=\"1\"", sp->num_objects, sp->num_threads,
         sp->width ? sp->width : "0", sp->height ? sp->height : "0");
    if (trueview_file)
    {
        add(&b, " file=\"");
        put_escaped(&b, trueview_file);
        add(&b, "\"");
    }
    add(&b, "><threads>");
    add(&b, str(&sp->threads));
    add(&b, "</threads></colorway></colorways><stop_sequence>");
    add(&b, str(&sp->stops));
    add(&b, "</stop_sequence></design_info></xml>");
    *out = to_bstr(b.s);
    free(b.s);
    return ERROR_SUCCESS;
}

static uint32_t from_spec(const uint16_t *xmlSpec, enum job job, uint16_t **out)
{
    char *text = to_utf8(xmlSpec);
    spec sp;
    uint32_t rc;
    *out = NULL;
    if (parse_spec(text, &sp) != 0) rc = ERROR_INCORRECT_XML_DATA_STRUCTURE;
    else if (job == LETTERING_PREVIEW && sp.num_lettering != 1) rc = ERROR_NOT_A_SINGLE_LETTERING_DESIGN;
    else if (sp.trueview_file && !write_blank_image(sp.trueview_file)) rc = ERROR_INVALID_FILENAME;
    else if (job == DESIGN && !write_file(sp.design_file, text)) rc = ERROR_INVALID_FILENAME;
    else rc = answer(&sp, sp.trueview_file, out);
    free_spec(&sp);
    free(text);
    return rc;
}

static uint32_t from_design_file(const uint16_t *designFilename, int with_trueview, uint16_t **out)
{
    char *name = to_utf8(designFilename), *text = read_file(name);
    buf trueview = { 0 };
    spec sp;
    uint32_t rc;
    *out = NULL;
    add(&trueview, name);
    add(&trueview, ".bmp");
    if (!text) rc = ERROR_INVALID_FILENAME;
    else if (parse_spec(text, &sp) != 0) rc = ERROR_INCORRECT_XML_DATA_STRUCTURE;
    else if (with_trueview && !write_blank_image(trueview.s)) rc = ERROR_INVALID_FILENAME;
    else rc = answer(&sp, with_trueview ? trueview.s : sp.trueview_file, out);
    if (text) free_spec(&sp);
    free(trueview.s);
    free(text);
    free(name);
    return rc;
}

EXPORT uint32_t WDCEmbEngine_GetEngineInfo(uint16_t **engineInfoXml)
{
    buf b = { 0 };
    add(&b, "<xml><engine_info><engine_version major=\"1\" minor=\"0\" build=\"0\" private=\"0\"/><alphabets>");
    for (size_t i = 0; i < sizeof alphabets / sizeof *alphabets; i++)
        putf(&b, "<alphabet name=\"%s\"/>", alphabets[i]);
    add(&b, "</alphabets></engine_info></xml>");
    *engineInfoXml = to_bstr(b.s);
    free(b.s);
    return ERROR_SUCCESS;
}

EXPORT uint32_t WDCEmbEngine_GetDesignInfo(const uint16_t *designFilename, uint16_t **designInfoXml)
{
    return from_design_file(designFilename, 0, designInfoXml);
}

EXPORT uint32_t WDCEmbEngine_GetDesignInfoAndTrueview(const uint16_t *designFilename, uint16_t **designInfoXml)
{
    return from_design_file(designFilename, 1, designInfoXml);
}

EXPORT uint32_t WDCEmbEngine_GenerateTrueview(const uint16_t *xmlSpec, uint16_t **designInfoXml)
{
    return from_spec(xmlSpec, TRUEVIEW, designInfoXml);
}

EXPORT uint32_t WDCEmbEngine_GenerateLetteringPreview(const uint16_t *xmlSpec, uint16_t **designInfoXml)
{
    return from_spec(xmlSpec, LETTERING_PREVIEW, designInfoXml);
}

EXPORT uint32_t WDCEmbEngine_GenerateDesign(const uint16_t *xmlSpec, uint16_t **designInfoXml)
{
    return from_spec(xmlSpec, DESIGN, designInfoXml);
}
