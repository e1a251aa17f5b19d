/* Stand-in for Windows' user32.dll, which Mono lacks: GetSystemMetrics(index) answers the integer in the
   environment variable SM_<index> (SM_86=1: a tablet PC), and 0 when it is unset, as on a desktop. */
#include <stdio.h>
#include <stdlib.h>

int GetSystemMetrics(int index)
{
    char name[32];
    snprintf(name, sizeof name, "SM_%d", index);
    const char *value = getenv(name);
    return value ? atoi(value) : 0;
}
