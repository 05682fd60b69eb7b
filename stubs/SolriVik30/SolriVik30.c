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
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/select.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

/* Error codes of src/ErrorCodes.cs */
enum { E_OK = 0, E_INVALID_IP_ADDRESS = -5, E_INVALID_IP_PORT = -6, E_INVALID_USER_TYPE = -9,
       E_INVALID_USER_NAME = -10, E_INVALID_PASSWORD = -11, E_INVALID_CONV_ID = -15, E_GENERIC = -16, E_INVALID_CLASS_ID = -18, E_NO_SUBSCRIBED_CLASS = -20,
       E_INVALID_CONFIGURATION_KEY = -21, E_INVALID_ARGUMENT = -24, E_INVALID_MASK = -26, E_INVALID_FILTER = -29,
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
   uint64_t u[16]; /* the callback's structures */
} Item;
static Item *queueHead, *queueTail;

static Conv *findConv(int32_t id)
{
   Conv *c;
   for (c = convs; c && c->id != id; c = c->next) ;
   return c;
}

/* Locks mx if conversation id exists; else leaves it unlocked and returns 0. */
static int lockConv(int32_t id)
{
   pthread_mutex_lock(&mx);
   if (findConv(id)) return 1;
   pthread_mutex_unlock(&mx);
   return 0;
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

/* Pipes of dropped conversations: closed by the next FTRun, since closing wakes a select on them. */
static int *doomed, nDoomed;

static void dropConv(Conv *c)
{
   Conv **p;
   for (p = &convs; *p != c; p = &(*p)->next) ;
   *p = c->next;
   doomed = realloc(doomed, (size_t)(nDoomed + 2) * sizeof *doomed);
   doomed[nDoomed++] = c->pipe[0];
   doomed[nDoomed++] = c->pipe[1];
   free(c);
}

static void closeDoomed(void)
{
   while (nDoomed > 0) close(doomed[--nDoomed]);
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
   closeDoomed();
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
   closeDoomed();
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
enum { ACT_ADD, ACT_DEL, ACT_RWT, ACT_KIL };          /* EntityAction */
enum { TS_OK, TS_NO, TS_INVALID_TID = 3 };            /* TransactionStatus */
enum { NAM_COMMITTED = 1, NAM_ABORTED = 2 };          /* TransactionNamStatus */
enum { QT_SET = 1, QT_PAST = 6, QT_ON_TIME = 7 };     /* QueryType */
enum { EV_INSTANCE, EV_BROKEN, EV_IDLE };             /* FT.FTEventTypeEnum */
enum { REASON_KEY_EXISTS = 1, REASON_KEY_MISSING = 2 };
#define KEY_MAX 4096

/* callback structures of FT.cs */
typedef struct { char *userName; uint32_t bs, cs, cid, systemDate, systemTime, rev[3], reqID, ftID, environment; } OpenRes;
typedef struct { uint32_t classID, keyID; int32_t classAction; TransID tid; int32_t status; uint32_t marketError, namError, localError; } TransState;
typedef struct { int32_t status, reason; uint32_t classID, keyID; int32_t action; TransID tid; TimeStamp ts; int32_t resultClassID; void *resultObject; } SendRes;
typedef struct { int32_t result, reason; uint32_t classID, keyID; int32_t action; TimeStamp ts; uint32_t resClassID; void *resEntity; } QTSRes;
typedef struct { uint32_t classID; int32_t subscribeStatus, resetClass; uint32_t classVersion; int32_t flow, queryType, subscriptionID; } SubRes;
typedef struct { int32_t action; uint32_t classID; int32_t keyID; TimeStamp ts; void *obj; uint32_t len; int32_t subscriptionID, isMasked; } NotifyRes;
typedef struct { uint32_t queryKey; int32_t result, canCompute; uint32_t rowNumber, ttl; int32_t rsf; } QCreateRes;
typedef struct { uint32_t queryKey, rowNumber; int32_t classID; void *entity; uint32_t classVersion; TimeStamp ts; int32_t del; void *info; int32_t infoSize, eoq; } QNotify;

static void deliverOpen(Item *it) { ((void (*)(int32_t, int32_t, OpenRes *))it->proc)(it->conv, it->a, (OpenRes *)it->u); }
static void deliverBroken(Item *it) { ((void (*)(int32_t, int32_t))it->proc)(it->conv, it->a); }
static void deliverMonitor(Item *it) { ((void (*)(int32_t, TransState *))it->proc)(it->conv, (TransState *)it->u); }
static void deliverSend(Item *it) { ((void (*)(int32_t, uint32_t, SendRes *))it->proc)(it->conv, it->reqID, (SendRes *)it->u); }
static void deliverStatus(Item *it) { ((void (*)(int32_t, uint32_t, TransID *, QTSRes *))it->proc)(it->conv, it->reqID, (TransID *)it->u, (QTSRes *)(it->u + 3)); }
static void deliverSubscribe(Item *it) { ((void (*)(int32_t, uint32_t, int32_t, SubRes *))it->proc)(it->conv, it->reqID, it->a, (SubRes *)it->u); }
static void deliverNotify(Item *it) { ((void (*)(int32_t, uint32_t, int32_t, NotifyRes *))it->proc)(it->conv, it->reqID, it->a, (NotifyRes *)it->u); }
static void deliverResult(Item *it) { ((void (*)(int32_t, uint32_t, uint32_t, int32_t))it->proc)(it->conv, it->reqID, (uint32_t)it->a, it->b); }
static void deliverQueryCreate(Item *it) { ((void (*)(int32_t, uint32_t, QCreateRes *))it->proc)(it->conv, it->reqID, (QCreateRes *)it->u); }
static void deliverQueryRow(Item *it) { ((void (*)(int32_t, QNotify *))it->proc)(it->conv, (QNotify *)it->u); }

typedef struct { uint8_t *data; TimeStamp ts; } Row;
typedef struct Store { struct Store *next; Cls *cls; Row *rows; uint32_t n; } Store;
typedef struct Logged { struct Logged *next; TransID tid; int32_t status, reason, action; uint32_t classID, keyID; TimeStamp ts; uint8_t key[KEY_MAX]; int klen; } Logged;
typedef struct Filt { struct Filt *next; int32_t id, conv; Cls *cls; char *def; } Filt;
typedef struct Sub { struct Sub *next; int32_t id, conv, queryType, filterID; Cls *cls; uint32_t keyID, reqID; uint8_t kv[256]; int32_t kvLen; uint8_t *mask; void *resProc, *notifyProc; } Sub;
typedef struct Query { struct Query *next; uint32_t key; int32_t conv; Cls *cls; Row *rows; uint32_t n; void *notifyProc; } Query;
static Store *stores;
static Logged *logged;
static Filt *filters;
static Sub *subs;
static Query *queries;
static int32_t lastSubID, lastFilterID;
static uint32_t lastQueryKey, stampCounter;
static const uint32_t marketRevision[3] = { 3, 0, 0 };

static TimeStamp newStamp(void)
{
   TimeStamp t = { { (uint32_t)time(NULL), ++stampCounter } };
   return t;
}

static uint8_t *copyOf(const void *data, size_t len)
{
   uint8_t *p = malloc(len ? len : 1);
   memcpy(p, data, len);
   return p;
}

/* The key keyID of entity e (the whole entity for a class without KEY): its length, or -1. */
static int keyOf(Cls *c, uint32_t keyID, const uint8_t *e, uint8_t *out)
{
   Key *k;
   if (c->rec.numKeys == 0) {
      if (c->rec.objSize > KEY_MAX) return -1;
      memcpy(out, e, c->rec.objSize);
      return (int)c->rec.objSize;
   }
   return (k = findKey(c, keyID)) ? keyBytes(c, k, k->numFields, e, out, KEY_MAX) : -1;
}

static Store *storeOf(Cls *c)
{
   Store *s;
   for (s = stores; s && s->cls != c; s = s->next) ;
   if (!s) {
      s = calloc(1, sizeof *s);
      s->cls = c;
      s->next = stores;
      stores = s;
   }
   return s;
}

static int32_t findRow(Store *s, uint32_t keyID, const uint8_t *key, int klen)
{
   uint8_t other[KEY_MAX];
   uint32_t i;
   for (i = 0; i < s->n; i++)
      if (keyOf(s->cls, keyID, s->rows[i].data, other) == klen && memcmp(other, key, (size_t)klen) == 0) return (int32_t)i;
   return -1;
}

static int64_t readInt(const uint8_t *p, uint32_t size, int isSigned)
{
   int8_t i8; int16_t i16; int32_t i32; int64_t i64;
   switch (size) {
   case 1: memcpy(&i8, p, 1); return isSigned ? i8 : (uint8_t)i8;
   case 2: memcpy(&i16, p, 2); return isSigned ? i16 : (uint16_t)i16;
   case 4: memcpy(&i32, p, 4); return isSigned ? (int64_t)i32 : (int64_t)(uint32_t)i32;
   default: memcpy(&i64, p, 8); return i64;
   }
}

/* The field a filter may name: integer, enum or STRING; NULL otherwise. */
static SKFieldRec *filterField(Cls *c, const char *name, size_t len)
{
   uint32_t i;
   for (i = 0; i < c->rec.numFields; i++) {
      SKFieldRec *f = &c->rec.field[i];
      Cls *d = f->derived ? findIn(&moduleSkel, f->fieldType, 0) : NULL;
      if (strlen(f->fieldName) != len || strncmp(f->fieldName, name, len) != 0) continue;
      if (f->pType == T_STRING || (f->numElems == 1 && (d ? d->rec.type == C_ENUM
          : (f->pType >= 1 && f->pType <= 6) || (f->pType >= 9 && f->pType <= 11) || f->pType == 18)))
         return f;
   }
   return NULL;
}

/* The field as a filter sees it: decimal, enumerator name or text. */
static void render(SKFieldRec *f, const uint8_t *e, char *out, size_t size)
{
   const uint8_t *p = e + f->offset;
   int64_t v;
   Cls *d;
   if (f->pType == T_STRING) {
      snprintf(out, size, "%.*s", (int)strnlen((const char *)p, f->len), (const char *)p);
      return;
   }
   d = f->derived ? findIn(&moduleSkel, f->fieldType, 0) : NULL;
   v = readInt(p, f->len, !d && (f->pType == 1 || f->pType == 3 || f->pType == 5 || f->pType == 10));
   if (d && v >= 0 && v < d->rec.numFields) snprintf(out, size, "%s", d->rec.field[v].fieldName);
   else snprintf(out, size, "%lld", (long long)v);
}

/* Checks <field>=<value>[&<field>=<value>...] and, with e, whether e matches it; 0 when it does. */
static int filterCheck(Cls *c, const char *def, const uint8_t *e)
{
   char text[KEY_MAX];
   while (*def) {
      const char *eq = strchr(def, '='), *amp;
      size_t vlen;
      SKFieldRec *f;
      if (!eq || !(f = filterField(c, def, (size_t)(eq - def)))) return -1;
      amp = strchr(eq + 1, '&');
      vlen = amp ? (size_t)(amp - eq - 1) : strlen(eq + 1);
      if (e) {
         render(f, e, text, sizeof text);
         if (strlen(text) != vlen || strncmp(text, eq + 1, vlen) != 0) return 1;
      }
      if (!amp) break;
      def = amp + 1;
      if (!*def) return -1;
   }
   return 0;
}

static Filt *findFilter(int32_t conv, int32_t id)
{
   Filt *f;
   for (f = filters; f && (f->id != id || f->conv != conv); f = f->next) ;
   return f;
}

static int passes(Sub *s, const uint8_t *e)
{
   Filt *f = s->filterID ? findFilter(s->conv, s->filterID) : NULL;
   uint8_t key[KEY_MAX];
   if (f && filterCheck(s->cls, f->def, e) != 0) return 0;
   return s->queryType != QT_SET || (keyOf(s->cls, s->keyID, e, key) >= s->kvLen && memcmp(key, s->kv, (size_t)s->kvLen) == 0);
}

/* Queues a classInstance notification of e (none when NULL) for s, masked as s asks. */
static void queueNotify(Sub *s, int32_t action, uint32_t keyID, const uint8_t *e, TimeStamp ts)
{
   Item *it = enqueue(s->conv, deliverNotify, s->notifyProc);
   NotifyRes *r = (NotifyRes *)it->u;
   uint32_t i;
   it->reqID = s->reqID;
   it->a = EV_INSTANCE;
   r->action = action;
   r->classID = (uint32_t)s->cls->rec.typeID;
   r->keyID = (int32_t)keyID;
   r->ts = ts;
   r->subscriptionID = s->id;
   r->isMasked = s->mask != NULL;
   if (!e) return;
   it->buf = r->obj = copyOf(e, s->cls->rec.objSize);
   r->len = s->cls->rec.objSize;
   for (i = 0; s->mask && i < s->cls->rec.numFields; i++)
      if (!s->mask[i]) memset((uint8_t *)it->buf + s->cls->rec.field[i].offset, 0, s->cls->rec.field[i].len);
}

static void queueIdle(Sub *s)
{
   Item *it = enqueue(s->conv, deliverNotify, s->notifyProc);
   NotifyRes *r = (NotifyRes *)it->u;
   it->reqID = s->reqID;
   it->a = EV_IDLE;
   r->classID = (uint32_t)s->cls->rec.typeID;
   r->subscriptionID = s->id;
}

static void freeQuery(Query *q)
{
   uint32_t i;
   for (i = 0; i < q->n; i++) free(q->rows[i].data);
   free(q->rows);
   free(q);
}

/* Drops the subscriptions, filters and queries of conversation conv. */
static void dropMarket(int32_t conv)
{
   Sub **s = &subs, *sd;
   Filt **f = &filters, *fd;
   Query **q = &queries, *qd;
   while (*s) if ((*s)->conv == conv) { sd = *s; *s = sd->next; free(sd->mask); free(sd); } else s = &(*s)->next;
   while (*f) if ((*f)->conv == conv) { fd = *f; *f = fd->next; free(fd->def); free(fd); } else f = &(*f)->next;
   while (*q) if ((*q)->conv == conv) { qd = *q; *q = qd->next; freeQuery(qd); } else q = &(*q)->next;
}

static void dropStores(void)
{
   Store *s;
   Logged *l;
   uint32_t i;
   while ((s = stores)) {
      stores = s->next;
      for (i = 0; i < s->n; i++) free(s->rows[i].data);
      free(s->rows);
      free(s);
   }
   while ((l = logged)) {
      logged = l->next;
      free(l);
   }
}

/* ---- conversations ---- */
int FTOpenConversationExt(const char *ipAddress, uint16_t ipPort, int32_t userType, uint32_t clientID,
   const char *userName, const char *password, const uint32_t *applRevision, uint32_t applSignature,
   void *openResProc, void *brokenProc, uint32_t reqID, const char *service, void *context)
{
   unsigned char addr[16];
   Conv *c;
   Item *it;
   OpenRes *r;
   time_t now = time(NULL);
   struct tm tm;
   int32_t id;
   if (!ipAddress || (inet_pton(AF_INET, ipAddress, addr) != 1 && inet_pton(AF_INET6, ipAddress, addr) != 1))
      return E_INVALID_IP_ADDRESS;
   if (ipPort == 0) return E_INVALID_IP_PORT;
   if (userType < 1 || userType > 6) return E_INVALID_USER_TYPE;
   c = calloc(1, sizeof *c);
   if (pipe(c->pipe) != 0) {
      free(c);
      return E_GENERIC;
   }
   fcntl(c->pipe[0], F_SETFL, O_NONBLOCK);
   fcntl(c->pipe[1], F_SETFL, O_NONBLOCK);
   pthread_mutex_lock(&mx);
   id = c->id = ++lastConvID;
   c->clientID = clientID;
   c->brokenProc = brokenProc;
   if (context) c->ctx = *(Ctx *)context;
   c->next = convs;
   convs = c;
   it = enqueue(id, deliverOpen, openResProc);
   it->a = !userName || !*userName ? E_INVALID_USER_NAME : !password || !*password ? E_INVALID_PASSWORD : E_OK;
   c->refused = it->a != E_OK;
   r = (OpenRes *)it->u;
   if (!c->refused) {
      localtime_r(&now, &tm);
      it->buf = r->userName = strdup(userName);
      r->bs = 1;
      r->cs = r->ftID = (uint32_t)id;
      r->cid = clientID;
      r->systemDate = (uint32_t)((tm.tm_year + 1900) * 10000 + (tm.tm_mon + 1) * 100 + tm.tm_mday);
      r->systemTime = (uint32_t)(tm.tm_hour * 10000 + tm.tm_min * 100 + tm.tm_sec);
      memcpy(r->rev, marketRevision, sizeof r->rev);
      r->reqID = reqID;
   }
   pthread_mutex_unlock(&mx);
   return id;
}

int FTCloseConversation(int32_t conversationID)
{
   Conv *c;
   void *brokenProc;
   pthread_mutex_lock(&mx);
   if (!(c = findConv(conversationID)) || c->refused) {
      pthread_mutex_unlock(&mx);
      return E_INVALID_CONV_ID;
   }
   dropMarket(conversationID);
   brokenProc = c->brokenProc;
   dropConv(c); /* first: a closed conversation has no pipe to wake, the caller's FTRun tells it */
   enqueue(conversationID, deliverBroken, brokenProc)->a = 1; /* closed */
   pthread_mutex_unlock(&mx);
   return E_OK;
}

int FTStartTransactionMonitoring(int32_t conversationID, void *monitorProc)
{
   Conv *c;
   pthread_mutex_lock(&mx);
   if ((c = findConv(conversationID))) {
      c->monitoring = 1;
      c->monitorProc = monitorProc;
   }
   pthread_mutex_unlock(&mx);
   return c ? E_OK : E_INVALID_CONV_ID;
}

/* ---- transactions ---- */
int FTMakeTransactionIDExt(int32_t conversationID, uint32_t classID, TransID *tid)
{
   Conv *c;
   pthread_mutex_lock(&mx);
   if ((c = findConv(conversationID))) {
      tid->bs = 1;
      tid->cs = (uint32_t)conversationID;
      tid->cid = c->clientID;
      tid->ts = newStamp();
   }
   pthread_mutex_unlock(&mx);
   return c ? E_OK : E_INVALID_CONV_ID;
}

int FTDTIsClassID_xSOLRIVIK(int64_t classID)
{
   int r;
   pthread_mutex_lock(&mx);
   r = classID > 0 && classID <= INT32_MAX && findIn(&gidpSkel, NULL, (int32_t)classID) != NULL;
   pthread_mutex_unlock(&mx);
   return r;
}

/* Applies a checked transaction to the class store, logs it and queues its callbacks. */
static void apply(int32_t conv, TransID *tid, int32_t action, Cls *cls, uint32_t keyID, const uint8_t *e,
                  const uint8_t *key, int klen, void *proc, int32_t resRequired, Mask *mask, uint32_t reqID)
{
   Store *s = storeOf(cls);
   int32_t row = findRow(s, keyID, key, klen);
   uint8_t *removed = NULL;
   const uint8_t *after;
   TimeStamp ts = newStamp();
   int32_t reason = action == ACT_ADD ? (row >= 0 ? REASON_KEY_EXISTS : 0) : (row < 0 ? REASON_KEY_MISSING : 0);
   Logged *l = calloc(1, sizeof *l);
   Item *it;
   SendRes *r;
   Sub *sub;
   Conv *c;
   uint32_t i;
   if (!reason && action == ACT_ADD) {
      s->rows = realloc(s->rows, (s->n + 1) * sizeof *s->rows);
      row = (int32_t)s->n++;
      s->rows[row].data = copyOf(e, cls->rec.objSize);
   }
   else if (!reason && action == ACT_RWT) {
      for (i = 0; i < cls->rec.numFields; i++)
         if (!mask || mask->on[i])
            memcpy(s->rows[row].data + cls->rec.field[i].offset, e + cls->rec.field[i].offset, cls->rec.field[i].len);
   }
   else if (!reason) {
      removed = s->rows[row].data;
      s->rows[row] = s->rows[--s->n];
      row = -1;
   }
   if (row >= 0 && !reason) s->rows[row].ts = ts;
   after = removed ? removed : row >= 0 ? s->rows[row].data : NULL;

   l->tid = *tid;
   l->status = reason ? TS_NO : TS_OK;
   l->reason = reason;
   l->action = action;
   l->classID = (uint32_t)cls->rec.typeID;
   l->keyID = keyID;
   l->ts = ts;
   memcpy(l->key, key, (size_t)klen);
   l->klen = klen;
   l->next = logged;
   logged = l;

   it = enqueue(conv, deliverSend, proc);
   it->reqID = reqID;
   r = (SendRes *)it->u;
   r->status = l->status;
   r->reason = reason;
   r->classID = l->classID;
   r->keyID = keyID;
   r->action = action;
   r->tid = *tid;
   r->ts = ts;
   if (resRequired && after) {
      r->resultClassID = cls->rec.typeID;
      it->buf = r->resultObject = copyOf(after, cls->rec.objSize);
   }
   for (sub = subs; sub && !reason; sub = sub->next)
      if (sub->cls == cls && sub->queryType != QT_PAST && passes(sub, after)) queueNotify(sub, action, keyID, after, ts);
   for (c = convs; c; c = c->next)
      if (c->monitoring && c->id != conv) {
         TransState *m;
         it = enqueue(c->id, deliverMonitor, c->monitorProc);
         m = (TransState *)it->u;
         m->classID = l->classID;
         m->keyID = keyID;
         m->classAction = action;
         m->tid = *tid;
         m->status = reason ? NAM_ABORTED : NAM_COMMITTED;
         m->marketError = (uint32_t)reason;
      }
   free(removed);
}

int FTSendTransactionExt(int32_t conversationID, TransID *tid, int32_t action, uint32_t classID, uint32_t keyID,
   const uint8_t *marketObject, void *resProc, int32_t resClassRequired, void *marketObjectMask, uint32_t reqID)
{
   uint8_t key[KEY_MAX];
   Mask *mask = marketObjectMask;
   Cls *cls;
   int r = E_OK, klen = -1;
   pthread_mutex_lock(&mx);
   if (!findConv(conversationID))
      r = E_INVALID_CONV_ID;
   else if (!(cls = findClass(classID)))
      r = E_INVALID_CLASS_ID;
   else if (mask && mask->cls != cls)
      r = E_INVALID_MASK;
   else if (!tid || !marketObject || action < ACT_ADD || action > ACT_KIL || (klen = keyOf(cls, keyID, marketObject, key)) < 0)
      r = E_INVALID_ARGUMENT;
   else
      apply(conversationID, tid, action, cls, keyID, marketObject, key, klen, resProc, resClassRequired, mask, reqID);
   pthread_mutex_unlock(&mx);
   return r;
}

int FTQueryTransactionStatus(int32_t conversationID, uint32_t reqID, TransID *tid, void *resProc, int32_t resClassRequired)
{
   Logged *l;
   Item *it;
   QTSRes *r;
   Cls *cls;
   Store *s;
   int32_t row;
   pthread_mutex_lock(&mx);
   if (!findConv(conversationID) || !tid) {
      pthread_mutex_unlock(&mx);
      return !tid ? E_INVALID_ARGUMENT : E_INVALID_CONV_ID;
   }
   for (l = logged; l && memcmp(&l->tid, tid, sizeof *tid) != 0; l = l->next) ;
   it = enqueue(conversationID, deliverStatus, resProc);
   it->reqID = reqID;
   memcpy(it->u, tid, sizeof *tid);
   r = (QTSRes *)(it->u + 3);
   r->result = l ? l->status : TS_INVALID_TID;
   if (l) {
      r->reason = l->reason;
      r->classID = l->classID;
      r->keyID = l->keyID;
      r->action = l->action;
      r->ts = l->ts;
      cls = findClass(l->classID);
      s = storeOf(cls);
      if (resClassRequired && (row = findRow(s, l->keyID, l->key, l->klen)) >= 0) {
         r->resClassID = l->classID;
         it->buf = r->resEntity = copyOf(s->rows[row].data, cls->rec.objSize);
      }
   }
   pthread_mutex_unlock(&mx);
   return E_OK;
}

/* ---- subscriptions ---- */
int FTStartSubscribeClassExt(int32_t conversationID, int32_t comunicationMode, int32_t subscribeFlow, uint32_t classID,
   uint32_t classVersion, TimeStamp *classTimeStamp, int32_t queryType, uint32_t keyID, KeyValue *keyValue1,
   KeyValue *keyValue2, void *subscribeResProc, void *notifyResProc, uint32_t reqID, uint32_t filterID, void *subscrMask)
{
   Mask *mask = subscrMask;
   Filt *f = NULL;
   Cls *cls = NULL;
   Sub *s;
   Item *it;
   SubRes *r;
   Store *store;
   uint32_t i;
   int res = E_OK;
   pthread_mutex_lock(&mx);
   if (!findConv(conversationID))
      res = E_INVALID_CONV_ID;
   else if (!(cls = findClass(classID)))
      res = E_INVALID_CLASS_ID;
   else if (filterID && (!(f = findFilter(conversationID, (int32_t)filterID)) || f->cls != cls))
      res = E_INVALID_FILTER;
   else if (mask && mask->cls != cls)
      res = E_INVALID_MASK;
   else if (queryType == QT_SET && (!keyValue1 || keyValue1->len < 0 || keyValue1->len > 256 || (cls->rec.numKeys && !findKey(cls, keyID))))
      res = E_INVALID_ARGUMENT;
   if (res != E_OK) {
      pthread_mutex_unlock(&mx);
      return res;
   }
   s = calloc(1, sizeof *s);
   s->id = ++lastSubID;
   s->conv = conversationID;
   s->queryType = queryType;
   s->filterID = (int32_t)filterID;
   s->cls = cls;
   s->keyID = keyID;
   s->reqID = reqID;
   if (queryType == QT_SET) {
      s->kvLen = keyValue1->len;
      memcpy(s->kv, keyValue1->buffer, (size_t)s->kvLen);
   }
   if (mask) s->mask = copyOf(mask->on, cls->rec.numFields + 1);
   s->resProc = subscribeResProc;
   s->notifyProc = notifyResProc;
   s->next = subs;
   subs = s;

   it = enqueue(conversationID, deliverSubscribe, subscribeResProc);
   it->reqID = reqID;
   r = (SubRes *)it->u;
   r->classID = classID;
   r->classVersion = 1;
   r->flow = subscribeFlow;
   r->queryType = queryType;
   r->subscriptionID = s->id;
   store = storeOf(cls);
   for (i = 0; queryType != QT_ON_TIME && i < store->n; i++)
      if (passes(s, store->rows[i].data)) queueNotify(s, ACT_ADD, keyID, store->rows[i].data, store->rows[i].ts);
   queueIdle(s);
   pthread_mutex_unlock(&mx);
   return E_OK;
}

static Sub *findSub(int32_t conv, int32_t id)
{
   Sub *s;
   for (s = subs; s && (s->id != id || s->conv != conv); s = s->next) ;
   return s;
}

int FTStopSubscribeClass(int32_t conversationID, uint32_t classID, int32_t subscriptionID)
{
   Sub *s, **p;
   Item *it;
   SubRes *r;
   pthread_mutex_lock(&mx);
   if (!(s = findSub(conversationID, subscriptionID))) {
      pthread_mutex_unlock(&mx);
      return E_NO_SUBSCRIBED_CLASS;
   }
   it = enqueue(conversationID, deliverSubscribe, s->resProc);
   it->reqID = s->reqID;
   r = (SubRes *)it->u;
   r->classID = (uint32_t)s->cls->rec.typeID;
   r->subscribeStatus = 1; /* stop */
   r->queryType = s->queryType;
   r->subscriptionID = s->id;
   for (p = &subs; *p != s; p = &(*p)->next) ;
   *p = s->next;
   free(s->mask);
   free(s);
   pthread_mutex_unlock(&mx);
   return E_OK;
}

int FTRefreshEntity(int32_t conversationID, uint32_t classID, int32_t subscriptionID, const uint8_t *entity, uint32_t keyID)
{
   uint8_t key[KEY_MAX];
   TimeStamp none = { { 0, 0 } };
   Store *store;
   Sub *s;
   int32_t row;
   int klen, r = E_OK;
   pthread_mutex_lock(&mx);
   if (!(s = findSub(conversationID, subscriptionID)))
      r = E_NO_SUBSCRIBED_CLASS;
   else if (!entity || (klen = keyOf(s->cls, keyID, entity, key)) < 0)
      r = E_INVALID_ARGUMENT;
   else {
      store = storeOf(s->cls);
      row = findRow(store, keyID, key, klen);
      queueNotify(s, ACT_ADD, keyID, row >= 0 ? store->rows[row].data : NULL, row >= 0 ? store->rows[row].ts : none);
   }
   pthread_mutex_unlock(&mx);
   return r;
}

/* ---- filters ---- */
static Item *queueResult(int32_t conv, void *proc, uint32_t reqID, int32_t id, int32_t result)
{
   Item *it = enqueue(conv, deliverResult, proc);
   it->reqID = reqID;
   it->a = id;
   it->b = result;
   return it;
}

int FTFilterCreate(int32_t conversationID, uint32_t reqID, uint32_t classID, uint32_t filterType,
   uint32_t filterDefinitionLen, const char *filterDefinition, void *filterCreateProc)
{
   char *def;
   Cls *cls;
   Filt *f;
   int32_t res;
   if (!lockConv(conversationID))
      return E_INVALID_CONV_ID;
   def = strndup(filterDefinition ? filterDefinition : "", filterDefinition ? filterDefinitionLen : 0);
   cls = findClass(classID);
   res = !cls ? 3 /* invalidClass */ : filterType != 0 ? 4 /* invalidFilterType */ : filterCheck(cls, def, NULL) ? 1 /* syntaxError */ : 0;
   if (res == 0) {
      f = calloc(1, sizeof *f);
      f->id = ++lastFilterID;
      f->conv = conversationID;
      f->cls = cls;
      f->def = def;
      f->next = filters;
      filters = f;
      queueResult(conversationID, filterCreateProc, reqID, f->id, res);
   }
   else {
      free(def);
      queueResult(conversationID, filterCreateProc, reqID, 0, res);
   }
   pthread_mutex_unlock(&mx);
   return E_OK;
}

int FTFilterSet(int32_t conversationID, uint32_t filterID, uint32_t reqID, uint32_t filterLen, const char *filterVal, void *filterSetProc)
{
   Filt *f;
   char *def;
   int32_t res;
   if (!lockConv(conversationID))
      return E_INVALID_CONV_ID;
   def = strndup(filterVal ? filterVal : "", filterVal ? filterLen : 0);
   f = findFilter(conversationID, (int32_t)filterID);
   res = !f ? 2 /* invalidFilterID */ : filterCheck(f->cls, def, NULL) ? 1 /* syntaxError */ : 0;
   if (res == 0) {
      free(f->def);
      f->def = def;
   }
   else free(def);
   queueResult(conversationID, filterSetProc, reqID, (int32_t)filterID, res);
   pthread_mutex_unlock(&mx);
   return E_OK;
}

int FTFilterDestroy(int32_t conversationID, uint32_t filterID, uint32_t reqID, void *filterDestroyProc)
{
   Filt *f, **p;
   if (!lockConv(conversationID))
      return E_INVALID_CONV_ID;
   if ((f = findFilter(conversationID, (int32_t)filterID))) {
      for (p = &filters; *p != f; p = &(*p)->next) ;
      *p = f->next;
      free(f->def);
      free(f);
   }
   queueResult(conversationID, filterDestroyProc, reqID, (int32_t)filterID, f ? 0 : 1 /* invalidFilterID */);
   pthread_mutex_unlock(&mx);
   return E_OK;
}

/* ---- queries ---- */
/* Whether e equals range in every field where range is not zero. */
static int inRange(Cls *c, const uint8_t *range, const uint8_t *e)
{
   uint32_t i, j;
   for (i = 0; range && i < c->rec.numFields; i++) {
      SKFieldRec *f = &c->rec.field[i];
      for (j = 0; j < f->len && range[f->offset + j] == 0; j++) ;
      if (j < f->len && memcmp(range + f->offset, e + f->offset, f->len) != 0) return 0;
   }
   return 1;
}

static Query *findQuery(int32_t conv, uint32_t key)
{
   Query *q;
   for (q = queries; q && (q->key != key || q->conv != conv); q = q->next) ;
   return q;
}

int FTQueryCreate(int32_t conversationID, uint32_t queryID, uint32_t reqID, uint32_t classID, const uint8_t *entity,
   void *queryCreateProc, void *queryNotifyProc)
{
   Cls *cls;
   Store *s;
   Query *q;
   Item *it;
   QCreateRes *r;
   uint32_t i;
   if (!lockConv(conversationID))
      return E_INVALID_CONV_ID;
   it = enqueue(conversationID, deliverQueryCreate, queryCreateProc);
   it->reqID = reqID;
   r = (QCreateRes *)it->u;
   if (!(cls = findClass(queryID)) || (entity && classID != queryID))
      r->result = 1; /* badParameters */
   else {
      q = calloc(1, sizeof *q);
      q->key = ++lastQueryKey;
      q->conv = conversationID;
      q->cls = cls;
      q->notifyProc = queryNotifyProc;
      s = storeOf(cls);
      q->rows = calloc(s->n + 1, sizeof *q->rows);
      for (i = 0; i < s->n; i++)
         if (inRange(cls, entity, s->rows[i].data)) {
            q->rows[q->n].data = copyOf(s->rows[i].data, cls->rec.objSize);
            q->rows[q->n++].ts = s->rows[i].ts;
         }
      q->next = queries;
      queries = q;
      r->queryKey = q->key;
      r->canCompute = 1;
      r->rowNumber = q->n;
   }
   pthread_mutex_unlock(&mx);
   return E_OK;
}

int FTQueryRows(int32_t conversationID, uint32_t queryKey, uint32_t reqID, uint32_t firstRow, uint32_t rowNumber, void *queryRowsProc)
{
   Query *q;
   int32_t res;
   uint32_t i, last;
   if (!lockConv(conversationID))
      return E_INVALID_CONV_ID;
   q = findQuery(conversationID, queryKey);
   res = !q ? 3 /* wrongQueryID */ : firstRow == 0 || firstRow > q->n ? 1 /* wrongFirstRow */ : rowNumber == 0 ? 2 /* wrongRowNumber */ : 0;
   queueResult(conversationID, queryRowsProc, reqID, (int32_t)queryKey, res);
   last = res ? 0 : (rowNumber > q->n - firstRow + 1 ? q->n : firstRow + rowNumber - 1);
   for (i = firstRow; res == 0 && i <= last; i++) {
      Item *it = enqueue(conversationID, deliverQueryRow, q->notifyProc);
      QNotify *n = (QNotify *)it->u;
      n->queryKey = q->key;
      n->rowNumber = i;
      n->classID = q->cls->rec.typeID;
      it->buf = n->entity = copyOf(q->rows[i - 1].data, q->cls->rec.objSize);
      n->classVersion = 1;
      n->ts = q->rows[i - 1].ts;
      n->eoq = i == last;
   }
   pthread_mutex_unlock(&mx);
   return E_OK;
}

int FTQueryDestroy(int32_t conversationID, uint32_t queryKey, uint32_t reqID, void *queryDestroyProc)
{
   Query *q, **p;
   if (!lockConv(conversationID))
      return E_INVALID_CONV_ID;
   if ((q = findQuery(conversationID, queryKey))) {
      for (p = &queries; *p != q; p = &(*p)->next) ;
      *p = q->next;
      freeQuery(q);
   }
   queueResult(conversationID, queryDestroyProc, reqID, (int32_t)queryKey, q ? 0 : 1 /* wrongQueryID */);
   pthread_mutex_unlock(&mx);
   return E_OK;
}
