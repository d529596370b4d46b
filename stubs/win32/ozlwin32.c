/* Stand-in for the Windows system libraries (kernel32, user32, shell32) that the launcher calls, for running it under
   Mono on Linux. Each entry point does the Linux equivalent of what Windows does; dllmap entries in the programs'
   .config files route the unchanged DllImports here. Built by the build (see build/OZL.props) with the C compiler. */
#include <stdint.h>

/* shell32!SetCurrentProcessExplicitAppUserModelID: Linux has no taskbar application id; the call succeeds (S_OK). */
int32_t ozl_SetCurrentProcessExplicitAppUserModelID(const uint16_t *appId) { (void)appId; return 0; }
