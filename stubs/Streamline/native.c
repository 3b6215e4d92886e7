/* Stand-in for NVIDIA Streamline's sl.interposer and Windows' kernel32 (not their code): the device SDK isn't here, so
   every Streamline call answers "not supported" (non-zero) and no module is loaded. */
#include <stdbool.h>
#include <stddef.h>

int SL_Initialize(void) { return 1; }
int SL_Shutdown(void) { return 1; }
int SL_SetDLSSMode(bool enable, int qualityMode) { return 1; }
int SL_SetFrameGenerationMode(bool enable) { return 1; }
void *GetModuleHandle(const char *name) { return NULL; }
void *GetModuleHandleA(const char *name) { return NULL; }
