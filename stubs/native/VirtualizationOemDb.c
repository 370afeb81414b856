/* Stand-in for the OEM database library. It has no database, so it answers 2 (database not
   found) unless the environment variable OEMDB_RESULT gives another code. */
#include <stdint.h>
#include <stdlib.h>

uint32_t EnableVirtualizationOemDb(int32_t stage)
{
    const char *result = getenv("OEMDB_RESULT");
    return result != NULL ? (uint32_t)strtoul(result, NULL, 10) : 2;
}
