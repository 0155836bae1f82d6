/*
 * Stand-in for the M2Client game client (an Unreal Engine program that can't be had here).
 * Used by the GameRunner tests: it appends one line with all its arguments to
 * M2Client.log in the game's Saved/Logs folder, the folder GameRunner.LogsDir gives under
 * Mono on Linux ($XDG_DATA_HOME, or ~/.local/share, + /M2Client/Saved/Logs; folders are
 * created), then stays open until it is ended (killed).
 *
 * Build it under the name the installed manifest's Exe gives, inside the game folder. The tests
 * (tests/M2Launcher.Tests/GameTests.cs) do this themselves: they find this file by walking up
 * from the test assembly's folder and run
 *     cc -o <InstallDir>/Juego/Binarios/M2Client.exe stubs/juego/juego.c
 * (Mono names that process "M2Client" and reports its full path, as Windows does).
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* mkdir -p */
static void make_dirs(char *path)
{
    for (char *p = path + 1; *p; p++)
    {
        if (*p != '/') continue;
        *p = 0;
        mkdir(path, 0755);
        *p = '/';
    }
    mkdir(path, 0755);
}

int main(int argc, char **argv)
{
    char dir[4096];
    const char *data = getenv("XDG_DATA_HOME");
    if (data != NULL && data[0] != 0)
        snprintf(dir, sizeof dir, "%s/M2Client/Saved/Logs", data);
    else
        snprintf(dir, sizeof dir, "%s/.local/share/M2Client/Saved/Logs", getenv("HOME") ? getenv("HOME") : ".");
    make_dirs(dir);

    char file[4200];
    snprintf(file, sizeof file, "%s/M2Client.log", dir);
    FILE *f = fopen(file, "a");
    if (f == NULL) { fprintf(stderr, "juego: %s: %s\n", file, strerror(errno)); return 1; }
    fputs("M2Client", f);
    for (int i = 1; i < argc; i++) fprintf(f, " %s", argv[i]);
    fputc('\n', f);
    fclose(f);

    for (;;) pause();
}
