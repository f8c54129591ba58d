/* Stands in for Windows Credential Manager (advapi32.dll) off Windows: CredWrite, CredRead,
   CredDelete and CredFree for generic credentials. Each blob is one file in
   ${XDG_DATA_HOME:-$HOME/.local/share}/wincred/, named after the target with every character
   other than a letter or digit written as %XXXX (its UTF-16 code unit in hex). */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define CRED_TYPE_GENERIC 1

/* CREDENTIALW as LinkKeyStore marshals it (strings are UTF-16 pointers). */
typedef struct {
    uint32_t Flags, Type;
    uint16_t *TargetName, *Comment;
    uint32_t LastWrittenLow, LastWrittenHigh;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    uint16_t *TargetAlias, *UserName;
} Credential;

/* The folder (made if missing when make is set) and the file for a target. 0 on failure. */
static int path_for(const uint16_t *target, char *out, size_t cap, int make)
{
    const char *xdg = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    char dir[4096];
    if (!target || !*target) { errno = EINVAL; return 0; }
    if (xdg && *xdg) snprintf(dir, sizeof dir, "%s", xdg);
    else if (home && *home) snprintf(dir, sizeof dir, "%s/.local/share", home);
    else { errno = ENOENT; return 0; }
    if (make) {
        /* Each missing level of the folder, then wincred itself, private to the user. */
        for (char *p = dir + 1; *p; p++)
            if (*p == '/') { *p = 0; mkdir(dir, 0700); *p = '/'; }
        mkdir(dir, 0700);
    }
    size_t n = (size_t)snprintf(out, cap, "%s/wincred/", dir);
    if (make) { out[n - 1] = 0; mkdir(out, 0700); out[n - 1] = '/'; }
    for (; *target; target++) {
        uint16_t c = *target;
        if (n + 6 >= cap) { errno = ENAMETOOLONG; return 0; }
        if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) out[n++] = (char)c;
        else n += (size_t)snprintf(out + n, cap - n, "%%%04x", c);
    }
    out[n] = 0;
    return 1;
}

int CredWrite(const Credential *c, uint32_t flags)
{
    char path[4096], tmp[4200];
    (void)flags;
    if (!c || c->Type != CRED_TYPE_GENERIC || !path_for(c->TargetName, path, sizeof path, 1)) return 0;
    /* Written beside, then renamed over, so a reader never sees half a blob. */
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    FILE *f = fopen(tmp, "wb");
    if (!f) return 0;
    chmod(tmp, 0600);
    int ok = fwrite(c->CredentialBlob, 1, c->CredentialBlobSize, f) == c->CredentialBlobSize;
    ok = (fclose(f) == 0) && ok;
    if (!ok || rename(tmp, path) != 0) { unlink(tmp); return 0; }
    return 1;
}

int CredRead(const uint16_t *target, uint32_t type, uint32_t flags, Credential **out)
{
    char path[4096];
    struct stat st;
    (void)flags;
    *out = NULL;
    if (type != CRED_TYPE_GENERIC || !path_for(target, path, sizeof path, 0)) return 0;
    FILE *f = fopen(path, "rb");
    if (!f) return 0;   /* errno ENOENT: no such credential */
    if (fstat(fileno(f), &st) != 0) { fclose(f); return 0; }
    size_t tlen = 0, size = (size_t)st.st_size;
    while (target[tlen]) tlen++;
    /* One block: the struct, then the target name, then the blob; CredFree frees it. */
    Credential *c = calloc(1, sizeof *c + (tlen + 1) * 2 + size);
    if (!c) { fclose(f); return 0; }
    c->TargetName = (uint16_t *)(c + 1);
    memcpy(c->TargetName, target, (tlen + 1) * 2);
    c->CredentialBlob = (uint8_t *)(c->TargetName + tlen + 1);
    c->CredentialBlobSize = (uint32_t)size;
    c->Type = CRED_TYPE_GENERIC;
    c->Persist = 2;   /* CRED_PERSIST_LOCAL_MACHINE */
    if (fread(c->CredentialBlob, 1, size, f) != size) { fclose(f); free(c); return 0; }
    fclose(f);
    *out = c;
    return 1;
}

int CredDelete(const uint16_t *target, uint32_t type, uint32_t flags)
{
    char path[4096];
    (void)flags;
    if (type != CRED_TYPE_GENERIC || !path_for(target, path, sizeof path, 0)) return 0;
    return unlink(path) == 0;
}

void CredFree(void *p)
{
    free(p);
}
