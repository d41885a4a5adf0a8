/* Stand-in for sing-box.exe, the accelerator the setup installs and the client starts: it is not
   rebuilt here. It accepts "run -c CONFIG", fails when CONFIG can't be opened, and otherwise stays
   up until it is killed. Built natively so that it runs under the name sing-box (see README). */
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    if (argc != 4 || strcmp(argv[1], "run") != 0 || strcmp(argv[2], "-c") != 0) {
        fprintf(stderr, "usage: sing-box run -c CONFIG\n");
        return 2;
    }
    FILE *config = fopen(argv[3], "r");
    if (config == NULL) {
        perror(argv[3]);
        return 1;
    }
    fclose(config);
    for (;;) pause();
}
