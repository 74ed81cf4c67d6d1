/*
 * Stand-in for the Windows OCR engine, for machines without Windows (Mono on Linux).
 *
 * ocr.cs drives the Windows OCR engine through combase.dll and shcore.dll; under Mono those
 * names load libcombase.so and libshcore.so from the exe's folder. This file is compiled into
 * both. It exports the functions ocr.cs imports and serves the objects it reaches, at the vtable
 * slots it calls: BitmapDecoder statics, async operations (with IAsyncInfo), the decoder's
 * software bitmap, the Language factory, the OcrEngine statics, the engine, its result, the
 * vector views of lines and words, and each line and word. QueryInterface, AddRef and Release
 * are counted, and an object is freed when its count reaches zero. Pictures are read with
 * Debian's leptonica and the text is recognised by Debian's tesseract (English data): lines and
 * words with their pixel boxes. It is not the Windows engine and reads text less well.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <leptonica/allheaders.h>
#include <tesseract/capi.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint32_t len; uint16_t buf[1]; } HStr;    /* HSTRING; NULL is the empty string */
typedef struct { float x, y, w, h; } RectF;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_BOUNDS ((HRESULT)0x8000000B)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define WINCODEC_ERR_COMPONENTNOTFOUND ((HRESULT)0x88982F50)

static const GUID IID_IAsyncInfo = { 0x00000036, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

/* Every object starts with this header: its vtable, its reference count and what frees it. */
typedef struct Obj Obj;
struct Obj { void **vtbl; long refs; void (*done)(Obj *); };

static uint32_t AddRef(Obj *o) { return (uint32_t)__atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }
static uint32_t Release(Obj *o)
{
    long n = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    if (n == 0) { if (o->done) o->done(o); free(o); }
    return (uint32_t)n;
}
static void Rel(Obj *o) { if (o) Release(o); }
/* Each object answers to the interfaces ocr.cs asks of it with itself; only an async operation
   hands out a separate IAsyncInfo. */
static HRESULT QI(Obj *o, const GUID *iid, void **out) { (void)iid; if (!out) return E_POINTER; AddRef(o); *out = o; return S_OK; }
static HRESULT NotImpl(void) { return E_NOTIMPL; }

#define SLOTS 16
static void **Vtbl(void **v, HRESULT (*qi)(Obj *, const GUID *, void **))
{
    for (int i = 0; i < SLOTS; i++) v[i] = (void *)NotImpl;
    v[0] = (void *)qi; v[1] = (void *)AddRef; v[2] = (void *)Release;
    return v;
}

static Obj *New(size_t size, void **vtbl, void (*done)(Obj *))
{
    Obj *o = calloc(1, size);
    if (!o) return NULL;
    o->vtbl = vtbl; o->refs = 1; o->done = done;
    return o;
}

/* ---------- strings ---------- */

static HStr *HNew(const uint16_t *s, uint32_t len)
{
    HStr *h = malloc(sizeof(HStr) + len * sizeof(uint16_t));
    if (!h) return NULL;
    h->len = len;
    if (len) memcpy(h->buf, s, len * sizeof(uint16_t));
    h->buf[len] = 0;
    return h;
}

static HStr *HFromUtf8(const char *t)
{
    size_t n = strlen(t);
    uint16_t *u = malloc((n + 1) * sizeof(uint16_t));
    uint32_t k = 0;
    if (!u) return NULL;
    for (size_t i = 0; i < n;)
    {
        unsigned char c = (unsigned char)t[i];
        uint32_t cp; int more;
        if (c < 0x80) { cp = c; more = 0; }
        else if ((c & 0xE0) == 0xC0) { cp = c & 0x1F; more = 1; }
        else if ((c & 0xF0) == 0xE0) { cp = c & 0x0F; more = 2; }
        else { cp = c & 0x07; more = 3; }
        i++;
        for (; more > 0 && i < n; more--, i++) cp = (cp << 6) | ((unsigned char)t[i] & 0x3F);
        if (cp >= 0x10000) { cp -= 0x10000; u[k++] = (uint16_t)(0xD800 | (cp >> 10)); u[k++] = (uint16_t)(0xDC00 | (cp & 0x3FF)); }
        else u[k++] = (uint16_t)cp;
    }
    HStr *h = HNew(u, k);
    free(u);
    return h;
}

/* UTF-16 to a new UTF-8 string, for file names and class names. */
static char *Utf8(const uint16_t *s, uint32_t len)
{
    char *o = malloc(len * 3 + 1), *p = o;
    if (!o) return NULL;
    for (uint32_t i = 0; i < len; i++)
    {
        uint32_t cp = s[i];
        if (cp >= 0xD800 && cp < 0xDC00 && i + 1 < len) { cp = 0x10000 + ((cp - 0xD800) << 10) + (s[i + 1] - 0xDC00); i++; }
        if (cp < 0x80) *p++ = (char)cp;
        else if (cp < 0x800) { *p++ = (char)(0xC0 | (cp >> 6)); *p++ = (char)(0x80 | (cp & 0x3F)); }
        else if (cp < 0x10000) { *p++ = (char)(0xE0 | (cp >> 12)); *p++ = (char)(0x80 | ((cp >> 6) & 0x3F)); *p++ = (char)(0x80 | (cp & 0x3F)); }
        else { *p++ = (char)(0xF0 | (cp >> 18)); *p++ = (char)(0x80 | ((cp >> 12) & 0x3F)); *p++ = (char)(0x80 | ((cp >> 6) & 0x3F)); *p++ = (char)(0x80 | (cp & 0x3F)); }
    }
    *p = 0;
    return o;
}

static uint32_t Len16(const uint16_t *s) { uint32_t n = 0; while (s[n]) n++; return n; }

HRESULT WindowsCreateString(const uint16_t *s, uint32_t len, HStr **out)
{
    if (!out) return E_POINTER;
    if (len == 0) { *out = NULL; return S_OK; }
    if (!s) return E_POINTER;
    return (*out = HNew(s, len)) ? S_OK : E_OUTOFMEMORY;
}

HRESULT WindowsDeleteString(HStr *h) { free(h); return S_OK; }

const uint16_t *WindowsGetStringRawBuffer(HStr *h, uint32_t *len)
{
    static const uint16_t empty[1] = { 0 };
    if (len) *len = h ? h->len : 0;
    return h ? h->buf : empty;
}

HRESULT RoInitialize(int type) { (void)type; return S_OK; }

static void Setup(void);

/* ---------- the file stream (shcore) ---------- */

typedef struct { Obj o; char *path; } Stream;
static void *streamVt[SLOTS];
static void StreamDone(Obj *o) { free(((Stream *)o)->path); }

HRESULT CreateRandomAccessStreamOnFile(const uint16_t *path, int mode, const GUID *riid, Obj **out)
{
    (void)mode; (void)riid;
    if (!path || !out) return E_POINTER;
    Setup();
    char *p = Utf8(path, Len16(path));
    FILE *f = p ? fopen(p, "rb") : NULL;
    if (!f) { free(p); *out = NULL; return (HRESULT)0x80070002; }    /* file not found */
    fclose(f);
    Stream *s = (Stream *)New(sizeof(Stream), streamVt, StreamDone);
    if (!s) { free(p); return E_OUTOFMEMORY; }
    s->path = p;
    *out = &s->o;
    return S_OK;
}

/* ---------- async operations, finished when they are handed out ---------- */

typedef struct { Obj o; HRESULT err; Obj *result; } Op;
typedef struct { Obj o; Op *op; } Info;
static void *opVt[SLOTS], *infoVt[SLOTS];
static void OpDone(Obj *o) { Rel(((Op *)o)->result); }
static void InfoDone(Obj *o) { Rel(&((Info *)o)->op->o); }

static HRESULT OpQI(Obj *o, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (iid && memcmp(iid, &IID_IAsyncInfo, sizeof(GUID)) == 0)
    {
        Info *i = (Info *)New(sizeof(Info), infoVt, InfoDone);
        if (!i) return E_OUTOFMEMORY;
        AddRef(o); i->op = (Op *)o;
        *out = i;
        return S_OK;
    }
    return QI(o, iid, out);
}

/* IAsyncOperation<T>.GetResults is slot 8. */
static HRESULT OpGetResults(Op *op, Obj **out)
{
    if (!out) return E_POINTER;
    if (op->err < 0) return op->err;
    if (op->result) AddRef(op->result);
    *out = op->result;
    return S_OK;
}

/* IAsyncInfo: Id 6, Status 7 (1 completed, 3 error), ErrorCode 8. */
static HRESULT InfoId(Info *i, uint32_t *id) { *id = (uint32_t)(uintptr_t)i->op; return S_OK; }
static HRESULT InfoStatus(Info *i, int *status) { *status = i->op->err < 0 ? 3 : 1; return S_OK; }
static HRESULT InfoError(Info *i, HRESULT *err) { *err = i->op->err < 0 ? i->op->err : S_OK; return S_OK; }

/* Takes over the caller's reference to result. */
static HRESULT Finished(HRESULT err, Obj *result, Obj **out)
{
    if (!out) { Rel(result); return E_POINTER; }
    Op *op = (Op *)New(sizeof(Op), opVt, OpDone);
    if (!op) { Rel(result); return E_OUTOFMEMORY; }
    op->err = err; op->result = result;
    *out = &op->o;
    return S_OK;
}

/* ---------- picture: decoder and software bitmap ---------- */

typedef struct { Obj o; PIX *pix; } Picture;
static void *decoderVt[SLOTS], *bitmapVt[SLOTS];
static void PictureDone(Obj *o) { pixDestroy(&((Picture *)o)->pix); }

/* IBitmapFrameWithSoftwareBitmap.GetSoftwareBitmapAsync is slot 6 of the decoder. */
static HRESULT DecoderGetSoftwareBitmap(Picture *d, Obj **out)
{
    Picture *b = (Picture *)New(sizeof(Picture), bitmapVt, PictureDone);
    if (!b) return E_OUTOFMEMORY;
    b->pix = pixClone(d->pix);
    return Finished(S_OK, &b->o, out);
}

/* IBitmapDecoderStatics.CreateAsync(stream) is slot 14. */
static HRESULT DecoderCreate(Obj *self, Stream *s, Obj **out)
{
    (void)self;
    if (!s) return E_INVALIDARG;
    PIX *pix = pixRead(s->path);
    if (!pix) return Finished(WINCODEC_ERR_COMPONENTNOTFOUND, NULL, out);
    Picture *d = (Picture *)New(sizeof(Picture), decoderVt, PictureDone);
    if (!d) { pixDestroy(&pix); return E_OUTOFMEMORY; }
    d->pix = pix;
    return Finished(S_OK, &d->o, out);
}

/* ---------- recognised text: vector views, lines and words ---------- */

typedef struct { Obj o; Obj **items; uint32_t n, cap; } View;
typedef struct { Obj o; char *text; View *words; } Line;
typedef struct { Obj o; char *text; RectF box; } Word;
typedef struct { Obj o; View *lines; } Result;
static void *viewVt[SLOTS], *lineVt[SLOTS], *wordVt[SLOTS], *resultVt[SLOTS];

static void ViewDone(Obj *o) { View *v = (View *)o; for (uint32_t i = 0; i < v->n; i++) Rel(v->items[i]); free(v->items); }
static void LineDone(Obj *o) { free(((Line *)o)->text); Rel(&((Line *)o)->words->o); }
static void WordDone(Obj *o) { free(((Word *)o)->text); }
static void ResultDone(Obj *o) { Rel(&((Result *)o)->lines->o); }

static View *NewView(void) { return (View *)New(sizeof(View), viewVt, ViewDone); }
/* Takes over the caller's reference to item. */
static int Push(View *v, Obj *item)
{
    if (v->n == v->cap)
    {
        uint32_t cap = v->cap ? v->cap * 2 : 8;
        Obj **a = realloc(v->items, cap * sizeof(Obj *));
        if (!a) { Rel(item); return 0; }
        v->items = a; v->cap = cap;
    }
    v->items[v->n++] = item;
    return 1;
}

/* IVectorView: GetAt 6, Size 7. */
static HRESULT ViewGetAt(View *v, uint32_t i, Obj **out)
{
    if (!out) return E_POINTER;
    if (i >= v->n) return E_BOUNDS;
    AddRef(v->items[i]);
    *out = v->items[i];
    return S_OK;
}
static HRESULT ViewSize(View *v, uint32_t *n) { *n = v->n; return S_OK; }

static HRESULT TextOut(const char *t, HStr **out) { if (!out) return E_POINTER; *out = t[0] ? HFromUtf8(t) : NULL; return S_OK; }
/* OcrLine: Words 6, Text 7. OcrWord: BoundingRect 6, Text 7. OcrResult: Lines 6. */
static HRESULT LineWords(Line *l, Obj **out) { AddRef(&l->words->o); *out = &l->words->o; return S_OK; }
static HRESULT LineText(Line *l, HStr **out) { return TextOut(l->text, out); }
static HRESULT WordRect(Word *w, RectF *r) { *r = w->box; return S_OK; }
static HRESULT WordText(Word *w, HStr **out) { return TextOut(w->text, out); }
static HRESULT ResultLines(Result *r, Obj **out) { AddRef(&r->lines->o); *out = &r->lines->o; return S_OK; }

/* A line's text is its words joined by single spaces, as the Windows engine gives it. */
static void CloseLine(Line *l)
{
    size_t n = 1;
    for (uint32_t i = 0; i < l->words->n; i++) n += strlen(((Word *)l->words->items[i])->text) + 1;
    char *t = calloc(1, n);
    for (uint32_t i = 0; t && i < l->words->n; i++) { if (i) strcat(t, " "); strcat(t, ((Word *)l->words->items[i])->text); }
    l->text = t ? t : calloc(1, 1);
}

/* ---------- the engine ---------- */

typedef struct { Obj o; TessBaseAPI *api; } Engine;
typedef struct { Obj o; char tag[16]; } Language;
static void *engineVt[SLOTS], *langVt[SLOTS];
static void EngineDone(Obj *o) { TessBaseAPIEnd(((Engine *)o)->api); TessBaseAPIDelete(((Engine *)o)->api); }

/* OcrEngine.RecognizeAsync(bitmap) is slot 6. */
static HRESULT EngineRecognize(Engine *e, Picture *bitmap, Obj **out)
{
    if (!bitmap) return E_INVALIDARG;
    TessBaseAPISetImage2(e->api, bitmap->pix);
    TessBaseAPISetSourceResolution(e->api, 300);
    if (TessBaseAPIRecognize(e->api, NULL) != 0) return Finished(E_FAIL, NULL, out);
    Result *res = (Result *)New(sizeof(Result), resultVt, ResultDone);
    if (!res || !(res->lines = NewView())) { Rel(res ? &res->o : NULL); return E_OUTOFMEMORY; }
    TessResultIterator *ri = TessBaseAPIGetIterator(e->api);
    Line *line = NULL;
    if (ri)
    {
        const TessPageIterator *pi = TessResultIteratorGetPageIterator(ri);
        do
        {
            char *t = TessResultIteratorGetUTF8Text(ri, RIL_WORD);
            int l, tp, r, b;
            if (!t || !TessPageIteratorBoundingBox(pi, RIL_WORD, &l, &tp, &r, &b)) { TessDeleteText(t); continue; }
            if (!line || TessPageIteratorIsAtBeginningOf(pi, RIL_TEXTLINE))
            {
                if (line) CloseLine(line);
                line = (Line *)New(sizeof(Line), lineVt, LineDone);
                if (!line || !(line->words = NewView())) { TessDeleteText(t); Rel(line ? &line->o : NULL); line = NULL; break; }
                Push(res->lines, &line->o);
            }
            Word *w = (Word *)New(sizeof(Word), wordVt, WordDone);
            if (w)
            {
                w->text = strdup(t);
                w->box.x = (float)l; w->box.y = (float)tp; w->box.w = (float)(r - l); w->box.h = (float)(b - tp);
                if (w->text) Push(line->words, &w->o); else Rel(&w->o);
            }
            TessDeleteText(t);
        } while (TessResultIteratorNext(ri, RIL_WORD));
        TessResultIteratorDelete(ri);
    }
    if (line) CloseLine(line);
    TessBaseAPIClear(e->api);
    return Finished(S_OK, &res->o, out);
}

/* A null engine, not an error, when no language data is there, as the Windows engine does. */
static HRESULT MakeEngine(const char *tessLang, Obj **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (!tessLang) return S_OK;
    TessBaseAPI *api = TessBaseAPICreate();
    if (!api) return E_OUTOFMEMORY;
    if (TessBaseAPIInit3(api, NULL, tessLang) != 0) { TessBaseAPIDelete(api); return S_OK; }
    Engine *e = (Engine *)New(sizeof(Engine), engineVt, EngineDone);
    if (!e) { TessBaseAPIEnd(api); TessBaseAPIDelete(api); return E_OUTOFMEMORY; }
    e->api = api;
    *out = &e->o;
    return S_OK;
}

/* Only English data is installed with the stand-in. */
static const char *TessLang(const char *tag) { return (strncmp(tag, "en", 2) == 0 && (tag[2] == 0 || tag[2] == '-')) ? "eng" : NULL; }

/* IOcrEngineStatics: TryCreateFromLanguage 9, TryCreateFromUserProfileLanguages 10. */
static HRESULT EngineFromLanguage(Obj *self, Language *lang, Obj **out) { (void)self; if (!lang) return E_INVALIDARG; return MakeEngine(TessLang(lang->tag), out); }
static HRESULT EngineFromProfile(Obj *self, Obj **out) { (void)self; return MakeEngine("eng", out); }

/* ILanguageFactory.CreateLanguage(tag) is slot 6. */
static HRESULT LanguageCreate(Obj *self, HStr *tag, Obj **out)
{
    (void)self;
    if (!out) return E_POINTER;
    if (!tag || tag->len >= sizeof(((Language *)0)->tag)) return E_INVALIDARG;
    Language *l = (Language *)New(sizeof(Language), langVt, NULL);
    if (!l) return E_OUTOFMEMORY;
    char *s = Utf8(tag->buf, tag->len);
    if (s) { strcpy(l->tag, s); free(s); }
    *out = &l->o;
    return S_OK;
}

/* ---------- activation ---------- */

static void *decoderStaticsVt[SLOTS], *ocrStaticsVt[SLOTS], *langFactoryVt[SLOTS];

static void Setup(void)
{
    static int ready;
    if (ready) return;
    Vtbl(streamVt, QI);
    Vtbl(opVt, OpQI); opVt[8] = (void *)OpGetResults;
    Vtbl(infoVt, QI); infoVt[6] = (void *)InfoId; infoVt[7] = (void *)InfoStatus; infoVt[8] = (void *)InfoError;
    Vtbl(decoderVt, QI); decoderVt[6] = (void *)DecoderGetSoftwareBitmap;
    Vtbl(bitmapVt, QI);
    Vtbl(viewVt, QI); viewVt[6] = (void *)ViewGetAt; viewVt[7] = (void *)ViewSize;
    Vtbl(lineVt, QI); lineVt[6] = (void *)LineWords; lineVt[7] = (void *)LineText;
    Vtbl(wordVt, QI); wordVt[6] = (void *)WordRect; wordVt[7] = (void *)WordText;
    Vtbl(resultVt, QI); resultVt[6] = (void *)ResultLines;
    Vtbl(engineVt, QI); engineVt[6] = (void *)EngineRecognize;
    Vtbl(langVt, QI);
    Vtbl(decoderStaticsVt, QI); decoderStaticsVt[14] = (void *)DecoderCreate;
    Vtbl(ocrStaticsVt, QI); ocrStaticsVt[9] = (void *)EngineFromLanguage; ocrStaticsVt[10] = (void *)EngineFromProfile;
    Vtbl(langFactoryVt, QI); langFactoryVt[6] = (void *)LanguageCreate;
    ready = 1;
}

HRESULT RoGetActivationFactory(HStr *classId, const GUID *iid, Obj **out)
{
    (void)iid;
    if (!out) return E_POINTER;
    *out = NULL;
    Setup();
    char *name = classId ? Utf8(classId->buf, classId->len) : NULL;
    void **vt = NULL;
    if (name && strcmp(name, "Windows.Graphics.Imaging.BitmapDecoder") == 0) vt = decoderStaticsVt;
    else if (name && strcmp(name, "Windows.Media.Ocr.OcrEngine") == 0) vt = ocrStaticsVt;
    else if (name && strcmp(name, "Windows.Globalization.Language") == 0) vt = langFactoryVt;
    free(name);
    if (!vt) return REGDB_E_CLASSNOTREG;
    return (*out = New(sizeof(Obj), vt, NULL)) ? S_OK : E_OUTOFMEMORY;
}
