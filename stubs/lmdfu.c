/*
 * Stand-in for TI's lmdfu.dll and the incubator's USB DFU boot loader behind it; not the real
 * library. Built as liblmdfu.so, Mono loads it for [DllImport("lmdfu.dll")] when its folder is
 * on LD_LIBRARY_PATH. The device is there while LMDFU_FLASH names a file: that file is its
 * flash memory (made full of 0xFF up to the flash top when missing).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define DFU_OK 0
#define DFU_ERR_HANDLE -1
#define DFU_ERR_NOT_FOUND -3
#define DFU_ERR_INVALID_FORMAT -6
#define DFU_ERR_INVALID_ADDR -7
#define DFU_ERR_VERIFY_FAIL -14

#define BLOCK_SIZE 1024
#define NUM_BLOCKS 256
#define FLASH_TOP 0x40000
#define APP_START 0x2800

/* Same layout as tLMDFUDeviceInfo in TexasDFU.cs */
typedef struct {
    uint16_t usVID, usPID, usDevice, usDetachTimeOut, usTransferSize;
    unsigned char ucDFUAttributes, ucManufacturerString, ucProductString, ucSerialString,
        ucDFUInterfaceString;
    unsigned char bSupportsStellarisExtensions, bDFUMode;
    uint32_t ulPartNumber;
    signed char cRevisionMajor, cRevisionMinor;
    char pcPartNumber[10];
} tLMDFUDeviceInfo;

typedef struct {
    uint16_t usFlashBlockSize, usNumFlashBlocks;
    uint32_t ulFlashTop, ulAppStartAddr;
} tLMDFUParams;

static FILE *flash;         /* the open device's flash file */
static uintptr_t handle;    /* 0 while no device is open */
static uintptr_t nextHandle = 1;

int LMDFUInit(void) { return DFU_OK; }

int LMDFUDeviceOpen(int iDeviceIndex, tLMDFUDeviceInfo *psDevInfo, void **phHandle)
{
    const char *path = getenv("LMDFU_FLASH");
    if (path == NULL || iDeviceIndex != 0)
        return DFU_ERR_NOT_FOUND;
    if (flash != NULL)
        fclose(flash);
    flash = fopen(path, "r+b");
    if (flash == NULL) {
        flash = fopen(path, "w+b");
        if (flash == NULL)
            return DFU_ERR_NOT_FOUND;
        for (long i = 0; i < FLASH_TOP; i++)
            fputc(0xFF, flash);
    }
    memset(psDevInfo, 0, sizeof(*psDevInfo));
    psDevInfo->usVID = 0x1CBE;
    psDevInfo->usPID = 0x00FF;
    psDevInfo->bDFUMode = 1;
    handle = nextHandle++;
    *phHandle = (void *)handle;
    return DFU_OK;
}

int LMDFUDeviceOpenCustomized(int iDeviceIndex, tLMDFUDeviceInfo *psDevInfo, void **phHandle,
                              uint16_t dfu_vid, uint16_t dfu_pid, void *dfu_guid)
{
    if (dfu_vid != 0x1CBE || dfu_pid != 0x00FF)
        return DFU_ERR_NOT_FOUND;
    return LMDFUDeviceOpen(iDeviceIndex, psDevInfo, phHandle);
}

static int isOpen(void *hHandle) { return handle != 0 && (uintptr_t)hHandle == handle; }

int LMDFUDeviceClose(void *hHandle, int bReset)
{
    if (!isOpen(hHandle))
        return DFU_ERR_HANDLE;
    fclose(flash);
    flash = NULL;
    handle = 0;
    return DFU_OK;
}

int LMDFUParamsGet(void *hHandle, tLMDFUParams *psParams)
{
    if (!isOpen(hHandle))
        return DFU_ERR_HANDLE;
    psParams->usFlashBlockSize = BLOCK_SIZE;
    psParams->usNumFlashBlocks = NUM_BLOCKS;
    psParams->ulFlashTop = FLASH_TOP;
    psParams->ulAppStartAddr = APP_START;
    return DFU_OK;
}

int LMDFUModeSwitch(void *hHandle) { return isOpen(hHandle) ? DFU_OK : DFU_ERR_HANDLE; }

/* Writes len bytes at addr (0xFF where data is NULL) and, with verify, reads them back */
static int writeFlash(void *hHandle, const unsigned char *data, uint32_t len, uint32_t addr,
                      int bVerify)
{
    if (!isOpen(hHandle))
        return DFU_ERR_HANDLE;
    if (addr < APP_START || (uint64_t)addr + len > FLASH_TOP)
        return DFU_ERR_INVALID_ADDR;
    fseek(flash, addr, SEEK_SET);
    for (uint32_t i = 0; i < len; i++)
        fputc(data ? data[i] : 0xFF, flash);
    fflush(flash);
    if (bVerify) {
        fseek(flash, addr, SEEK_SET);
        for (uint32_t i = 0; i < len; i++)
            if (fgetc(flash) != (data ? data[i] : 0xFF))
                return DFU_ERR_VERIFY_FAIL;
    }
    return DFU_OK;
}

int LMDFUErase(void *hHandle, uint32_t ulStartAddr, uint32_t ulEraseLen, int bVerify,
               int hwndNotify)
{
    return writeFlash(hHandle, NULL, ulEraseLen, ulStartAddr, bVerify);
}

int LMDFUDownloadBin(void *hHandle, unsigned char *pcBinaryImage, uint32_t ulImageLen,
                     uint32_t ulStartAddr, int bVerify, int hwndNotify)
{
    return writeFlash(hHandle, pcBinaryImage, ulImageLen, ulStartAddr, bVerify);
}

/* An image is valid when its last 16 bytes are a DFU suffix: "UFD" and the length 16 */
int LMDFUIsValidImage(void *hHandle, unsigned char *pcDFUImage, uint32_t ulImageLen,
                      int pbTivaFormat)
{
    const unsigned char *suffix;
    if (ulImageLen < 16)
        return DFU_ERR_INVALID_FORMAT;
    suffix = pcDFUImage + ulImageLen - 16;
    if (memcmp(suffix + 8, "UFD", 3) != 0 || suffix[11] != 16)
        return DFU_ERR_INVALID_FORMAT;
    return DFU_OK;
}
