/*
 * Stand-in for the two Windows libraries that the service and its tests call, for running off Windows.
 * Built twice, as libkernel32.dll.so and libCrypt32.dll.so: the names that .NET probes for
 * "kernel32.dll" and "Crypt32.dll".
 *  - kernel32's GetDiskFreeSpaceEx, which FileUploadRepository asks before a download, answered
 *    from statvfs.
 *  - Crypt32's CryptProtectData and CryptUnprotectData, with which the AWS SDK keeps its credential
 *    store. There is no user key to protect with here: both hand the bytes back as they are, in
 *    malloc'd memory, which the SDK frees with Marshal.FreeHGlobal.
 */
#include <stdlib.h>
#include <string.h>
#include <sys/statvfs.h>

typedef struct {
    unsigned int cbData;
    unsigned char *pbData;
} DATA_BLOB;

int GetDiskFreeSpaceEx(const char *directoryName, unsigned long long *freeBytesAvailable,
                       unsigned long long *totalNumberOfBytes, unsigned long long *totalNumberOfFreeBytes)
{
    struct statvfs fileSystem;
    if (statvfs(directoryName, &fileSystem) != 0)
        return 0;
    *freeBytesAvailable = (unsigned long long)fileSystem.f_bavail * fileSystem.f_frsize;
    *totalNumberOfBytes = (unsigned long long)fileSystem.f_blocks * fileSystem.f_frsize;
    *totalNumberOfFreeBytes = (unsigned long long)fileSystem.f_bfree * fileSystem.f_frsize;
    return 1;
}

static int CopyBlob(const DATA_BLOB *dataIn, DATA_BLOB *dataOut)
{
    dataOut->cbData = dataIn->cbData;
    dataOut->pbData = malloc(dataIn->cbData ? dataIn->cbData : 1);
    if (dataOut->pbData == NULL)
        return 0;
    memcpy(dataOut->pbData, dataIn->pbData, dataIn->cbData);
    return 1;
}

int CryptProtectData(const DATA_BLOB *dataIn, const void *description, const DATA_BLOB *entropy,
                     void *reserved, void *prompt, int flags, DATA_BLOB *dataOut)
{
    return CopyBlob(dataIn, dataOut);
}

int CryptUnprotectData(const DATA_BLOB *dataIn, void *description, const DATA_BLOB *entropy,
                       void *reserved, void *prompt, int flags, DATA_BLOB *dataOut)
{
    return CopyBlob(dataIn, dataOut);
}
