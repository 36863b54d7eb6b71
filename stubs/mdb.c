/* Stand-in for mdb.exe, the main program that the updater closes and restarts: it stays open
   until it is closed and does nothing else. */
#include <unistd.h>

int main(void)
{
    for (;;)
    {
        pause();
    }
}
