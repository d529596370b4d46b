/* Stand-in for the Steam Web API method the launcher calls, ISteamRemoteStorage/GetPublishedFileDetails/v1 (POST,
   itemcount + publishedfileids[i]), answering on 127.0.0.1 from the same OZL_STEAM_DIR folder as the Steam stand-in
   (steam_api.c: items/<id>/item.json). Built by the build as ozl-steam-webapi next to the launcher.
   Usage: OZL_STEAM_DIR=<folder> ozl-steam-webapi [port]   (port 0 or none: a free port)
   It prints its base address, http://127.0.0.1:<port>/, as its first line; point the launcher at it with
   OZL_REMOTE="https://api.steampowered.com/=http://127.0.0.1:<port>/". */
#include "steam_api.c"
#include <sys/socket.h>
#include <netinet/in.h>
#include <arpa/inet.h>
#include <signal.h>

typedef struct { char *b; size_t n, cap; } Out;
static void emit(Out *o, const char *text, size_t n) { if (o->n + n + 1 > o->cap) { o->cap = (o->n + n + 1) * 2; o->b = realloc(o->b, o->cap); } memcpy(o->b + o->n, text, n); o->n += n; o->b[o->n] = 0; }
static void emits(Out *o, const char *text) { emit(o, text, strlen(text)); }
static void quoted(Out *o, const char *text) {
    emits(o, "\"");
    for (const unsigned char *p = (const unsigned char *)text; *p; p++) {
        char e[8]; if (*p == '"' || *p == '\\') { e[0] = '\\'; e[1] = (char)*p; emit(o, e, 2); }
        else if (*p < 0x20) { snprintf(e, sizeof e, "\\u%04x", *p); emits(o, e); }
        else emit(o, (const char *)p, 1);
    }
    emits(o, "\"");
}
static int hex(char c) { return isdigit((unsigned char)c) ? c - '0' : tolower((unsigned char)c) - 'a' + 10; }
static void decode(char *s) { char *w = s; for (char *r = s; *r; r++) { if (*r == '%' && r[1] && r[2]) { *w++ = (char)(hex(r[1]) * 16 + hex(r[2])); r += 2; } else *w++ = *r == '+' ? ' ' : *r; } *w = 0; }

/* The response for the form body: one entry per requested id, in order; ids the folder lacks have result 9. */
static char *details(char *body) {
    Out o = {0}; char buf[64]; int count = 0;
    emits(&o, "{\"response\":{\"result\":1,\"resultcount\":");
    Out list = {0}; emits(&list, "");
    for (char *pair = strtok(body, "&"); pair; pair = strtok(NULL, "&")) {
        char *eq = strchr(pair, '='); if (!eq) continue; *eq = 0; decode(pair); decode(eq + 1);
        if (strncmp(pair, "publishedfileids[", 17)) continue;
        uint64_t id = strtoull(eq + 1, NULL, 10); J *j = id ? item(id) : NULL;
        if (count++) emits(&list, ",");
        snprintf(buf, sizeof buf, "{\"publishedfileid\":\"%llu\",\"result\":", (unsigned long long)id); emits(&list, buf);
        if (!j) { emits(&list, "9}"); continue; }
        char content[4096]; item_path(content, id, "content"); uint32_t app = (uint32_t)jnum(j, "app", APP);
        snprintf(buf, sizeof buf, "%d,\"creator_app_id\":%u,\"consumer_app_id\":%u,\"title\":", (int)jnum(j, "result", 1), app, app); emits(&list, buf);
        quoted(&list, jstr(j, "title", "")); emits(&list, ",\"description\":"); quoted(&list, jstr(j, "description", ""));
        snprintf(buf, sizeof buf, ",\"file_size\":\"%llu\",\"time_created\":%lu,", (unsigned long long)tree_size(content), (unsigned long)jnum(j, "created", 0)); emits(&list, buf);
        snprintf(buf, sizeof buf, "\"time_updated\":%lu,\"hcontent_file\":", (unsigned long)jnum(j, "updated", 0)); emits(&list, buf);
        quoted(&list, jstr(j, "manifest", "0")); emits(&list, "}");
        jfree(j);
    }
    snprintf(buf, sizeof buf, "%d,\"publishedfiledetails\":[", count); emits(&o, buf); emits(&o, list.b); emits(&o, "]}}");
    free(list.b); return o.b;
}

static void answer(int c) {
    char head[16384]; size_t n = 0; ssize_t r; char *end = NULL;
    while (n < sizeof head - 1 && (r = read(c, head + n, sizeof head - 1 - n)) > 0) { n += r; head[n] = 0; if ((end = strstr(head, "\r\n\r\n"))) break; }
    if (!end) return;
    size_t length = 0; char *cl = strcasestr(head, "\r\nContent-Length:"); if (cl) length = strtoul(cl + 17, NULL, 10);
    if (length > 1 << 20) length = 1 << 20;
    char *body = malloc(length + 1); size_t have = n - (end + 4 - head); if (have > length) have = length;
    memcpy(body, end + 4, have);
    while (have < length && (r = read(c, body + have, length - have)) > 0) have += r;
    body[have] = 0;
    bool ok = !strncmp(head, "POST /ISteamRemoteStorage/GetPublishedFileDetails/v1", 52);
    char *json = ok ? details(body) : strdup("{}"), reply[256];
    snprintf(reply, sizeof reply, "HTTP/1.1 %s\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: %zu\r\nConnection: close\r\n\r\n", ok ? "200 OK" : "404 Not Found", strlen(json));
    if (write(c, reply, strlen(reply)) < 0 || write(c, json, strlen(json)) < 0) { }
    free(json); free(body);
}

int main(int argc, char **argv) {
    const char *dir = getenv("OZL_STEAM_DIR");
    if (!dir || !is_dir(dir)) { fprintf(stderr, "OZL_STEAM_DIR must name the stand-in's folder\n"); return 2; }
    snprintf(folder, sizeof folder, "%s", dir); signal(SIGPIPE, SIG_IGN);
    int s = socket(AF_INET, SOCK_STREAM, 0), on = 1; setsockopt(s, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on);
    struct sockaddr_in a = {0}; a.sin_family = AF_INET; a.sin_addr.s_addr = htonl(INADDR_LOOPBACK); a.sin_port = htons(argc > 1 ? (uint16_t)atoi(argv[1]) : 0);
    socklen_t size = sizeof a;
    if (bind(s, (struct sockaddr *)&a, sizeof a) || listen(s, 16) || getsockname(s, (struct sockaddr *)&a, &size)) { perror("ozl-steam-webapi"); return 1; }
    printf("http://127.0.0.1:%u/\n", ntohs(a.sin_port)); fflush(stdout);
    for (;;) { int c = accept(s, NULL, NULL); if (c < 0) continue; answer(c); close(c); }
}
