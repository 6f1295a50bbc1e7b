/* Stand-in for explorer.exe, the console user's shell: a process named explorer that only waits. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
