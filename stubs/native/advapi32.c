/* Stand-in for the privilege calls of Windows' advapi32.dll. This machine has no access tokens:
   each call succeeds and leaves error 0. */
#include <errno.h>
#include <stdint.h>

typedef struct {
    int32_t LowPart;
    int32_t HighPart;
} LUID;

int LookupPrivilegeValueW(const uint16_t *systemName, const uint16_t *name, LUID *luid)
{
    errno = 0;
    return 1;
}

int OpenProcessToken(void *process, int32_t desiredAccess, void **token)
{
    *token = process;
    errno = 0;
    return 1;
}

int AdjustTokenPrivileges(void *token, int32_t disableAll, void *newState, int32_t bufferLength,
                          void *previousState, int32_t *returnLength)
{
    errno = 0;
    return 1;
}
