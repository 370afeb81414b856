/* Stand-in for the firmware variable calls of Windows' kernel32.dll. A variable is the file
   $SystemRoot/firmware/<Name>-<guid>, the guid without its braces. Without SystemRoot the
   calls fail with error 1, as on a machine without UEFI. Strings arrive as UTF-16; errors are
   left in errno as Win32 codes. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

#define ERROR_INVALID_FUNCTION 1
#define ERROR_WRITE_FAULT 29
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_ENVVAR_NOT_FOUND 203

static size_t append(char *path, size_t length, size_t size, const uint16_t *text)
{
    for (; *text && length + 1 < size; text++)
        if (*text != '{' && *text != '}')
            path[length++] = (char)*text;
    path[length] = '\0';
    return length;
}

/* Fills path with the variable's file; 0 without SystemRoot. */
static int variable_path(const uint16_t *name, const uint16_t *guid, char *path, size_t size)
{
    const char *root = getenv("SystemRoot");
    if (root == NULL) {
        errno = ERROR_INVALID_FUNCTION;
        return 0;
    }
    size_t length = append(path, snprintf(path, size, "%s/firmware/", root), size, name);
    path[length] = '-';
    append(path, length + 1, size, guid);
    return 1;
}

/* Returns the number of bytes read, 0 on failure. */
uint32_t GetFirmwareEnvironmentVariableW(const uint16_t *name, const uint16_t *guid, void *buffer, uint32_t size)
{
    char path[4096];
    if (!variable_path(name, guid, path, sizeof path))
        return 0;
    FILE *file = fopen(path, "rb");
    if (file == NULL) {
        errno = ERROR_ENVVAR_NOT_FOUND;
        return 0;
    }
    size_t length = fread(buffer, 1, size, file);
    int longer = fgetc(file) != EOF;
    fclose(file);
    if (longer) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    return (uint32_t)length;
}

/* Writes the variable; a size of 0 deletes it. */
int SetFirmwareEnvironmentVariableW(const uint16_t *name, const uint16_t *guid, const void *value, uint32_t size)
{
    char path[4096];
    if (!variable_path(name, guid, path, sizeof path))
        return 0;
    if (size == 0) {
        if (unlink(path) == 0)
            return 1;
        errno = ERROR_ENVVAR_NOT_FOUND;
        return 0;
    }
    FILE *file = fopen(path, "wb");
    size_t written = file != NULL ? fwrite(value, 1, size, file) : 0;
    if (file == NULL || fclose(file) != 0 || written != size) {
        errno = ERROR_WRITE_FAULT;
        return 0;
    }
    return 1;
}

int CloseHandle(void *handle)
{
    return 1;
}
