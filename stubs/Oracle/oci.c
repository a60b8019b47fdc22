/* Stand-in for the native Oracle client library (libclntsh.so) together with its server: no
   Oracle client or server can be had here. It implements only the OCI calls that Mono's
   System.Data.OracleClient makes to open, describe and close a connection, and accepts the one
   account given as ORACLE_STANDIN=user/password@datasource in the environment. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct handle
{
    int code;
    char msg[128], user[64], pass[64];
} handle;

static int conta(char *user, char *pass, char *ds)
{
    const char *s = getenv("ORACLE_STANDIN");
    return s != NULL && sscanf(s, "%63[^/]/%63[^@]@%63s", user, pass, ds) == 3;
}

static int erro(handle *err, int code, const char *msg)
{
    err->code = code;
    snprintf(err->msg, sizeof err->msg, "ORA-%05d: %s", code, msg);
    return -1;
}

int OCIEnvCreate(void **env, unsigned mode, void *ctx, void *m, void *r, void *f, size_t extra, void **mem)
{
    *env = calloc(1, sizeof(handle));
    return 0;
}

int OCIHandleAlloc(void *parent, void **h, unsigned type, size_t extra, void **mem)
{
    *h = calloc(1, sizeof(handle));
    return 0;
}

/* Handles are kept: finalizers may free them late and in any order. */
int OCIHandleFree(void *h, unsigned type) { return 0; }
int OCISessionEnd(void *svc, void *err, void *sess, unsigned mode) { return 0; }
int OCIServerDetach(void *srv, void *err, unsigned mode) { return 0; }

int OCIServerAttach(handle *srv, handle *err, const char *dblink, int len, unsigned mode)
{
    char user[64], pass[64], ds[64];
    if (!conta(user, pass, ds) || strcasecmp(dblink, ds) != 0)
        return erro(err, 12154, "TNS:could not resolve the connect identifier specified");
    return 0;
}

int OCIAttrSet(handle *h, unsigned type, void *attr, unsigned size, unsigned attrtype, handle *err)
{
    if (attrtype == 22) snprintf(h->user, sizeof h->user, "%s", (char *)attr);
    if (attrtype == 23) snprintf(h->pass, sizeof h->pass, "%s", (char *)attr);
    return 0;
}

int OCISessionBegin(handle *svc, handle *err, handle *sess, unsigned cred, unsigned mode)
{
    char user[64], pass[64], ds[64];
    if (!conta(user, pass, ds) || strcasecmp(sess->user, user) != 0 || strcmp(sess->pass, pass) != 0)
        return erro(err, 1017, "invalid username/password; logon denied");
    return 0;
}

int OCIErrorGet(handle *h, unsigned rec, char *state, int *code, char *buf, unsigned size, unsigned type)
{
    if (rec != 1 || h->code == 0) return 100;
    *code = h->code;
    snprintf(buf, size, "%s", h->msg);
    return 0;
}

int OCIServerVersion(handle *h, handle *err, char *buf, unsigned size, unsigned char type)
{
    snprintf(buf, size, "Oracle stand-in 1.0");
    return 0;
}

/* The texts here are ASCII, so each byte becomes one UTF-16 unit. */
int OCICharSetToUnicode(void *env, unsigned short *dst, size_t dstlen, const char *src, size_t srclen, size_t *rsize)
{
    size_t n = strnlen(src, srclen);
    for (size_t i = 0; dst != NULL && i < n && i < dstlen; i++) dst[i] = (unsigned char)src[i];
    *rsize = n;
    return 0;
}
