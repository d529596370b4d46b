/* Stand-in for the game Project Zomboid (ProjectZomboid64.exe), which these machines lack. Built by the build as
   ozl-game; stubs/steam/setup.sh copies it into the game folder as ProjectZomboid64.exe. Like the game's client it
   writes its loading lines into console.txt of the user folder (-cachedir=<folder>, else ~/Zomboid), stays up a while
   (OZL_GAME_SECONDS, default 4) and exits. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
int main(int argc, char **argv) {
  char user[4096], path[4096]; const char *home = getenv("HOME"), *stay = getenv("OZL_GAME_SECONDS");
  snprintf(user, sizeof user, "%s/Zomboid", home ? home : "");
  for (int i = 1; i < argc; i++) if (!strncmp(argv[i], "-cachedir=", 10)) snprintf(user, sizeof user, "%s", argv[i] + 10);
  snprintf(path, sizeof path, "%s/console.txt", user);
  const char *lines[] = { "LOG  : General      f:0> Loading Scripts", "LOG  : General      f:0> Loading Lua" };
  for (int i = 0; i < 2; i++) { FILE *f = fopen(path, "a"); if (f) { fprintf(f, "%s\n", lines[i]); fclose(f); } usleep(500000); }
  sleep(stay ? atoi(stay) : 4);
  return 0;
}
