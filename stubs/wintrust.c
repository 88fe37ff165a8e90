/*
 * Stand-in for Windows' wintrust.dll where there is none (Linux under Mono). This machine has no
 * Windows trust store to check an Authenticode signature against, so WinVerifyTrust answers
 * TRUST_E_NOSIGNATURE (0x800B0100) for every file, and the checker reports the signature as not
 * confirmed. The checker's build compiles it as libwintrust.so where the OS is not Windows, and
 * its App.config maps wintrust.dll to it.
 */
#include <stdint.h>

int32_t WinVerifyTrust(void *hwnd, void *action, void *data)
{
    (void)hwnd; (void)action; (void)data;
    return (int32_t)0x800B0100u;
}
