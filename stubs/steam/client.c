/* Stand-in for the Steam client process (steam.exe), for the launcher's identity checks and Steam exit/reopen under
   Mono on Linux. Built by the build as ozl-steam-client; stubs/steam/setup.sh copies it to <SteamPath>/steam.exe, so the
   running copy is the one process named "steam" whose executable is <SteamPath>/steam.exe.
     steam.exe             runs until stopped, and meanwhile holds Steam's registry values as Mono keeps them
                           (~/.mono/registry/CurrentUser/software/valve/steam): SteamPath = its folder,
                           ActiveProcess\ActiveUser = the account of OZL_STEAM_DIR/account.json, ActiveProcess\pid = its pid;
                           on exit it sets pid and ActiveUser to 0, as Steam does.
     steam.exe -shutdown   asks the running steam.exe of the same file to exit, as Steam's -shutdown does.
     steam.exe steam://rungameid/108600          starts the game of App 108600 from this Steam folder's library
                           (steamapps/common/<installdir of appmanifest_108600.acf>/ProjectZomboid64.exe) and returns;
     steam.exe steam://nav/games/details/108600  is accepted (the library page). */
#include "steam_api.c"
#include <signal.h>
#include <errno.h>

static char root[4096], exe[4096];
static volatile sig_atomic_t stop;

static void registry_dir(char *out, const char *sub) {
    const char *home = getenv("HOME"); snprintf(out, 4096, "%s/.mono/registry/CurrentUser/software/valve/steam%s", home ? home : "", sub);
}
static void write_values(const char *dir, const char *xml) {
    char p[4096], t[4096]; make_dirs(dir); path(p, dir, "values.xml"); snprintf(t, sizeof t, "%s.%d.tmp", p, (int)getpid());
    FILE *f = fopen(t, "w"); if (!f) return; fputs(xml, f); fclose(f); rename(t, p);
}
static void publish(uint32_t account, int pid) {
    char dir[4096], xml[8192]; registry_dir(dir, "");
    char *escaped = malloc(strlen(root) * 6 + 1), *w = escaped;
    for (const char *r = root; *r; r++) { const char *e = *r == '&' ? "&amp;" : *r == '<' ? "&lt;" : *r == '>' ? "&gt;" : NULL; if (e) { strcpy(w, e); w += strlen(e); } else *w++ = *r; }
    *w = 0;
    snprintf(xml, sizeof xml, "<values>\n<value name=\"SteamPath\"\ntype=\"string\">%s</value>\n</values>\n", escaped); free(escaped);
    write_values(dir, xml);
    registry_dir(dir, "/activeprocess");
    snprintf(xml, sizeof xml, "<values>\n<value name=\"ActiveUser\"\ntype=\"int\">%d</value>\n<value name=\"pid\"\ntype=\"int\">%d</value>\n</values>\n", (int)account, pid);
    write_values(dir, xml);
}
static int registered_pid(void) {
    char dir[4096], p[4096]; registry_dir(dir, "/activeprocess"); path(p, dir, "values.xml");
    char *text = slurp(p, NULL); if (!text) return 0;
    char *at = strstr(text, "name=\"pid\""); int pid = 0;
    if (at && (at = strchr(at, '>'))) pid = atoi(at + 1);
    free(text); return pid;
}
static void on_signal(int s) { (void)s; stop = 1; }

int main(int argc, char **argv) {
    ssize_t n = readlink("/proc/self/exe", exe, sizeof exe - 1); if (n <= 0) return 1; exe[n] = 0;
    snprintf(root, sizeof root, "%s", exe); *strrchr(root, '/') = 0;
    if (argc > 1 && !strcmp(argv[1], "-shutdown")) {
        DIR *d = opendir("/proc"); struct dirent *e;
        while (d && (e = readdir(d))) {
            int pid = atoi(e->d_name); char link[64], target[4096]; if (pid <= 0 || pid == (int)getpid()) continue;
            snprintf(link, sizeof link, "/proc/%d/exe", pid); ssize_t m = readlink(link, target, sizeof target - 1);
            if (m > 0) { target[m] = 0; if (!strcmp(target, exe)) kill(pid, SIGTERM); }
        }
        if (d) closedir(d);
        return 0;
    }
    if (argc > 1 && !strcmp(argv[1], "steam://nav/games/details/108600")) return 0;
    if (argc > 1 && !strcmp(argv[1], "steam://rungameid/108600")) {
        char acf[4096], game[4096], exe_path[4096]; snprintf(acf, sizeof acf, "%s/steamapps/appmanifest_108600.acf", root);
        char *text = slurp(acf, NULL), *at = text ? strstr(text, "\"installdir\"") : NULL, *end;
        if (!at || !(at = strchr(at + 12, '"')) || !(end = strchr(++at, '"'))) { fprintf(stderr, "steam.exe: %s names no installdir\n", acf); return 1; }
        *end = 0; snprintf(game, sizeof game, "%s/steamapps/common/%s", root, at); free(text); path(exe_path, game, "ProjectZomboid64.exe");
        pid_t child = fork();
        if (child == 0) { setsid(); int null = open("/dev/null", O_RDWR); dup2(null, 0); dup2(null, 1); dup2(null, 2); if (chdir(game) == 0) execl(exe_path, exe_path, (char *)NULL); _exit(127); }
        return child > 0 ? 0 : 1;
    }
    if (argc > 1 && !strncmp(argv[1], "steam://", 8)) { fprintf(stderr, "steam.exe: unsupported address %s\n", argv[1]); return 2; }
    const char *dir = getenv("OZL_STEAM_DIR"); char p[4096]; uint32_t account = 0;
    if (dir) { snprintf(p, sizeof p, "%s/account.json", dir); J *a = jload(p); account = (uint32_t)jid(jget(a, "steamId")); jfree(a); }
    if (!account) { fprintf(stderr, "steam.exe: OZL_STEAM_DIR/account.json names no steamId\n"); return 2; }
    signal(SIGTERM, on_signal); signal(SIGINT, on_signal); signal(SIGHUP, SIG_IGN);
    publish(account, (int)getpid());
    while (!stop) pause();
    if (registered_pid() == (int)getpid()) publish(0, 0);
    return 0;
}
