/* Shared by the stand-ins: a named event is set while the file that this names exists. */
#include <stdio.h>
#include <stdlib.h>

static void event_path(const char *name, char *path, size_t size)
{
    const char *dir = getenv("WIN32_EVENT_DIR");
    int n = snprintf(path, size, "%s/", dir ? dir : "/tmp");
    for (; *name && (size_t)n < size - 1; name++)
        path[n++] = (*name == '\\' || *name == '/') ? '_' : *name;
    path[n] = 0;
}
