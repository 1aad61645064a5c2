/*
 * STAND-IN of the native signing library (see eusign.h): what it tells of signs without checking
 * them. The stand-in has no screen: the show calls write the record they are given (a sign info
 * or a sender info, the same 164-byte layout) to standard output, one field a line.
 */
#include "eusign.h"

#include <stdio.h>

static const char *const FIELD_NAMES[EU_OWNER_COUNT] = {
    "Issuer", "Issuer CN", "Serial", "Subject", "Subject CN", "Organization", "Unit", "Title", "State",
    "Locality", "Full name", "Address", "Phone", "E-mail", "DNS", "EDRPOU", "DRFO"
};

static void show(const char *title, const void *pInfo)
{
    const EU_SIGN_INFO *info = pInfo;
    printf("%s\n", title);
    if (!info || !info->bFilled) {
        printf("  (no information)\n");
    } else {
        for (int i = 0; i < EU_OWNER_COUNT; i++)
            if (info->owner[i] && *info->owner[i])
                printf("  %s: %s\n", FIELD_NAMES[i], info->owner[i]);
        if (info->bTimeAvail)
            printf("  %s: %04d-%02d-%02d %02d:%02d:%02d UTC\n", info->bTimeStamp ? "Time stamp" : "Signing time",
                   info->time.wYear, info->time.wMonth, info->time.wDay, info->time.wHour, info->time.wMinute,
                   info->time.wSecond);
    }
    fflush(stdout);
}

EU_EXPORT void EUShowSignInfo(const void *pSignInfo)
{
    show("Signer", pSignInfo);
}

EU_EXPORT void EUShowSenderInfo(const void *pSenderInfo)
{
    show("Sender", pSenderInfo);
}

/* The answer is the result: 1 when the bytes are signed data of ours, else 0. */
EU_EXPORT int EUIsSignedData(const void *pData, int nDataLength)
{
    eu_signed sd;
    return pData && nDataLength > 0 && eu_signed_parse(pData, (size_t)nDataLength, &sd) == EU_OK;
}
