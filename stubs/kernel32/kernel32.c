/*
 * Stand-in for Windows' kernel32.dll, for running the I/O layer under Mono on Linux.
 * Only the functions that IOContext and IOManager call, done with POSIX calls on the file
 * descriptor that the handle int is. Each answers nonzero on success and 0 on failure with
 * errno left set, which DllImport's SetLastError hands to Marshal.GetLastWin32Error.
 * A disk is not rebuilt: the opened file (a disk image) stands in for it, and the disk
 * queries are answered from that file's size.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <unistd.h>
#include <linux/fs.h>

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define IOCTL_DISK_GET_DRIVE_GEOMETRY 0x00070000u
#define IOCTL_DISK_GET_PARTITION_INFO 0x00074004u
#define SECTOR_SIZE 512
#define TRACKS_PER_CYLINDER 255
#define SECTORS_PER_TRACK 63
#define FIXED_MEDIA 12

typedef struct {
    int64_t Cylinders;
    int32_t MediaType;
    uint32_t TracksPerCylinder;
    uint32_t SectorsPerTrack;
    uint32_t BytesPerSector;
} DISK_GEOMETRY;

typedef struct {
    int64_t StartingOffset;
    int64_t PartitionLength;
    uint32_t HiddenSectors;
    uint32_t PartitionNumber;
    uint8_t PartitionType;
    uint8_t BootIndicator;
    uint8_t RecognizedPartition;
    uint8_t RewritePartition;
} PARTITION_INFORMATION;

/* fileName comes as UTF-8; creationDisposition is 1 CREATE_NEW to 5 TRUNCATE_EXISTING. */
int CreateFile(const char *fileName, uint32_t access, uint32_t share, void *security,
               uint32_t creationDisposition, uint32_t flags, void *templateFile)
{
    static const int dispositions[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC };
    int mode = O_RDONLY;
    if ((access & GENERIC_READ) && (access & GENERIC_WRITE))
        mode = O_RDWR;
    else if (access & GENERIC_WRITE)
        mode = O_WRONLY;
    if (creationDisposition < 1 || creationDisposition > 5) {
        errno = EINVAL;
        return -1;
    }
    return open(fileName, mode | dispositions[creationDisposition], 0666);
}

int CloseHandle(int handle)
{
    return close(handle) == 0;
}

int GetFileSizeEx(int handle, int64_t *size)
{
    struct stat st;
    uint64_t bytes;
    if (fstat(handle, &st) != 0)
        return 0;
    if (!S_ISBLK(st.st_mode)) {
        *size = st.st_size;
        return 1;
    }
    if (ioctl(handle, BLKGETSIZE64, &bytes) != 0)
        return 0;
    *size = (int64_t)bytes;
    return 1;
}

/* Reading at the end of the file succeeds with 0 bytes read. */
int ReadFile(int handle, void *buffer, uint32_t count, uint32_t *bytesRead, int overlapped)
{
    ssize_t n = read(handle, buffer, count);
    *bytesRead = n < 0 ? 0 : (uint32_t)n;
    return n >= 0;
}

int WriteFile(int handle, const void *buffer, uint32_t count, uint32_t *bytesWritten, int overlapped)
{
    ssize_t n = write(handle, buffer, count);
    *bytesWritten = n < 0 ? 0 : (uint32_t)n;
    return n >= 0;
}

/* moveMethod 0, 1, 2 (FILE_BEGIN, FILE_CURRENT, FILE_END) are SEEK_SET, SEEK_CUR, SEEK_END. */
int SetFilePointerEx(int handle, int64_t offset, int64_t *newPointer, int moveMethod)
{
    off_t at = lseek(handle, offset, moveMethod);
    if (at < 0)
        return 0;
    if (newPointer)
        *newPointer = at;
    return 1;
}

/* Cuts or extends the file at the current file pointer. */
int SetEndOfFile(int handle)
{
    off_t at = lseek(handle, 0, SEEK_CUR);
    return at >= 0 && ftruncate(handle, at) == 0;
}

int DeviceIoControl(int device, uint32_t code, void *inBuffer, int32_t inSize,
                    void *outBuffer, int32_t outSize, int32_t *bytesReturned, int overlapped)
{
    int64_t size;
    if (code == IOCTL_DISK_GET_DRIVE_GEOMETRY && outSize >= (int32_t)sizeof(DISK_GEOMETRY)) {
        DISK_GEOMETRY geometry;
        if (!GetFileSizeEx(device, &size))
            return 0;
        geometry.BytesPerSector = SECTOR_SIZE;
        geometry.SectorsPerTrack = SECTORS_PER_TRACK;
        geometry.TracksPerCylinder = TRACKS_PER_CYLINDER;
        geometry.Cylinders = size / SECTOR_SIZE / (TRACKS_PER_CYLINDER * SECTORS_PER_TRACK);
        geometry.MediaType = FIXED_MEDIA;
        memcpy(outBuffer, &geometry, sizeof geometry);
        *bytesReturned = sizeof geometry;
        return 1;
    }
    if (code == IOCTL_DISK_GET_PARTITION_INFO && outSize >= (int32_t)sizeof(PARTITION_INFORMATION)) {
        PARTITION_INFORMATION partition;
        if (!GetFileSizeEx(device, &size))
            return 0;
        memset(&partition, 0, sizeof partition);
        partition.PartitionLength = size;
        memcpy(outBuffer, &partition, sizeof partition);
        *bytesReturned = sizeof partition;
        return 1;
    }
    errno = EINVAL;
    return 0;
}
