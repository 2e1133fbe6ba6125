/* Stand-in for Windows data protection (CryptProtectData and CryptUnprotectData in crypt32.dll, LocalFree
   in kernel32.dll), which Linux lacks. Built as crypt32.dll.so and kernel32.dll.so beside the program.
   A protected blob is a marker, the current user id, then the data, so only the same account can
   unprotect it; a blob without the marker, or of another user, fails with errno set. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { int32_t length; unsigned char *data; } blob;
static const char marker[8] = { 'Z', 'B', 'D', 'P', 'A', 'P', 'I', '1' };
enum { header = sizeof marker + sizeof(uint32_t) };

static int copy_out(const unsigned char *prefix, size_t prefix_length, const unsigned char *data, size_t length, blob *out)
{
    unsigned char *result = malloc(prefix_length + length + 1);
    if (!result) { errno = ENOMEM; return 0; }
    if (prefix_length) memcpy(result, prefix, prefix_length);
    memcpy(result + prefix_length, data, length);
    out->length = (int32_t)(prefix_length + length);
    out->data = result;
    return 1;
}

int CryptProtectData(blob *input, const void *description, void *entropy, void *reserved, void *prompt, int flags, blob *output)
{
    unsigned char prefix[header];
    uint32_t uid = (uint32_t)getuid();
    memcpy(prefix, marker, sizeof marker);
    memcpy(prefix + sizeof marker, &uid, sizeof uid);
    return copy_out(prefix, header, input->data, (size_t)input->length, output);
}

int CryptUnprotectData(blob *input, void *description, void *entropy, void *reserved, void *prompt, int flags, blob *output)
{
    uint32_t uid;
    if (input->length < header || memcmp(input->data, marker, sizeof marker) != 0) { errno = EINVAL; return 0; }
    memcpy(&uid, input->data + sizeof marker, sizeof uid);
    if (uid != (uint32_t)getuid()) { errno = EACCES; return 0; }
    return copy_out(NULL, 0, input->data + header, (size_t)(input->length - header), output);
}

void *LocalFree(void *pointer)
{
    free(pointer);
    return NULL;
}
