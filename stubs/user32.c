/* Stand-in for Windows' user32.dll under Mono on Linux: only the entries that Program.cs reaches.
   Under X11 the window manager owns the title bar, so there is no system menu to extend, and
   Program.cs never calls AppendMenu. */
#include <stdint.h>

int SetProcessDpiAwarenessContext(intptr_t context) { return 1; }

intptr_t GetSystemMenu(intptr_t window, int revert) { return 0; }
