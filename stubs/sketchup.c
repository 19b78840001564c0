/* Stand-in for SketchUp, the CAD host, which is not rebuilt here: a native program that does nothing and
 * stays running until it is closed or killed. start.sh builds it as run/SketchUp/SketchUp <year>/SketchUp.exe,
 * where the updater looks for SketchUp under Mono (ProgramFiles is "" there, so the path is relative). */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
