/* Stand-in for Windows' ntdll.dll RtlGetVersion: reports Windows 10.0 build 19045 (Win32NT). */
#include <stdint.h>
#include <string.h>

typedef struct {
    int32_t dwOSVersionInfoSize;
    int32_t dwMajorVersion;
    int32_t dwMinorVersion;
    int32_t dwBuildNumber;
    int32_t dwPlatformId;
    uint16_t szCSDVersion[128];
    uint16_t wServicePackMajor;
    uint16_t wServicePackMinor;
    uint16_t wSuiteMask;
    uint8_t wProductType;
    uint8_t wReserved;
} OSVERSIONINFOEX;

int RtlGetVersion(OSVERSIONINFOEX *info)
{
    int32_t size = info->dwOSVersionInfoSize;
    memset(info, 0, sizeof *info);
    info->dwOSVersionInfoSize = size;
    info->dwMajorVersion = 10;
    info->dwMinorVersion = 0;
    info->dwBuildNumber = 19045;
    info->dwPlatformId = 2;
    info->wProductType = 1; /* VER_NT_WORKSTATION */
    return 0;
}
