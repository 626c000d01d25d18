/* Stand-in for SaSession.exe, the screen agent that ScreenAgentSvc keeps running in each user
 * session: it runs until the service sets its stop event, then exits. */
#include <unistd.h>
#include "event.h"

int main(void)
{
    char path[4096];
    event_path("Global\\SaStopAllScreenAgentsEvent", path, sizeof path);
    while (access(path, F_OK) != 0)
        usleep(100000);
    return 0;
}
