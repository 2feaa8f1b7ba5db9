/*
 * Stand-in for the FTDI D2XX driver (FTD2XX.dll) and its devices, for the tests and the example:
 * neither the driver nor a device can be had here. It is not the driver. Built beside a program as
 * libFTD2XX.dll.so, which Mono loads for DllImport("FTD2XX.dll"), it has only the calls that
 * FtdiDevice makes.
 *
 * The attached devices are the serial numbers that the environment variable FTD2XX_DEVICES lists,
 * separated by commas, read at each open; a device's index is its place in that list. Each device
 * is a loopback, its TX wired to its own RX: what FT_Write sends comes back into its receive queue.
 */
#include <pthread.h>
#include <stdlib.h>
#include <string.h>

/* Status codes, in the order of FtdiDevice.STATUS */
enum { FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR, FT_INSUFFICIENT_RESOURCES };

#define FT_OPEN_BY_SERIAL_NUMBER 1
#define FT_PURGE_RX 1
#define FT_EVENT_RXCHAR 1
#define MAX_DEVICES 16

/* Mono's embedding API, exported by the mono executable that loads this library */
extern void *mono_get_corlib(void);
extern void *mono_class_from_name(void *image, const char *name_space, const char *name);
extern void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
extern void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);

struct device
{
    void *handle; /* NULL while the device is closed */
    char serial[64];
    unsigned char *rx;
    int rx_count;
    int rx_size;
    void *rx_event;
};

static struct device devices[MAX_DEVICES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;

/* The open device of a handle, or NULL; called with lock held */
static struct device *find(void *handle)
{
    for (int i = 0; handle != NULL && i < MAX_DEVICES; i++)
    {
        if (devices[i].handle == handle)
        {
            return &devices[i];
        }
    }
    return NULL;
}

/* Takes lock and returns the open device of a handle; returns NULL without the lock */
static struct device *acquire(void *handle)
{
    pthread_mutex_lock(&lock);
    struct device *d = find(handle);
    if (d == NULL)
    {
        pthread_mutex_unlock(&lock);
    }
    return d;
}

/* Opens the listed device named by its serial number or, where serial is NULL, by its index */
static unsigned int open_device(const char *serial, int index, void **handle)
{
    const char *list = getenv("FTD2XX_DEVICES");
    char name[sizeof devices[0].serial];
    int found = 0;

    for (int i = 0; !found && list != NULL && *list != '\0'; i++)
    {
        size_t length = strcspn(list, ",");
        if (length < sizeof name)
        {
            memcpy(name, list, length);
            name[length] = '\0';
            found = serial != NULL ? strcmp(name, serial) == 0 : i == index;
        }
        list += length + (list[length] == ',');
    }
    if (!found)
    {
        return FT_DEVICE_NOT_FOUND;
    }

    pthread_mutex_lock(&lock);
    struct device *slot = NULL;
    for (int i = 0; i < MAX_DEVICES; i++)
    {
        if (devices[i].handle != NULL && strcmp(devices[i].serial, name) == 0)
        {
            pthread_mutex_unlock(&lock);
            return FT_DEVICE_NOT_OPENED;
        }
        if (devices[i].handle == NULL && slot == NULL)
        {
            slot = &devices[i];
        }
    }
    if (slot == NULL)
    {
        pthread_mutex_unlock(&lock);
        return FT_INSUFFICIENT_RESOURCES;
    }
    strcpy(slot->serial, name);
    slot->rx_count = 0;
    slot->rx_event = NULL;
    /* A handle is an address, as the driver's are: in a 64-bit process it takes all 64 bits */
    slot->handle = *handle = malloc(1);
    pthread_mutex_unlock(&lock);
    return FT_OK;
}

unsigned int FT_Open(int deviceNumber, void **ftHandle)
{
    return open_device(NULL, deviceNumber, ftHandle);
}

unsigned int FT_OpenEx(const char *pvArg1, unsigned int dwFlags, void **ftHandle)
{
    return dwFlags == FT_OPEN_BY_SERIAL_NUMBER ? open_device(pvArg1, 0, ftHandle) : FT_DEVICE_NOT_FOUND;
}

unsigned int FT_Close(void *ftHandle)
{
    struct device *d = acquire(ftHandle);
    if (d == NULL)
    {
        return FT_INVALID_HANDLE;
    }
    free(d->handle);
    d->handle = NULL;
    /* Wakes the reads that wait on this device, and they fail */
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return FT_OK;
}

unsigned int FT_Write(void *ftHandle, const unsigned char *lpBuffer, int dwBytesToWrite, int *lpdwBytesWritten)
{
    struct device *d = acquire(ftHandle);
    if (d == NULL)
    {
        return FT_INVALID_HANDLE;
    }
    if (d->rx_count + dwBytesToWrite > d->rx_size)
    {
        d->rx_size = 2 * (d->rx_count + dwBytesToWrite);
        d->rx = realloc(d->rx, d->rx_size);
    }
    memcpy(d->rx + d->rx_count, lpBuffer, dwBytesToWrite);
    d->rx_count += dwBytesToWrite;
    *lpdwBytesWritten = dwBytesToWrite;
    void *event = d->rx_event;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);

    if (event != NULL && dwBytesToWrite > 0)
    {
        /* The event is a Mono wait handle: corlib's own call sets it */
        void *klass = mono_class_from_name(mono_get_corlib(), "System.Threading", "NativeEventCalls");
        void *args[] = { &event };
        mono_runtime_invoke(mono_class_get_method_from_name(klass, "SetEvent_internal", 1), NULL, args, NULL);
    }
    return FT_OK;
}

/* Has no read timeout: waits until nBufferSize bytes are queued, or the device is closed */
unsigned int FT_Read(void *ftHandle, unsigned char *lpBuffer, int nBufferSize, int *lpBytesReturned)
{
    struct device *d;
    *lpBytesReturned = 0;
    pthread_mutex_lock(&lock);
    while ((d = find(ftHandle)) != NULL && d->rx_count < nBufferSize)
    {
        pthread_cond_wait(&changed, &lock);
    }
    if (d == NULL)
    {
        pthread_mutex_unlock(&lock);
        return FT_INVALID_HANDLE;
    }
    memcpy(lpBuffer, d->rx, nBufferSize);
    memmove(d->rx, d->rx + nBufferSize, d->rx_count - nBufferSize);
    d->rx_count -= nBufferSize;
    *lpBytesReturned = nBufferSize;
    pthread_mutex_unlock(&lock);
    return FT_OK;
}

unsigned int FT_GetQueueStatus(void *ftHandle, int *lpdwAmountInRxQueue)
{
    struct device *d = acquire(ftHandle);
    if (d == NULL)
    {
        return FT_INVALID_HANDLE;
    }
    *lpdwAmountInRxQueue = d->rx_count;
    pthread_mutex_unlock(&lock);
    return FT_OK;
}

unsigned int FT_ResetDevice(void *ftHandle)
{
    struct device *d = acquire(ftHandle);
    if (d == NULL)
    {
        return FT_INVALID_HANDLE;
    }
    pthread_mutex_unlock(&lock);
    return FT_OK;
}

/* TX has nothing to drop: a write reaches the receive queue at once */
unsigned int FT_Purge(void *ftHandle, unsigned char mask)
{
    struct device *d = acquire(ftHandle);
    if (d == NULL)
    {
        return FT_INVALID_HANDLE;
    }
    if (mask & FT_PURGE_RX)
    {
        d->rx_count = 0;
    }
    pthread_mutex_unlock(&lock);
    return FT_OK;
}

unsigned int FT_SetEventNotification(void *ftHandle, unsigned int mask, void *param)
{
    struct device *d = acquire(ftHandle);
    if (d == NULL)
    {
        return FT_INVALID_HANDLE;
    }
    d->rx_event = (mask & FT_EVENT_RXCHAR) ? param : NULL;
    pthread_mutex_unlock(&lock);
    return FT_OK;
}
