/* SolriVik30.c - stand-in for the SolriVik30 client library and its marketplace.
 *
 * The real SolriVik30.dll (the marketplace's client library) and the marketplace server cannot be
 * had, so this one file stands in for both: the client library's own work (dictionary, keys, masks,
 * tracing, the select/run loop) is done for real, behind it a plain in-process marketplace.
 * Only the entry points that src/FT.cs reaches are here; the structs mirror FT.cs field by field.
 * Callbacks are queued, a byte wakes the conversation's pipe, and FTRun delivers them.
 * Built by the build (src/valdario.csproj) with gcc to libSolriVik30.dll.so.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/select.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

/* Error codes of src/Visual_Studio/valdario/valdario/ErrorCodes.cs */
enum { E_OK = 0, E_INVALID_IP_ADDRESS = -5, E_INVALID_IP_PORT = -6, E_INVALID_USER_TYPE = -9,
       E_INVALID_CONV_ID = -15, E_GENERIC = -16, E_INVALID_CLASS_ID = -18, E_NO_SUBSCRIBED_CLASS = -20,
       E_INVALID_CONFIGURATION_KEY = -21, E_INVALID_ARGUMENT = -24, E_INVALID_FILTER = -29,
       E_NO_SUCH_FIELD = -102 };

/* EntityFieldType and EntityClassType */
static const char *typeNames[] = { "NONE", "INT", "UINT", "SHORT", "USHORT", "LONG", "ULONG", "FLOAT",
  "DOUBLE", "BYTE", "CHAR", "UCHAR", "STRING", "DATE", "TIME", "TDATE", "LTIME", "LDATE", "BOOLEAN",
  "MTIME", "DTIME", "POINTER" };
static const uint32_t typeSizes[] = { 0, 4, 4, 2, 2, 4, 4, 4, 8, 1, 1, 1, 1, 4, 4, 4, 8, 8, 1, 4, 8, 8 };
enum { T_NONE = 0, T_STRING = 12, C_STRUCT = 1, C_ENUM = 2, C_UNION = 3 };

/* ---- structures of FT.cs ---- */
typedef struct { uint32_t ts[2]; } TimeStamp;
typedef struct { uint32_t bs, cs, cid; TimeStamp ts; } TransID;
typedef struct { uint8_t buffer[256]; int32_t len; } KeyValue;
typedef struct { int16_t derived; char *fieldName, *fieldType; int32_t pType; uint32_t offset, len, numElems; } SKFieldRec;
typedef struct { int32_t type, typeID; char *objName; uint32_t objSize, numFields; SKFieldRec *field;
                 uint32_t numKeys; void *keys; uint32_t upd, uAccess; int32_t align; void *vObj; } SKObjRec;

/* A class: the SKObjRec handed to the library, then its keys. */
typedef struct { uint32_t keyID, numFields, fieldIdx[32]; } Key;
typedef struct { SKObjRec rec; Key *keys; } Cls;
typedef struct { Cls **cls; uint32_t n; } Skel;

static pthread_mutex_t mx = PTHREAD_MUTEX_INITIALIZER;
static Skel moduleSkel, gidpSkel;

/* ---- tracing ---- */
static pthread_mutex_t tmx = PTHREAD_MUTEX_INITIALIZER;
static int applLevel = -1; /* no application tracing before FTSetTraceMode */
static FILE *applFile, *middleFile;
static int middleOn;
static const char *levelNames[] = { "undefined", "full", "normal", "warning", "error" };

static void traceLine(FILE *f, int level, const char *message)
{
   struct timeval tv;
   struct tm tm;
   char when[32];
   gettimeofday(&tv, NULL);
   localtime_r(&tv.tv_sec, &tm);
   strftime(when, sizeof when, "%Y-%m-%d %H:%M:%S", &tm);
   fprintf(f, "%s.%03d %-9s %s\n", when, (int)(tv.tv_usec / 1000),
           level >= 0 && level <= 4 ? levelNames[level] : "?", message ? message : "");
   fflush(f);
}

int FTSetTraceMode(void *traceProc, int level, int options, int writeFile, int oldLogs, int flush)
{
   pthread_mutex_lock(&tmx);
   if (applFile && applFile != stderr) fclose(applFile);
   applFile = writeFile ? fopen("solrivik.log", "a") : stderr;
   if (!applFile) applFile = stderr;
   applLevel = level;
   pthread_mutex_unlock(&tmx);
   return E_OK;
}

void FTTraceAppl(int level, const char *fmt, const char *message)
{
   pthread_mutex_lock(&tmx);
   if (applFile && applLevel >= 0 && level >= applLevel) traceLine(applFile, level, message);
   pthread_mutex_unlock(&tmx);
}

void FTSetTraceMiddle(const char *name, int on)
{
   pthread_mutex_lock(&tmx);
   if (on && !middleFile) {
      char path[512];
      snprintf(path, sizeof path, "%s.log", name);
      middleFile = fopen(path, "a");
   }
   else if (!on && middleFile) {
      fclose(middleFile);
      middleFile = NULL;
   }
   middleOn = on && middleFile;
   pthread_mutex_unlock(&tmx);
}

int FTGetTraceMiddle(void) { return middleOn; }

void FTTraceMiddle(int level, const char *fmt, const char *message)
{
   pthread_mutex_lock(&tmx);
   if (middleOn) traceLine(middleFile, level, message);
   pthread_mutex_unlock(&tmx);
}

/* ---- the queue of callbacks and the conversations ---- */
typedef struct Ctx { char attr[11][128]; } Ctx;
typedef struct Conv {
   struct Conv *next;
   int32_t id, refused, monitoring;
   int pipe[2];
   uint32_t clientID;
   void *brokenProc, *monitorProc;
   Ctx ctx;
} Conv;
static Conv *convs;
static int32_t lastConvID;

typedef struct Item {
   struct Item *next;
   void (*deliver)(struct Item *);
   void *proc, *buf;
   int32_t conv, a, b;
   uint32_t reqID;
   char u[128]; /* the callback's structure */
} Item;
static Item *queueHead, *queueTail;

static Conv *findConv(int32_t id)
{
   Conv *c;
   for (c = convs; c && c->id != id; c = c->next) ;
   return c;
}

/* Queues a callback for conversation conv and wakes its pipe. */
static Item *enqueue(int32_t conv, void (*deliver)(Item *), void *proc)
{
   Item *it = calloc(1, sizeof *it);
   Conv *c = findConv(conv);
   it->conv = conv;
   it->deliver = deliver;
   it->proc = proc;
   if (queueTail) queueTail->next = it; else queueHead = it;
   queueTail = it;
   if (c && write(c->pipe[1], "", 1) < 0) perror("SolriVik30 stand-in: wake-up pipe");
   return it;
}

static void dropConv(Conv *c)
{
   Conv **p;
   for (p = &convs; *p != c; p = &(*p)->next) ;
   *p = c->next;
   close(c->pipe[0]);
   close(c->pipe[1]);
   free(c);
}

static void dropMarket(int32_t conv);
static void dropStores(void);

/* ---- library and loop ---- */
int FTInitExt(void *traceProc, void *context) { return E_OK; }
int FTStart(void) { return E_OK; }
const char *FTGetLibraryVersion(void) { return "SolriVik30 stand-in 3.0.0"; }

int FTShutdown(void)
{
   Item *it;
   pthread_mutex_lock(&mx);
   while (convs) {
      dropMarket(convs->id);
      dropConv(convs);
   }
   while ((it = queueHead)) {
      queueHead = it->next;
      free(it->buf);
      free(it);
   }
   queueTail = NULL;
   dropStores();
   pthread_mutex_unlock(&mx);
   return E_OK;
}

int FTRun(void)
{
   Item *items, *it;
   Conv *c, *next;
   char drain[256];
   pthread_mutex_lock(&mx);
   items = queueHead;
   queueHead = queueTail = NULL;
   for (c = convs; c; c = c->next)
      while (read(c->pipe[0], drain, sizeof drain) == sizeof drain) ;
   pthread_mutex_unlock(&mx);
   while ((it = items)) {
      items = it->next;
      it->deliver(it);
      free(it->buf);
      free(it);
   }
   pthread_mutex_lock(&mx);
   for (c = convs; c; c = next) { /* a refused open closes its conversation once told */
      next = c->next;
      if (c->refused) dropConv(c);
   }
   pthread_mutex_unlock(&mx);
   return E_OK;
}

int FTEnumConversationSocket(void (*proc)(int32_t, int32_t, int32_t))
{
   int32_t ids[256], fds[256];
   int n = 0, i;
   Conv *c;
   pthread_mutex_lock(&mx);
   for (c = convs; c && n < 256; c = c->next, n++) {
      ids[n] = c->id;
      fds[n] = c->pipe[0];
   }
   pthread_mutex_unlock(&mx);
   for (i = 0; i < n; i++) proc(ids[i], 0, fds[i]);
   return n;
}

static int fillSet(uint32_t *a, fd_set *s, int max)
{
   uint32_t i;
   FD_ZERO(s);
   for (i = 1; a && i <= a[0]; i++) {
      FD_SET((int)a[i], s);
      if ((int)a[i] > max) max = (int)a[i];
   }
   return max;
}

static void keepReady(uint32_t *a, fd_set *s)
{
   uint32_t i, n = 0;
   for (i = 1; a && i <= a[0]; i++)
      if (FD_ISSET((int)a[i], s)) a[++n] = a[i];
   if (a) a[0] = n;
}

int FTSelectExt(uint32_t *r, uint32_t *w, uint32_t *e, uint32_t sec, uint32_t usec)
{
   fd_set rs, ws, es;
   struct timeval tv = { sec, usec };
   int max = fillSet(e, &es, fillSet(w, &ws, fillSet(r, &rs, -1)));
   int n = select(max + 1, &rs, &ws, &es, &tv);
   if (n < 0) return errno == EINTR ? 0 : E_GENERIC;
   keepReady(r, &rs);
   keepReady(w, &ws);
   keepReady(e, &es);
   return n;
}

/* ---- dictionary ---- */
static Cls *findIn(Skel *sk, const char *name, int32_t typeID)
{
   uint32_t i;
   for (i = 0; sk && i < sk->n; i++)
      if (name ? strcmp(sk->cls[i]->rec.objName, name) == 0 : sk->cls[i]->rec.typeID == typeID)
         return sk->cls[i];
   return NULL;
}

/* The class of a traded, subscribed or queried classID. */
static Cls *findClass(uint32_t classID)
{
   Cls *c;
   if (classID == 0) return NULL;
   c = findIn(&moduleSkel, NULL, (int32_t)classID);
   return c ? c : findIn(&gidpSkel, NULL, (int32_t)classID);
}

static void addCls(Skel *sk, Cls *c)
{
   sk->cls = realloc(sk->cls, (sk->n + 1) * sizeof *sk->cls);
   sk->cls[sk->n++] = c;
}

static void freeCls(Cls *c)
{
   uint32_t i;
   for (i = 0; i < c->rec.numFields; i++) {
      free(c->rec.field[i].fieldName);
      free(c->rec.field[i].fieldType);
   }
   free(c->rec.field);
   free(c->rec.objName);
   free(c->keys);
   free(c);
}

static void freeSkel(Skel *sk)
{
   uint32_t i;
   for (i = 0; i < sk->n; i++) freeCls(sk->cls[i]);
   free(sk->cls);
   sk->cls = NULL;
   sk->n = 0;
}

static int32_t fieldIndex(Cls *c, const char *name)
{
   uint32_t i;
   for (i = 0; i < c->rec.numFields; i++)
      if (strcmp(c->rec.field[i].fieldName, name) == 0) return (int32_t)i;
   return -1;
}

/* Adds a field "name[n]" of type typeName to c; 0 on success. */
static int addField(Cls *c, Skel *parsing, const char *typeName, char *name)
{
   SKFieldRec *f;
   Cls *derived = NULL;
   uint32_t n = 1, elem = 0, align, t;
   int32_t pType = -1;
   char *br = strchr(name, '[');
   if (br) {
      char *end;
      n = (uint32_t)strtoul(br + 1, &end, 10);
      if (n == 0 || strcmp(end, "]") != 0) return -1;
      *br = 0;
   }
   if (!*name || fieldIndex(c, name) >= 0) return -1;
   for (t = 1; t < sizeof typeNames / sizeof *typeNames; t++)
      if (strcmp(typeName, typeNames[t]) == 0) pType = (int32_t)t;
   if (pType < 0) {
      derived = findIn(parsing, typeName, 0);
      if (!derived) derived = findIn(&moduleSkel, typeName, 0);
      if (!derived) return -1;
      elem = derived->rec.objSize;
      align = (uint32_t)derived->rec.align;
   }
   else
      align = elem = typeSizes[pType];
   c->rec.field = realloc(c->rec.field, (c->rec.numFields + 1) * sizeof *c->rec.field);
   f = &c->rec.field[c->rec.numFields++];
   memset(f, 0, sizeof *f);
   f->derived = derived != NULL;
   f->fieldName = strdup(name);
   f->fieldType = strdup(typeName);
   f->pType = derived ? T_NONE : pType;
   f->len = elem * n;
   f->numElems = n;
   if ((uint32_t)c->rec.align < align) c->rec.align = (int32_t)align;
   if (c->rec.type == C_STRUCT) {
      f->offset = (c->rec.objSize + align - 1) / align * align;
      c->rec.objSize = f->offset + f->len;
   }
   else if (c->rec.objSize < f->len)
      c->rec.objSize = f->len;
   return 0;
}

static int addKey(Cls *c, char *rest)
{
   Key *k;
   char *tok;
   int32_t fi;
   c->keys = realloc(c->keys, (c->rec.numKeys + 1) * sizeof *c->keys);
   k = &c->keys[c->rec.numKeys];
   memset(k, 0, sizeof *k);
   if (!(tok = strtok(rest, " \t"))) return -1;
   k->keyID = (uint32_t)atoi(tok);
   while ((tok = strtok(NULL, " \t"))) {
      if ((fi = fieldIndex(c, tok)) < 0 || k->numFields == 32) return -1;
      k->fieldIdx[k->numFields++] = (uint32_t)fi;
   }
   if (k->numFields == 0) return -1;
   c->rec.numKeys++;
   c->rec.keys = c->keys;
   return 0;
}

/* Parses the text form of the dictionary into sk; 0 on success. */
static int parseText(char *text, Skel *sk)
{
   Cls *c = NULL;
   uint32_t declared = 0;
   char *save, *line, *tok, *arg;
   for (line = strtok_r(text, "\n", &save); line; line = strtok_r(NULL, "\n", &save)) {
      char *hash = strchr(line, '#');
      if (hash) *hash = 0;
      if (!(tok = strtok(line, " \t\r"))) continue;
      if (!c) {
         static const char *kinds[] = { NULL, "STRUCT", "ENUM", "UNION" };
         int kind;
         for (kind = 1; kind <= 3 && strcmp(tok, kinds[kind]) != 0; kind++) ;
         if (kind > 3 || !(arg = strtok(NULL, " \t\r"))) return -1;
         c = calloc(1, sizeof *c);
         c->rec.type = kind;
         c->rec.objName = strdup(arg);
         c->rec.align = 1;
         declared = (arg = strtok(NULL, " \t\r")) ? (uint32_t)strtoul(arg, NULL, 10) : 0;
         c->rec.typeID = (arg = strtok(NULL, " \t\r")) ? atoi(arg) : 0;
         continue;
      }
      if (strncmp(tok, "END", 3) == 0) {
         if ((c->rec.type == C_STRUCT && strcmp(tok, "ENDSTRUCT") != 0)
             || (c->rec.type == C_UNION && strcmp(tok, "ENDUNION") != 0)
             || (c->rec.type == C_ENUM && strcmp(tok, "ENDENUM") != 0)) break;
         if (c->rec.type == C_ENUM) {
            uint32_t i;
            c->rec.objSize = declared ? declared : 4;
            c->rec.align = (int32_t)(c->rec.objSize >= 8 ? 8 : c->rec.objSize);
            for (i = 0; i < c->rec.numFields; i++) c->rec.field[i].len = c->rec.objSize;
         }
         else {
            c->rec.objSize = (c->rec.objSize + (uint32_t)c->rec.align - 1) / (uint32_t)c->rec.align * (uint32_t)c->rec.align;
            if (declared && declared < c->rec.objSize) break;
            if (declared) c->rec.objSize = declared;
         }
         addCls(sk, c);
         c = NULL;
      }
      else if (c->rec.type == C_ENUM) {
         SKFieldRec *f;
         if (fieldIndex(c, tok) >= 0) break;
         c->rec.field = realloc(c->rec.field, (c->rec.numFields + 1) * sizeof *c->rec.field);
         f = &c->rec.field[c->rec.numFields++];
         memset(f, 0, sizeof *f);
         f->fieldName = strdup(tok);
         f->fieldType = strdup("INT");
         f->pType = 1;
         f->numElems = 1;
      }
      else if (strcmp(tok, "KEY") == 0) {
         if (addKey(c, strtok(NULL, "\r")) != 0) break;
      }
      else if (!(arg = strtok(NULL, " \t\r")) || addField(c, sk, tok, arg) != 0) break;
   }
   if (c) {
      freeCls(c);
      return -1;
   }
   return 0;
}

static char *readFile(const char *path)
{
   FILE *f = fopen(path, "rb");
   char *text;
   long n;
   if (!f) return NULL;
   fseek(f, 0, SEEK_END);
   n = ftell(f);
   rewind(f);
   text = calloc(1, (size_t)n + 1);
   if (fread(text, 1, (size_t)n, f) != (size_t)n) {
      free(text);
      text = NULL;
   }
   fclose(f);
   return text;
}

void *FTParseD(const char *source, int sourceMemory, void *filterProc, void *skOrg, void *parseError)
{
   Skel *sk = calloc(1, sizeof *sk);
   char *text = sourceMemory ? strdup(source) : readFile(source);
   if (!text || parseText(text, sk) != 0) {
      freeSkel(sk);
      free(sk);
      sk = NULL;
   }
   free(text);
   return sk;
}

int FTExtendClass(void *skel)
{
   Skel *sk = skel;
   uint32_t i;
   if (!sk) return E_INVALID_ARGUMENT;
   pthread_mutex_lock(&mx);
   for (i = 0; i < sk->n; i++) addCls(&gidpSkel, sk->cls[i]);
   pthread_mutex_unlock(&mx);
   free(sk->cls);
   free(sk);
   return E_OK;
}

int FTExtendClassByLibrary(const char *path, const char *libraryName, void *libraryVersion)
{
   char file[1024];
   char *text;
   Skel sk = { NULL, 0 };
   uint32_t i;
   int r = E_OK;
   snprintf(file, sizeof file, "%s%s%s", path ? path : "", path && *path ? "/" : "", libraryName ? libraryName : "");
   if (!(text = readFile(file))) return E_INVALID_ARGUMENT;
   pthread_mutex_lock(&mx);
   if (parseText(text, &sk) != 0) {
      freeSkel(&sk);
      r = E_GENERIC;
   }
   for (i = 0; i < sk.n; i++) addCls(&moduleSkel, sk.cls[i]);
   pthread_mutex_unlock(&mx);
   free(sk.cls);
   free(text);
   return r;
}

void *FTGetModuleSkel(void) { return &moduleSkel; }
void *FTGetGIDPSkel(void) { return &gidpSkel; }

void *FTFindObj(void *sk, const char *name, int32_t typeID)
{
   Cls *c;
   pthread_mutex_lock(&mx);
   c = findIn(sk, name, typeID);
   pthread_mutex_unlock(&mx);
   return c ? &c->rec : NULL;
}

static Key *findKey(Cls *c, uint32_t keyID)
{
   uint32_t i;
   for (i = 0; i < c->rec.numKeys; i++)
      if (c->keys[i].keyID == keyID) return &c->keys[i];
   return NULL;
}

/* Bytes of the first numFields fields of key k of entity into out; their length, or -1. */
static int keyBytes(Cls *c, Key *k, uint32_t numFields, const uint8_t *entity, uint8_t *out, int size)
{
   uint32_t i;
   int len = 0;
   for (i = 0; i < numFields; i++) {
      SKFieldRec *f = &c->rec.field[k->fieldIdx[i]];
      if (len + (int)f->len > size) return -1;
      memcpy(out + len, entity + f->offset, f->len);
      len += (int)f->len;
   }
   return len;
}

int FTMakeKeyValue(int32_t classID, const void *entity, int32_t keyID, int32_t numFields, KeyValue *kv)
{
   Cls *c;
   Key *k;
   int r = E_INVALID_ARGUMENT;
   pthread_mutex_lock(&mx);
   if (!(c = findClass((uint32_t)classID)))
      r = E_INVALID_CLASS_ID;
   else if ((k = findKey(c, (uint32_t)keyID)) && numFields >= 1 && (uint32_t)numFields <= k->numFields
            && (kv->len = keyBytes(c, k, (uint32_t)numFields, entity, kv->buffer, sizeof kv->buffer)) >= 0)
      r = E_OK;
   pthread_mutex_unlock(&mx);
   return r;
}

/* ---- masks and contexts ---- */
typedef struct { Cls *cls; uint8_t *on; } Mask;

void *FTCreateMask(uint32_t classID)
{
   Mask *m = NULL;
   Cls *c;
   pthread_mutex_lock(&mx);
   if ((c = findClass(classID))) {
      m = calloc(1, sizeof *m);
      m->cls = c;
      m->on = calloc(c->rec.numFields + 1, 1);
   }
   pthread_mutex_unlock(&mx);
   return m;
}

int FTAddFieldToMask(void *mask, const char *field)
{
   Mask *m = mask;
   int32_t i;
   if (!m) return E_INVALID_ARGUMENT;
   if ((i = fieldIndex(m->cls, field ? field : "")) < 0) return E_NO_SUCH_FIELD;
   m->on[i] = 1;
   return E_OK;
}

void FTDestroyMask(void *mask)
{
   Mask *m = mask;
   if (m) free(m->on);
   free(m);
}

void *FTCreateContext(void) { return calloc(1, sizeof(Ctx)); }

int FTSetContextAttribute(void *context, int attribute, const char *value)
{
   static const int attrs[] = { 1, 2, 3, 4, 5, 111, 112, 121, 122, 131, 132 };
   Ctx *ctx = context;
   char *end;
   int i;
   for (i = 0; i < 11 && attrs[i] != attribute; i++) ;
   if (!ctx || i == 11) return E_INVALID_CONFIGURATION_KEY;
   if (!value) value = "";
   if ((attribute == 5 || (attribute > 100 && attribute % 10 == 2)) && (strtol(value, &end, 10), *value == 0 || *end != 0))
      return E_INVALID_ARGUMENT;
   snprintf(ctx->attr[i], sizeof ctx->attr[i], "%s", value);
   return E_OK;
}

void FTDestroyContext(void *context) { free(context); }

/* ---- the marketplace (in-process) ---- */
static void dropMarket(int32_t conv) { }
static void dropStores(void) { }
