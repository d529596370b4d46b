/* Stand-in for the Steam client behind the game's steam_api64.dll, for running the launcher's Steam code under Mono on
   Linux. The Windows stand-in's LoadLibraryEx (stubs/win32/ozlwin32.c) loads this library, libsteam_api64.so, from the
   folder of the steam_api64.dll it is asked for, i.e. the game folder. Built by the build (see build/OZL.props).

   It implements only the flat steam_api exports the launcher calls (SteamLauncherNative, SteamWorkshop.Fetch,
   LauncherWorkshopRebuild) as a client logged on as one user who owns app 108600, and it writes every structure in
   the Windows SDK layout (pack 8), which the launcher reads: CallbackMsg_t, SteamUGCDetails_t, SteamUGCQueryCompleted_t,
   DownloadItemResult_t, RemoteStorageSubscribePublishedFileResult_t, gameserveritem_t.

   Everything it serves comes from the folder named by OZL_STEAM_DIR:
     account.json            {"steamId": "7656119...", "persona": "name"}   the logged-on user
     subscriptions.txt       the subscribed item ids, one a line (SubscribeItem appends)
     items/<id>/item.json    {"title", "description", "tags": [..], "app": 108600, "result": 1, "created", "updated",
                              "preview", "url", "votesUp", "votesDown", "score", "children": [..], "manifest": "123"}
     items/<id>/content/     the item's files; DownloadItem copies them to <game>/../../workshop/content/108600/<id>
     servers.json            [{"name", "map", "description", "ip": "127.0.0.1", "port", "queryPort", "players",
                              "maxPlayers", "bots", "password", "secure", "version", "tags", "ping", "app"}]
     installed.txt           written by the stand-in: "<id> <manifest> <size> <time>" of each item it downloaded;
                             from it the stand-in writes <game>/../../workshop/appworkshop_108600.acf as Steam does.
   API calls complete at once; their results and the callbacks are queued for the manual-dispatch functions. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdio.h>
#include <stdbool.h>
#include <ctype.h>
#include <time.h>
#include <dlfcn.h>
#include <dirent.h>
#include <unistd.h>
#include <fcntl.h>
#include <sys/stat.h>

#define APP 108600u
#define EXPORT __attribute__((visibility("default")))

/* ---------------------------------------------------------------- a small JSON reader */

typedef struct J { char type; char *s; double n; struct J **v; char **k; int count; } J; /* type: s n b z a o */

static void skip(const char **p) { while (**p && isspace((unsigned char)**p)) (*p)++; }
static J *jnew(char type) { J *j = calloc(1, sizeof(J)); j->type = type; return j; }
static char *jstring(const char **p) {
    size_t cap = 64, n = 0; char *out = malloc(cap); (*p)++;
    while (**p && **p != '"') {
        char c = *(*p)++;
        if (c == '\\') {
            c = *(*p)++;
            if (c == 'n') c = '\n'; else if (c == 't') c = '\t'; else if (c == 'r') c = '\r'; else if (c == 'b') c = '\b'; else if (c == 'f') c = '\f';
            else if (c == 'u') {
                unsigned u = 0; for (int i = 0; i < 4 && **p; i++) { char h = *(*p)++; u = u * 16 + (isdigit((unsigned char)h) ? h - '0' : (tolower(h) - 'a' + 10)); }
                if (u >= 0xD800 && u < 0xDC00 && (*p)[0] == '\\' && (*p)[1] == 'u') {
                    unsigned l = 0; *p += 2; for (int i = 0; i < 4 && **p; i++) { char h = *(*p)++; l = l * 16 + (isdigit((unsigned char)h) ? h - '0' : (tolower(h) - 'a' + 10)); }
                    u = 0x10000 + ((u - 0xD800) << 10) + (l - 0xDC00);
                }
                char b[4]; int m = u < 0x80 ? 1 : u < 0x800 ? 2 : u < 0x10000 ? 3 : 4;
                if (m == 1) b[0] = (char)u;
                else if (m == 2) { b[0] = (char)(0xC0 | u >> 6); b[1] = (char)(0x80 | (u & 63)); }
                else if (m == 3) { b[0] = (char)(0xE0 | u >> 12); b[1] = (char)(0x80 | (u >> 6 & 63)); b[2] = (char)(0x80 | (u & 63)); }
                else { b[0] = (char)(0xF0 | u >> 18); b[1] = (char)(0x80 | (u >> 12 & 63)); b[2] = (char)(0x80 | (u >> 6 & 63)); b[3] = (char)(0x80 | (u & 63)); }
                if (n + 5 > cap) out = realloc(out, cap *= 2);
                memcpy(out + n, b, m); n += m; continue;
            }
        }
        if (n + 2 > cap) out = realloc(out, cap *= 2);
        out[n++] = c;
    }
    if (**p == '"') (*p)++;
    out[n] = 0; return out;
}
static J *jvalue(const char **p) {
    skip(p);
    if (**p == '"') { J *j = jnew('s'); j->s = jstring(p); return j; }
    if (**p == '{' || **p == '[') {
        bool object = **p == '{'; J *j = jnew(object ? 'o' : 'a'); (*p)++;
        for (;;) {
            skip(p); if (**p == '}' || **p == ']') { (*p)++; break; }
            if (!**p) break;
            char *key = NULL;
            if (object) { key = jstring(p); skip(p); if (**p == ':') (*p)++; }
            J *v = jvalue(p); if (!v) break;
            j->v = realloc(j->v, sizeof(J *) * (j->count + 1)); j->k = realloc(j->k, sizeof(char *) * (j->count + 1));
            j->v[j->count] = v; j->k[j->count] = key; j->count++;
            skip(p); if (**p == ',') (*p)++;
        }
        return j;
    }
    if (!strncmp(*p, "true", 4)) { *p += 4; J *j = jnew('b'); j->n = 1; return j; }
    if (!strncmp(*p, "false", 5)) { *p += 5; return jnew('b'); }
    if (!strncmp(*p, "null", 4)) { *p += 4; return jnew('z'); }
    char *end; double d = strtod(*p, &end); if (end == *p) return NULL;
    J *j = jnew('n'); j->n = d; j->s = strndup(*p, end - *p); *p = end; return j;
}
static void jfree(J *j) {
    if (!j) return;
    for (int i = 0; i < j->count; i++) { jfree(j->v[i]); free(j->k[i]); }
    free(j->v); free(j->k); free(j->s); free(j);
}
static J *jget(J *o, const char *key) {
    if (!o || o->type != 'o') return NULL;
    for (int i = 0; i < o->count; i++) if (!strcmp(o->k[i], key)) return o->v[i];
    return NULL;
}
static const char *jstr(J *o, const char *key, const char *fallback) { J *v = jget(o, key); return v && (v->type == 's' || v->type == 'n') ? v->s : fallback; }
static double jnum(J *o, const char *key, double fallback) { J *v = jget(o, key); return !v ? fallback : v->type == 's' ? strtod(v->s, NULL) : v->type == 'n' || v->type == 'b' ? v->n : fallback; }
static uint64_t jid(J *v) { return !v ? 0 : v->type == 's' || v->type == 'n' ? strtoull(v->s, NULL, 10) : 0; }

static char *slurp(const char *path, size_t *size) {
    FILE *f = fopen(path, "rb"); if (!f) return NULL;
    size_t cap = 4096, n = 0, r; char *b = malloc(cap + 1);
    while ((r = fread(b + n, 1, cap - n, f)) > 0) { n += r; if (n == cap) b = realloc(b, (cap *= 2) + 1); }
    fclose(f); b[n] = 0; if (size) *size = n; return b;
}
static J *jload(const char *path) { char *text = slurp(path, NULL); if (!text) return NULL; const char *p = text; J *j = jvalue(&p); free(text); return j; }

/* ---------------------------------------------------------------- the stand-in's folder and the game's Steam library */

static char folder[4096], game[4096];
static uint32_t running_app;
static uint64_t steam_id;
static char persona[256];

static void path(char *out, const char *a, const char *b) { snprintf(out, 4096, "%s/%s", a, b); }
static void item_path(char *out, uint64_t id, const char *rest) { snprintf(out, 4096, "%s/items/%llu%s%s", folder, (unsigned long long)id, rest[0] ? "/" : "", rest); }
/* The Steam library holding the game: <game>/../.. (the game lives at <library>/common/<name>). */
static void library(char *out) {
    char g[4096]; snprintf(g, sizeof g, "%s", game);
    for (int i = 0; i < 2; i++) { char *s = strrchr(g, '/'); if (s && s != g) *s = 0; }
    snprintf(out, 4096, "%s", g);
}
static void install_path(char *out, uint64_t id) { char l[4096]; library(l); snprintf(out, 4096, "%s/workshop/content/%u/%llu", l, APP, (unsigned long long)id); }
static bool is_dir(const char *p) { struct stat s; return stat(p, &s) == 0 && S_ISDIR(s.st_mode); }

static uint64_t tree_size(const char *p) {
    struct stat s; if (lstat(p, &s) != 0) return 0;
    if (!S_ISDIR(s.st_mode)) return S_ISREG(s.st_mode) ? (uint64_t)s.st_size : 0;
    uint64_t total = 0; DIR *d = opendir(p); struct dirent *e; if (!d) return 0;
    while ((e = readdir(d))) { if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue; char c[4096]; path(c, p, e->d_name); total += tree_size(c); }
    closedir(d); return total;
}
static void remove_tree(const char *p) {
    struct stat s; if (lstat(p, &s) != 0) return;
    if (S_ISDIR(s.st_mode)) {
        DIR *d = opendir(p); struct dirent *e;
        if (d) { while ((e = readdir(d))) { if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue; char c[4096]; path(c, p, e->d_name); remove_tree(c); } closedir(d); }
        rmdir(p);
    } else unlink(p);
}
static bool make_dirs(const char *p) {
    char b[4096]; snprintf(b, sizeof b, "%s", p);
    for (char *s = b + 1; *s; s++) if (*s == '/') { *s = 0; mkdir(b, 0755); *s = '/'; }
    return mkdir(b, 0755) == 0 || is_dir(b);
}
static bool copy_tree(const char *from, const char *to) {
    struct stat s; if (lstat(from, &s) != 0) return false;
    if (S_ISDIR(s.st_mode)) {
        if (!make_dirs(to)) return false;
        DIR *d = opendir(from); struct dirent *e; bool ok = d != NULL;
        while (ok && (e = readdir(d))) { if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue; char a[4096], b[4096]; path(a, from, e->d_name); path(b, to, e->d_name); ok = copy_tree(a, b); }
        if (d) closedir(d);
        return ok;
    }
    if (!S_ISREG(s.st_mode)) return true;
    int in = open(from, O_RDONLY), out = open(to, O_WRONLY | O_CREAT | O_TRUNC, 0644); char buf[65536]; ssize_t n; bool ok = in >= 0 && out >= 0;
    while (ok && (n = read(in, buf, sizeof buf)) > 0) ok = write(out, buf, n) == n;
    if (in >= 0) close(in);
    if (out >= 0) close(out);
    return ok;
}

/* subscriptions.txt */
static int subscriptions(uint64_t *ids, int cap) {
    char p[4096]; path(p, folder, "subscriptions.txt"); FILE *f = fopen(p, "r"); int n = 0; unsigned long long id;
    if (!f) return 0;
    while (fscanf(f, "%llu", &id) == 1) { bool seen = false; for (int i = 0; i < n && i < cap; i++) seen |= ids[i] == id; if (seen) continue; if (n < cap) ids[n] = id; n++; }
    fclose(f); return n;
}
static bool subscribed(uint64_t id) { uint64_t *ids = malloc(sizeof(uint64_t) * 10000); int n = subscriptions(ids, 10000); bool found = false; for (int i = 0; i < n && i < 10000; i++) found |= ids[i] == id; free(ids); return found; }

/* installed.txt: what the stand-in downloaded */
typedef struct { uint64_t id, size; char manifest[32]; long time; } Installed;
static int installed_list(Installed *out, int cap) {
    char p[4096]; path(p, folder, "installed.txt"); FILE *f = fopen(p, "r"); int n = 0; Installed r;
    if (!f) return 0;
    while (n < cap && fscanf(f, "%llu %31s %llu %ld", (unsigned long long *)&r.id, r.manifest, (unsigned long long *)&r.size, &r.time) == 4) out[n++] = r;
    fclose(f); return n;
}
static bool installed_record(uint64_t id, Installed *out) {
    static Installed all[4096]; int n = installed_list(all, 4096);
    for (int i = n - 1; i >= 0; i--) if (all[i].id == id) { *out = all[i]; return true; }
    return false;
}
/* Record a download and rewrite the library's appworkshop_108600.acf from the records whose folder still exists. */
static void record_install(uint64_t id, const char *manifest, uint64_t size, long updated) {
    static Installed all[4096]; int n = installed_list(all, 4096), k = 0;
    for (int i = 0; i < n; i++) if (all[i].id != id) all[k++] = all[i];
    if (k < 4096) { all[k].id = id; all[k].size = size; all[k].time = updated; snprintf(all[k].manifest, sizeof all[k].manifest, "%s", manifest); k++; }
    char p[4096]; path(p, folder, "installed.txt"); FILE *f = fopen(p, "w");
    if (f) { for (int i = 0; i < k; i++) fprintf(f, "%llu %s %llu %ld\n", (unsigned long long)all[i].id, all[i].manifest, (unsigned long long)all[i].size, all[i].time); fclose(f); }
    char l[4096], a[4096]; library(l); snprintf(a, sizeof a, "%s/workshop/appworkshop_%u.acf", l, APP); make_dirs(strcat(strcpy(p, l), "/workshop"));
    f = fopen(a, "w"); if (!f) return;
    uint64_t total = 0; long now = (long)time(NULL);
    for (int i = 0; i < k; i++) { char d[4096]; install_path(d, all[i].id); if (is_dir(d)) total += all[i].size; }
    fprintf(f, "\"AppWorkshop\"\n{\n\t\"appid\"\t\t\"%u\"\n\t\"SizeOnDisk\"\t\t\"%llu\"\n\t\"NeedsUpdate\"\t\t\"0\"\n\t\"NeedsDownload\"\t\t\"0\"\n\t\"TimeLastUpdated\"\t\t\"%ld\"\n\t\"TimeLastAppRan\"\t\t\"0\"\n", APP, (unsigned long long)total, now);
    for (int pass = 0; pass < 2; pass++) {
        fprintf(f, "\t\"%s\"\n\t{\n", pass == 0 ? "WorkshopItemsInstalled" : "WorkshopItemDetails");
        for (int i = 0; i < k; i++) {
            char d[4096]; install_path(d, all[i].id); if (!is_dir(d)) continue;
            fprintf(f, "\t\t\"%llu\"\n\t\t{\n", (unsigned long long)all[i].id);
            if (pass == 0) fprintf(f, "\t\t\t\"size\"\t\t\"%llu\"\n\t\t\t\"timeupdated\"\t\t\"%ld\"\n\t\t\t\"manifest\"\t\t\"%s\"\n", (unsigned long long)all[i].size, all[i].time, all[i].manifest);
            else fprintf(f, "\t\t\t\"manifest\"\t\t\"%s\"\n\t\t\t\"timeupdated\"\t\t\"%ld\"\n\t\t\t\"timetouched\"\t\t\"%ld\"\n\t\t\t\"subscribedby\"\t\t\"%u\"\n", all[i].manifest, all[i].time, now, (uint32_t)steam_id);
            fprintf(f, "\t\t}\n");
        }
        fprintf(f, "\t}\n");
    }
    fprintf(f, "}\n"); fclose(f);
}

static J *item(uint64_t id) { char p[4096]; item_path(p, id, "item.json"); J *j = jload(p); if (j && j->type != 'o') { jfree(j); j = NULL; } return j; }

/* EItemState: subscribed 1, installed 4, needs update 8. */
static uint32_t item_state(uint64_t id) {
    uint32_t state = subscribed(id) ? 1 : 0; char d[4096]; install_path(d, id);
    if (is_dir(d)) {
        state |= 4; Installed r; J *j = item(id);
        if (!installed_record(id, &r) || (j && strcmp(r.manifest, jstr(j, "manifest", "0")))) state |= 8;
        jfree(j);
    }
    return state;
}

/* ---------------------------------------------------------------- API calls and callbacks */

typedef struct { int32_t user; int32_t id; void *data; int32_t size; } CallbackMsg; /* 24 bytes, as on Windows */
typedef struct Node { int id; int size; uint8_t *data; struct Node *next; } Node;
typedef struct Call { uint64_t handle; int callback; int size; uint8_t *data; struct Call *next; } Call;
static Node *queue_head, *queue_tail, *current;
static Call *calls;
static uint64_t next_call = 1;

static void post(int id, const void *data, int size) {
    Node *n = calloc(1, sizeof(Node)); n->id = id; n->size = size; n->data = malloc(size); memcpy(n->data, data, size);
    if (queue_tail) queue_tail->next = n; else queue_head = n; queue_tail = n;
}
/* An API call that completes at once: its result is kept for GetAPICallResult and SteamAPICallCompleted_t (703) is posted. */
static uint64_t complete(int callback, const void *data, int size) {
    Call *c = calloc(1, sizeof(Call)); c->handle = next_call++; c->callback = callback; c->size = size; c->data = malloc(size); memcpy(c->data, data, size);
    c->next = calls; calls = c;
    uint8_t done[16] = {0}; memcpy(done, &c->handle, 8); memcpy(done + 8, &callback, 4); memcpy(done + 12, &size, 4); post(703, done, 16);
    return c->handle;
}
static Call *find_call(uint64_t handle) { for (Call *c = calls; c; c = c->next) if (c->handle == handle) return c; return NULL; }

/* ---------------------------------------------------------------- lifecycle and interfaces */

static char utils_if, user_if, apps_if, ugc_if, friends_if, servers_if;
static bool initialized;
static void servers_tick(void);

static void locate_game(void) {
    Dl_info info; game[0] = 0;
    if (dladdr((void *)locate_game, &info) && info.dli_fname) { snprintf(game, sizeof game, "%s", info.dli_fname); char *s = strrchr(game, '/'); if (s) *s = 0; }
}
EXPORT bool SteamAPI_Init(void) {
    const char *app = getenv("SteamAppId"), *dir = getenv("OZL_STEAM_DIR");
    if (!app || strtoul(app, NULL, 10) != APP || !dir || !is_dir(dir)) return false;
    snprintf(folder, sizeof folder, "%s", dir); locate_game();
    char p[4096]; path(p, folder, "account.json"); J *a = jload(p);
    steam_id = a ? jid(jget(a, "steamId")) : 0; snprintf(persona, sizeof persona, "%s", a ? jstr(a, "persona", "") : ""); jfree(a);
    if (!steam_id) return false;
    running_app = APP; initialized = true; return true;
}
EXPORT bool SteamAPI_InitSafe(void) { return SteamAPI_Init(); }
EXPORT void SteamAPI_Shutdown(void) {
    initialized = false;
    while (queue_head) { Node *n = queue_head; queue_head = n->next; free(n->data); free(n); }
    queue_tail = NULL; if (current) { free(current->data); free(current); current = NULL; }
    while (calls) { Call *c = calls; calls = c->next; free(c->data); free(c); }
}
EXPORT void *SteamAPI_SteamUtils_v010(void) { return initialized ? &utils_if : NULL; }
EXPORT void *SteamAPI_SteamUser_v023(void) { return initialized ? &user_if : NULL; }
EXPORT void *SteamAPI_SteamApps_v008(void) { return initialized ? &apps_if : NULL; }
EXPORT void *SteamAPI_SteamUGC_v021(void) { return initialized ? &ugc_if : NULL; }
EXPORT void *SteamAPI_SteamFriends_v018(void) { return initialized ? &friends_if : NULL; }
EXPORT void *SteamAPI_SteamMatchmakingServers_v002(void) { return initialized ? &servers_if : NULL; }

EXPORT int32_t SteamAPI_GetHSteamPipe(void) { return initialized ? 1 : 0; }
EXPORT void SteamAPI_ManualDispatch_Init(void) { }
EXPORT void SteamAPI_ManualDispatch_RunFrame(int32_t pipe) { (void)pipe; servers_tick(); }
EXPORT bool SteamAPI_ManualDispatch_GetNextCallback(int32_t pipe, CallbackMsg *out) {
    (void)pipe; if (!queue_head || current) return false;
    current = queue_head; queue_head = current->next; if (!queue_head) queue_tail = NULL;
    out->user = 1; out->id = current->id; out->data = current->data; out->size = current->size; return true;
}
EXPORT void SteamAPI_ManualDispatch_FreeLastCallback(int32_t pipe) { (void)pipe; if (current) { free(current->data); free(current); current = NULL; } }

EXPORT bool SteamAPI_ISteamUtils_IsAPICallCompleted(void *self, uint64_t call, bool *failed) { (void)self; Call *c = find_call(call); if (failed) *failed = false; return c != NULL; }
EXPORT bool SteamAPI_ISteamUtils_GetAPICallResult(void *self, uint64_t call, void *out, int32_t size, int32_t callback, bool *failed) {
    (void)self; Call *c = find_call(call);
    if (!c || c->callback != callback || c->size != size) { if (failed) *failed = true; return false; }
    memcpy(out, c->data, size); if (failed) *failed = false; return true;
}
EXPORT uint32_t SteamAPI_ISteamUtils_GetAppID(void *self) { (void)self; return running_app; }
EXPORT bool SteamAPI_ISteamUser_BLoggedOn(void *self) { (void)self; return initialized; }
EXPORT uint64_t SteamAPI_ISteamUser_GetSteamID(void *self) { (void)self; return steam_id; }
EXPORT bool SteamAPI_ISteamApps_BIsSubscribedApp(void *self, uint32_t app) { (void)self; return app == APP; }
EXPORT const char *SteamAPI_ISteamFriends_GetPersonaName(void *self) { (void)self; return persona; }

/* ---------------------------------------------------------------- workshop items */

EXPORT uint32_t SteamAPI_ISteamUGC_GetItemState(void *self, uint64_t id) { (void)self; return item_state(id); }
EXPORT uint32_t SteamAPI_ISteamUGC_GetNumSubscribedItems(void *self, bool disabled) { (void)self; (void)disabled; uint64_t *ids = malloc(sizeof(uint64_t) * 10000); int n = subscriptions(ids, 10000); free(ids); return (uint32_t)n; }
EXPORT uint32_t SteamAPI_ISteamUGC_GetSubscribedItems(void *self, uint64_t *ids, uint32_t cap, bool disabled) {
    (void)self; (void)disabled; uint64_t *all = malloc(sizeof(uint64_t) * 10000); int n = subscriptions(all, 10000); uint32_t k = 0;
    for (int i = 0; i < n && i < 10000 && k < cap; i++) ids[k++] = all[i];
    free(all); return k;
}
/* RemoteStorageSubscribePublishedFileResult_t (1313): EResult at 0, id at 8. Items the folder lacks are not found (9). */
EXPORT uint64_t SteamAPI_ISteamUGC_SubscribeItem(void *self, uint64_t id) {
    (void)self; uint8_t r[16] = {0}; int32_t result = 9; J *j = item(id);
    if (j) {
        result = 1; jfree(j);
        if (!subscribed(id)) { char p[4096]; path(p, folder, "subscriptions.txt"); FILE *f = fopen(p, "a"); if (f) { fprintf(f, "%llu\n", (unsigned long long)id); fclose(f); } }
    }
    memcpy(r, &result, 4); memcpy(r + 8, &id, 8); return complete(1313, r, 16);
}
/* Copies items/<id>/content to the library's workshop/content/108600/<id> and posts DownloadItemResult_t (3406):
   app at 0, id at 8, EResult at 16. */
EXPORT bool SteamAPI_ISteamUGC_DownloadItem(void *self, uint64_t id, bool high) {
    (void)self; (void)high; J *j = item(id); if (!j) return false;
    char from[4096], to[4096]; item_path(from, id, "content"); install_path(to, id);
    remove_tree(to); int32_t result = is_dir(from) && copy_tree(from, to) ? 1 : 2;
    if (result == 1) record_install(id, jstr(j, "manifest", "0"), tree_size(to), (long)jnum(j, "updated", 0));
    jfree(j);
    uint8_t r[24] = {0}; uint32_t app = APP; memcpy(r, &app, 4); memcpy(r + 8, &id, 8); memcpy(r + 16, &result, 4); post(3406, r, 24);
    return true;
}
EXPORT bool SteamAPI_ISteamUGC_GetItemDownloadInfo(void *self, uint64_t id, uint64_t *done, uint64_t *total) {
    (void)self; char from[4096]; item_path(from, id, "content"); if (!is_dir(from)) return false;
    *total = tree_size(from); *done = (item_state(id) & 12) == 4 ? *total : 0; return true;
}
EXPORT bool SteamAPI_ISteamUGC_GetItemInstallInfo(void *self, uint64_t id, uint64_t *size, char *out, uint32_t cap, uint32_t *stamp) {
    (void)self; char d[4096]; install_path(d, id); if (!is_dir(d) || cap == 0) return false;
    Installed r; *size = tree_size(d); *stamp = installed_record(id, &r) ? (uint32_t)r.time : 0;
    snprintf(out, cap, "%s", d); return true;
}

/* ---------------------------------------------------------------- UGC queries */

typedef struct Query { uint64_t handle; int kind; uint32_t page; char cursor[256]; uint64_t *ids; uint32_t count; char *text; bool longText, children, sent;
                       uint64_t *results; uint32_t returned; struct Query *next; } Query; /* kind: 0 page, 1 cursor, 2 details */
static Query *queries;
static uint64_t next_query = 0x1000;
static Query *new_query(int kind) { Query *q = calloc(1, sizeof(Query)); q->handle = next_query++; q->kind = kind; q->next = queries; queries = q; return q; }
static Query *find_query(uint64_t h) { for (Query *q = queries; q; q = q->next) if (q->handle == h) return q; return NULL; }

EXPORT uint64_t SteamAPI_ISteamUGC_CreateQueryAllUGCRequestPage(void *self, int order, int type, uint32_t creator, uint32_t consumer, uint32_t page) {
    (void)self; (void)order; (void)type; (void)creator; if (consumer != APP || page == 0) return UINT64_MAX; Query *q = new_query(0); q->page = page; return q->handle;
}
EXPORT uint64_t SteamAPI_ISteamUGC_CreateQueryAllUGCRequestCursor(void *self, int order, int type, uint32_t creator, uint32_t consumer, const char *cursor) {
    (void)self; (void)order; (void)type; (void)creator; if (consumer != APP) return UINT64_MAX;
    Query *q = new_query(1); snprintf(q->cursor, sizeof q->cursor, "%s", cursor ? cursor : "*"); return q->handle;
}
EXPORT uint64_t SteamAPI_ISteamUGC_CreateQueryUGCDetailsRequest(void *self, const uint64_t *ids, uint32_t count) {
    (void)self; if (!ids || count == 0 || count > 1000) return UINT64_MAX;
    Query *q = new_query(2); q->ids = malloc(sizeof(uint64_t) * count); memcpy(q->ids, ids, sizeof(uint64_t) * count); q->count = count; return q->handle;
}
EXPORT bool SteamAPI_ISteamUGC_SetReturnLongDescription(void *self, uint64_t h, bool value) { (void)self; Query *q = find_query(h); if (!q || q->sent) return false; q->longText = value; return true; }
EXPORT bool SteamAPI_ISteamUGC_SetReturnChildren(void *self, uint64_t h, bool value) { (void)self; Query *q = find_query(h); if (!q || q->sent) return false; q->children = value; return true; }
EXPORT bool SteamAPI_ISteamUGC_SetSearchText(void *self, uint64_t h, const char *text) {
    (void)self; Query *q = find_query(h); if (!q || q->sent || q->kind == 2 || !text) return false; free(q->text); q->text = strdup(text); return true;
}
static bool contains(const char *hay, const char *needle) { return hay && strcasestr(hay, needle) != NULL; }
static bool matches(J *j, const char *text) {
    if (!text || !*text) return true;
    if (contains(jstr(j, "title", ""), text) || contains(jstr(j, "description", ""), text)) return true;
    J *tags = jget(j, "tags"); for (int i = 0; tags && tags->type == 'a' && i < tags->count; i++) if (tags->v[i]->type == 's' && contains(tags->v[i]->s, text)) return true;
    return false;
}
static int by_updated(const void *a, const void *b) { const uint64_t *x = a, *y = b; return x[1] < y[1] ? 1 : x[1] > y[1] ? -1 : x[0] < y[0] ? -1 : x[0] > y[0]; }
/* Items of app 108600 in the folder matching the search text, newest update first (pairs of id, updated). */
static uint32_t catalogue(const char *text, uint64_t **out) {
    char p[4096]; path(p, folder, "items"); DIR *d = opendir(p); struct dirent *e; uint32_t n = 0, cap = 64; uint64_t *all = malloc(sizeof(uint64_t) * 2 * cap);
    while (d && (e = readdir(d))) {
        uint64_t id = strtoull(e->d_name, NULL, 10); if (!id) continue;
        J *j = item(id); if (!j) continue;
        if ((uint32_t)jnum(j, "app", APP) == APP && (int)jnum(j, "result", 1) == 1 && matches(j, text)) {
            if (n == cap) all = realloc(all, sizeof(uint64_t) * 2 * (cap *= 2));
            all[2 * n] = id; all[2 * n + 1] = (uint64_t)jnum(j, "updated", 0); n++;
        }
        jfree(j);
    }
    if (d) closedir(d);
    qsort(all, n, sizeof(uint64_t) * 2, by_updated); *out = all; return n;
}
/* Sends the query: SteamUGCQueryCompleted_t (3401, 280 bytes): handle at 0, EResult at 8, returned at 12, total at 16,
   cached at 20, next cursor at 21. Pages hold 50 items; a cursor is "*" for the first page, then "o<offset>". */
EXPORT uint64_t SteamAPI_ISteamUGC_SendQueryUGCRequest(void *self, uint64_t h) {
    (void)self; Query *q = find_query(h); if (!q || q->sent) return 0;
    q->sent = true; uint8_t r[280] = {0}; int32_t result = 1; uint32_t total = 0; char next[256] = "";
    if (q->kind == 2) { q->results = malloc(sizeof(uint64_t) * q->count); memcpy(q->results, q->ids, sizeof(uint64_t) * q->count); q->returned = total = q->count; }
    else {
        uint64_t *all; total = catalogue(q->text, &all); uint32_t offset = 0;
        if (q->kind == 0) offset = (q->page - 1) * 50;
        else if (strcmp(q->cursor, "*")) { if (q->cursor[0] != 'o' || !isdigit((unsigned char)q->cursor[1])) result = 8; else offset = (uint32_t)strtoul(q->cursor + 1, NULL, 10); }
        if (result == 1) {
            uint32_t end = offset >= total ? offset : offset + 50 > total ? total : offset + 50;
            q->returned = end - offset; q->results = malloc(sizeof(uint64_t) * (q->returned + 1));
            for (uint32_t i = 0; i < q->returned; i++) q->results[i] = all[2 * (offset + i)];
            if (end < total) snprintf(next, sizeof next, "o%u", end);
        }
        free(all);
    }
    memcpy(r, &h, 8); memcpy(r + 8, &result, 4); memcpy(r + 12, &q->returned, 4); memcpy(r + 16, &total, 4); memcpy(r + 21, next, strlen(next) + 1);
    return complete(3401, r, 280);
}
static void put(uint8_t *b, int at, int size, const char *text) { if (text) { size_t n = strlen(text); if (n > (size_t)size - 1) n = size - 1; memcpy(b + at, text, n); } }
/* SteamUGCDetails_t (9776 bytes, pack 8). Items the folder lacks have EResult 9 (file not found). */
EXPORT bool SteamAPI_ISteamUGC_GetQueryUGCResult(void *self, uint64_t h, uint32_t index, uint8_t *b) {
    (void)self; Query *q = find_query(h); if (!q || !q->sent || index >= q->returned) return false;
    uint64_t id = q->results[index]; J *j = item(id);
    memset(b, 0, 9776); memcpy(b, &id, 8);
    int32_t result = j ? (int32_t)jnum(j, "result", 1) : 9; memcpy(b + 8, &result, 4);
    if (j) {
        int32_t type = (int32_t)jnum(j, "fileType", 0); uint32_t app = (uint32_t)jnum(j, "app", APP), created = (uint32_t)jnum(j, "created", 0), updated = (uint32_t)jnum(j, "updated", 0);
        int32_t visibility = (int32_t)jnum(j, "visibility", 0); uint32_t up = (uint32_t)jnum(j, "votesUp", 0), down = (uint32_t)jnum(j, "votesDown", 0); float score = (float)jnum(j, "score", 0);
        uint64_t owner = jid(jget(j, "owner")); char content[4096]; item_path(content, id, "content"); int32_t size = (int32_t)tree_size(content);
        memcpy(b + 12, &type, 4); memcpy(b + 16, &app, 4); memcpy(b + 20, &app, 4);
        put(b, 24, 129, jstr(j, "title", "")); put(b, 153, q->longText ? 8000 : 256, jstr(j, "description", ""));
        memcpy(b + 8160, &owner, 8); memcpy(b + 8168, &created, 4); memcpy(b + 8172, &updated, 4); memcpy(b + 8180, &visibility, 4); b[8184] = jnum(j, "banned", 0) != 0; b[8185] = 1;
        char tags[1025] = ""; J *t = jget(j, "tags");
        for (int i = 0; t && t->type == 'a' && i < t->count; i++) if (t->v[i]->type == 's' && strlen(tags) + strlen(t->v[i]->s) + 2 < sizeof tags) { if (tags[0]) strcat(tags, ","); strcat(tags, t->v[i]->s); }
        put(b, 8187, 1025, tags); memcpy(b + 9492, &size, 4);
        char url[256]; snprintf(url, sizeof url, "https://steamcommunity.com/sharedfiles/filedetails/?id=%llu", (unsigned long long)id); put(b, 9500, 256, jstr(j, "url", url));
        memcpy(b + 9756, &up, 4); memcpy(b + 9760, &down, 4); memcpy(b + 9764, &score, 4);
        J *c = jget(j, "children"); uint32_t children = c && c->type == 'a' ? (uint32_t)c->count : 0; memcpy(b + 9768, &children, 4);
        jfree(j);
    }
    return true;
}
EXPORT bool SteamAPI_ISteamUGC_GetQueryUGCPreviewURL(void *self, uint64_t h, uint32_t index, char *out, uint32_t size) {
    (void)self; Query *q = find_query(h); if (!q || !q->sent || index >= q->returned || size == 0) return false;
    J *j = item(q->results[index]); const char *url = j ? jstr(j, "preview", "") : ""; bool ok = *url != 0;
    if (ok) snprintf(out, size, "%s", url);
    jfree(j); return ok;
}
EXPORT bool SteamAPI_ISteamUGC_GetQueryUGCChildren(void *self, uint64_t h, uint32_t index, uint64_t *ids, uint32_t count) {
    (void)self; Query *q = find_query(h); if (!q || !q->sent || !q->children || index >= q->returned) return false;
    J *j = item(q->results[index]); J *c = jget(j, "children"); bool ok = j != NULL;
    for (uint32_t i = 0; ok && i < count; i++) ids[i] = c && c->type == 'a' && i < (uint32_t)c->count ? jid(c->v[i]) : 0;
    jfree(j); return ok;
}
EXPORT bool SteamAPI_ISteamUGC_ReleaseQueryUGCRequest(void *self, uint64_t h) {
    (void)self; for (Query **p = &queries; *p; p = &(*p)->next) if ((*p)->handle == h) { Query *q = *p; *p = q->next; free(q->ids); free(q->text); free(q->results); free(q); return true; }
    return false;
}

/* ---------------------------------------------------------------- the server list */

typedef void (*ServerCallback)(void *self, void *request, int value);
typedef struct Request { uint8_t *items; int count; void *response; bool refreshing, delivered; struct Request *next; } Request;
static Request *requests;

/* gameserveritem_t (376 bytes, pack 8) from servers.json. */
EXPORT void *SteamAPI_ISteamMatchmakingServers_RequestInternetServerList(void *self, uint32_t app, void *filters, uint32_t count, void *response) {
    (void)self; (void)filters; (void)count; if (app != APP || !response) return NULL;
    char p[4096]; path(p, folder, "servers.json"); J *list = jload(p);
    Request *r = calloc(1, sizeof(Request)); r->response = response; r->refreshing = true;
    int n = list && list->type == 'a' ? list->count : 0; r->items = calloc(n ? n : 1, 376);
    for (int i = 0; i < n; i++) {
        J *s = list->v[i]; uint8_t *b = r->items + 376 * r->count; if (s->type != 'o') continue;
        unsigned a[4] = {0}; sscanf(jstr(s, "ip", "0.0.0.0"), "%u.%u.%u.%u", &a[0], &a[1], &a[2], &a[3]);
        uint16_t port = (uint16_t)jnum(s, "port", 0), query = (uint16_t)jnum(s, "queryPort", port); uint32_t ip = a[0] << 24 | a[1] << 16 | a[2] << 8 | a[3], sapp = (uint32_t)jnum(s, "app", APP);
        int32_t ping = (int32_t)jnum(s, "ping", 0), players = (int32_t)jnum(s, "players", 0), max = (int32_t)jnum(s, "maxPlayers", 0), bots = (int32_t)jnum(s, "bots", 0), version = (int32_t)jnum(s, "version", 0);
        memcpy(b, &port, 2); memcpy(b + 2, &query, 2); memcpy(b + 4, &ip, 4); memcpy(b + 8, &ping, 4); b[12] = 1;
        put(b, 14, 32, "zomboid"); put(b, 46, 32, jstr(s, "map", "")); put(b, 78, 64, jstr(s, "description", ""));
        memcpy(b + 144, &sapp, 4); memcpy(b + 148, &players, 4); memcpy(b + 152, &max, 4); memcpy(b + 156, &bots, 4);
        b[160] = jnum(s, "password", 0) != 0; b[161] = jnum(s, "secure", 0) != 0; memcpy(b + 168, &version, 4);
        put(b, 172, 64, jstr(s, "name", "")); put(b, 236, 128, jstr(s, "tags", ""));
        r->count++;
    }
    jfree(list); r->next = requests; requests = r; return r;
}
/* Answers arrive on the next frame: "responded" for each server, then "complete" (eServerResponded = 0). The response
   object is a pointer to its function table (responded, failed, complete). */
static void servers_tick(void) {
    for (Request *r = requests; r; r = r->next) {
        if (r->delivered) continue;
        r->delivered = true; ServerCallback *table = *(ServerCallback **)r->response;
        for (int i = 0; i < r->count; i++) table[0](r->response, r, i);
        r->refreshing = false; table[2](r->response, r, 0);
    }
}
static Request *find_request(void *h) { for (Request *r = requests; r; r = r->next) if (r == h) return r; return NULL; }
EXPORT int SteamAPI_ISteamMatchmakingServers_GetServerCount(void *self, void *h) { (void)self; Request *r = find_request(h); return r ? r->count : 0; }
EXPORT void *SteamAPI_ISteamMatchmakingServers_GetServerDetails(void *self, void *h, int index) { (void)self; Request *r = find_request(h); return r && index >= 0 && index < r->count ? r->items + 376 * index : NULL; }
EXPORT bool SteamAPI_ISteamMatchmakingServers_IsRefreshing(void *self, void *h) { (void)self; Request *r = find_request(h); return r && r->refreshing; }
EXPORT void SteamAPI_ISteamMatchmakingServers_CancelQuery(void *self, void *h) { (void)self; Request *r = find_request(h); if (r) { r->delivered = true; r->refreshing = false; } }
EXPORT void SteamAPI_ISteamMatchmakingServers_ReleaseRequest(void *self, void *h) {
    (void)self; for (Request **p = &requests; *p; p = &(*p)->next) if (*p == h) { Request *r = *p; *p = r->next; free(r->items); free(r); return; }
}
