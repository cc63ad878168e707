/* A stand-in for the Team Developer runtime, the host that owns HSTRINGs, NUMBERs and arrays:
   only the calls SalMail61 makes, and those a test or the example makes as the host.
   Built by gcc into libsalhost.so; SalMail61.dll.config maps the DLLs and ordinals to it. */
#include <stdlib.h>
#include <string.h>

typedef unsigned short WCHAR;

typedef struct
{
    unsigned char numLength;
    unsigned char numValue[24];
} NUMBER;

typedef struct
{
    WCHAR *buffer;
    int length;
} STRING;

typedef struct
{
    unsigned hString;
    NUMBER number;
} ELEMENT;

typedef struct
{
    void *handle;
    int lower;
    int count;
    ELEMENT *elements;
} ARRAY;

static STRING *strings;
static unsigned stringCount;
static ARRAY *arrays;
static int arrayCount;

/* A new HSTRING (*lpHS == 0) or the old one, with a zeroed buffer of length bytes. */
int SWinInitLPHSTRINGParam(unsigned *lpHS, int length)
{
    if (*lpHS == 0)
    {
        strings = realloc(strings, ++stringCount * sizeof(STRING));
        strings[stringCount - 1].buffer = NULL;
        *lpHS = stringCount;
    }
    STRING *s = &strings[*lpHS - 1];
    s->buffer = realloc(s->buffer, length);
    memset(s->buffer, 0, length);
    s->length = length;
    return 1;
}

WCHAR *SWinStringGetBuffer(unsigned hString, int *length)
{
    *length = strings[hString - 1].length;
    return strings[hString - 1].buffer;
}

WCHAR *lstrcpyW(WCHAR *destination, const WCHAR *source)
{
    WCHAR *d = destination;
    while ((*d++ = *source++) != 0)
    {
    }
    return destination;
}

/* A NUMBER of this stand-in's own: the long's bytes. */
void NumLongToNumber(NUMBER *number, int value)
{
    memset(number, 0, sizeof(NUMBER));
    number->numLength = sizeof(int);
    memcpy(number->numValue, &value, sizeof(int));
}

int SWinCvtNumberToLong(NUMBER *number, int *value)
{
    memcpy(value, number->numValue, sizeof(int));
    return 1;
}

static ARRAY *FindArray(void *handle)
{
    for (int i = 0; i < arrayCount; i++)
    {
        if (arrays[i].handle == handle)
        {
            return &arrays[i];
        }
    }
    arrays = realloc(arrays, ++arrayCount * sizeof(ARRAY));
    ARRAY *a = &arrays[arrayCount - 1];
    memset(a, 0, sizeof(ARRAY));
    a->handle = handle;
    return a;
}

int SalSetArrayBounds(void *hArray, int lower, int upper)
{
    ARRAY *a = FindArray(hArray);
    a->lower = lower;
    a->count = upper - lower + 1;
    free(a->elements);
    a->elements = calloc(a->count > 0 ? a->count : 1, sizeof(ELEMENT));
    return 1;
}

static ELEMENT *Element(void *hArray, int index)
{
    ARRAY *a = FindArray(hArray);
    if (index < a->lower || index >= a->lower + a->count)
    {
        return NULL;
    }
    return &a->elements[index - a->lower];
}

int SWinMDArrayPutHString(void *hArray, unsigned hString, int index)
{
    ELEMENT *e = Element(hArray, index);
    if (e == NULL)
    {
        return 0;
    }
    e->hString = hString;
    return 1;
}

int SWinMDArrayPutNumber(void *hArray, NUMBER *number, int index)
{
    ELEMENT *e = Element(hArray, index);
    if (e == NULL)
    {
        return 0;
    }
    e->number = *number;
    return 1;
}

int SWinMDArrayGetHString(void *hArray, unsigned *lpHS, int index)
{
    ELEMENT *e = Element(hArray, index);
    if (e == NULL)
    {
        return 0;
    }
    *lpHS = e->hString;
    return 1;
}

int SWinMDArrayGetNumber(void *hArray, NUMBER *number, int index)
{
    ELEMENT *e = Element(hArray, index);
    if (e == NULL)
    {
        return 0;
    }
    *number = e->number;
    return 1;
}
