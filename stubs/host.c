/* Stand-in for the wallpaper program's executables that the tray launches and kills
   (the main app, the render manager, the render windows, ffplay): it runs until it is killed. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
