/*
 * Stand-in for the server engine's native helper (SPSDiscovery_x64.dll), built with gcc as a
 * shared library of that name. The engine it reads is described by the environment variable
 * SPS_FW: version blocks, operational first, then recovery, comma-separated, each as
 * MajorHi.MajorLo.Minor.HotFix.BuildNo (e.g. 4.10.1.4.339,4.10.1.4.339). SPS_FWSTS1 holds the
 * first firmware status register (e.g. 0x000F0000). With SPS_FW unset there is no server engine.
 * Only the entry points that DiscoveryTool calls are here.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t BOOL;

/* The layout of MkhiHeci.FW_VERSION_BLOCK. */
typedef struct {
    uint16_t Minor;
    uint8_t MajorHi;
    uint8_t MajorLo;
    uint16_t BuildNo;
    uint16_t HotFix;
} FW_VERSION_BLOCK;

static int read_block(const char *text, FW_VERSION_BLOCK *block)
{
    unsigned majorHi, majorLo, minor, hotFix, buildNo;
    if (sscanf(text, "%u.%u.%u.%u.%u", &majorHi, &majorLo, &minor, &hotFix, &buildNo) != 5)
        return 0;
    block->MajorHi = (uint8_t)majorHi;
    block->MajorLo = (uint8_t)majorLo;
    block->Minor = (uint16_t)minor;
    block->HotFix = (uint16_t)hotFix;
    block->BuildNo = (uint16_t)buildNo;
    return 1;
}

BOOL SPS_Initialize(void)
{
    return getenv("SPS_FW") != NULL;
}

BOOL SPS_Deinitialize(void)
{
    return 1;
}

BOOL SPS_GetFwStatus(uint32_t *fwSts1, uint32_t *fwSts2)
{
    const char *sts1 = getenv("SPS_FWSTS1");
    *fwSts1 = sts1 ? (uint32_t)strtoul(sts1, NULL, 0) : 0;
    *fwSts2 = 0;
    return sts1 != NULL;
}

BOOL SPS_GetFwVersion(FW_VERSION_BLOCK *rcv, FW_VERSION_BLOCK *opr)
{
    const char *fw = getenv("SPS_FW");
    const char *recovery = fw ? strchr(fw, ',') : NULL;
    memset(rcv, 0, sizeof *rcv);
    if (!fw || !read_block(fw, opr))
        return 0;
    return !recovery || read_block(recovery + 1, rcv);
}
