/* Stand-in on Linux for the Windows functions that Module calls from KERNEL32, OLEAUT32 and msvcrt (free is libc's own). */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define VT_BSTR 8

typedef struct { unsigned short vt, wReserved[3]; union { char *bstrVal; char bytes[16]; }; } VARIANT;

void InitializeCriticalSection(pthread_mutex_t **cs)
{
    pthread_mutexattr_t attr;
    pthread_mutexattr_init(&attr);
    pthread_mutexattr_settype(&attr, PTHREAD_MUTEX_RECURSIVE);
    *cs = malloc(sizeof(pthread_mutex_t));
    pthread_mutex_init(*cs, &attr);
    pthread_mutexattr_destroy(&attr);
}

void DeleteCriticalSection(pthread_mutex_t **cs)
{
    pthread_mutex_destroy(*cs);
    free(*cs);
    *cs = NULL;
}

void RaiseException(unsigned code, unsigned flags, unsigned nargs, const uintptr_t *args)
{
    fprintf(stderr, "Unhandled exception 0x%08X\n", code);
    abort();
}

unsigned SysStringByteLen(const char *str)
{
    return ((const unsigned *)str)[-1];
}

char *SysAllocStringByteLen(const char *psz, unsigned len)
{
    char *block = sizeof(void *) + 2 + (uint64_t)len > UINT32_MAX ? NULL : malloc(sizeof(void *) + len + 2);
    if (block == NULL)
        return NULL;
    char *str = block + sizeof(void *);
    ((unsigned *)str)[-1] = len;
    memcpy(str, psz, len);
    str[len] = str[len + 1] = 0;
    return str;
}

int VariantCopy(VARIANT *dst, const VARIANT *src)
{
    if (dst == src)
        return 0;
    if (dst->vt == VT_BSTR && dst->bstrVal != NULL)
        free(dst->bstrVal - sizeof(void *));
    dst->vt = 0;
    unsigned short vt = src->vt;
    if (vt > 23 || vt == 9 || vt == 12 || vt == 13 || vt == 15)
        return (int)0x80020008;
    *dst = *src;
    if (vt == VT_BSTR && src->bstrVal != NULL
        && (dst->bstrVal = SysAllocStringByteLen(src->bstrVal, SysStringByteLen(src->bstrVal))) == NULL)
    {
        dst->vt = 0;
        return (int)0x8007000E;
    }
    return 0;
}
