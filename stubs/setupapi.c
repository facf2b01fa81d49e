/*
 * Camera stand-in (not the vendor's driver): a small library, built as libsetupapi.so, that answers
 * the Win32 calls which DsCamUpdater declares in src/DsCamUpdater/Models/USBInterfaceDef.cs as the camera's
 * USB driver would, so that the program's own code runs on a machine without the camera or Windows.
 * Exports setupapi's SetupDiGetClassDevsW, SetupDiEnumDeviceInterfaces, SetupDiGetDeviceInterfaceDetailW,
 * SetupDiDestroyDeviceInfoList, and kernel32's CreateFileW, CloseHandle, GetLastError, DeviceIoControl,
 * CreateEventW, GetOverlappedResult. Every call completes at once, but for a GET_REQUEST while `pending` is there.
 *
 * The camera's state lives in the folder that the environment variable DSCAM_DEVICE names:
 *   product             the plugged camera's USB product id in hex; no file, no camera
 *   cur-<wIndex>.bin    the bytes that GET_REQUEST answers for that wIndex (cut or padded with zeros)
 *   sysdata-<sel>.bin   written by SET_SYSTEMDATA with the bytes that the camera received
 *   busreset            while it is there, the next GET_BUS_RESET_EVENT reports a reset and removes it;
 *                       the handles opened before the reset no longer reach the camera
 *   pending             while it is there, a GET_REQUEST with an OVERLAPPED is left pending (ERROR_IO_PENDING);
 *                       the camera answers it when GetOverlappedResult waits on that same OVERLAPPED
 * A handle that CloseHandle has closed no longer reaches anything.
 *
 * Build: gcc -shared -fPIC -o stubs/libsetupapi.so stubs/setupapi.c
 */
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;
typedef uint16_t WCHAR;

#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_WRITE_FAULT 29
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define ERROR_INVALID_USER_BUFFER 1784
#define ERROR_IO_INCOMPLETE 996
#define ERROR_IO_PENDING 997
#define STATUS_PENDING 0x103

/* CTL_CODE(0x22, n, METHOD_BUFFERED, FILE_ANY_ACCESS) */
#define IOCTL(n) ((0x22u << 16) | ((n) << 2))
#define IOCTL_SET_TIMEOUT_INFO IOCTL(0)
#define IOCTL_SET_SYSTEMDATA IOCTL(20)
#define IOCTL_GET_REQUEST IOCTL(23)
#define IOCTL_GET_LAST_ERROR IOCTL(25)
#define IOCTL_GET_VERSION IOCTL(26)
#define IOCTL_GET_BUS_RESET_EVENT IOCTL(33)

#define USB_VERSION 0x0300
#define DRIVER_VERSION 0x00010000

/* Windows' layouts */
typedef struct { DWORD cbSize; uint8_t InterfaceClassGuid[16]; DWORD Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { DWORD cbSize; WCHAR DevicePath[1]; } SP_DEVICE_INTERFACE_DETAIL_DATA_W;
typedef struct { uintptr_t Internal, InternalHigh; DWORD Offset, OffsetHigh; HANDLE hEvent; } OVERLAPPED;

/* The driver's buffers, as USBInterfaceDef lays them out */
typedef struct { uint16_t wUSBVersion; int16_t wProductId; DWORD dwDriverVersion; } st_Version;
typedef struct { uint8_t bmRequestType, bRequest; uint16_t wValue, wIndex, wLength; } st_getRequestParam;
typedef struct { DWORD dwSize; uint8_t eSelector; const void *pGetData; } st_SetSystemDataParam;
typedef struct { DWORD dwCamaraStatus, dwUsbStatus, dwDriverStatus; } st_LastErrorInfo;
typedef struct { uint8_t bEventCode; } ResetCompleteEventInfo;

static __thread DWORD last_error;
static DWORD driver_status; /* the error of the last IOCTL that failed */
static intptr_t next_handle = 0x100;
static intptr_t first_live_handle; /* a bus reset re-enumerates the camera: older handles are gone */
static unsigned char closed_handles[65536]; /* by handle number: the handles that CloseHandle closed */
/* the GET_REQUEST left pending, until GetOverlappedResult waits on its OVERLAPPED */
static struct { OVERLAPPED *overlapped; st_getRequestParam param; uint8_t *out; DWORD out_size; } pending;

/* Mono's Marshal.GetLastWin32Error reads errno */
static BOOL fail(DWORD error)
{
    last_error = error;
    errno = (int)error;
    return 0;
}

static HANDLE new_handle(void)
{
    return (HANDLE)__sync_fetch_and_add(&next_handle, 1);
}

static BOOL valid(HANDLE h)
{
    uintptr_t n = (uintptr_t)h;
    return h != NULL && h != INVALID_HANDLE_VALUE && !(n < sizeof closed_handles && closed_handles[n]);
}

/* <DSCAM_DEVICE>/<name>; 0 when DSCAM_DEVICE is not set */
static int state_path(char *buf, size_t size, const char *name)
{
    const char *dir = getenv("DSCAM_DEVICE");
    return dir != NULL && snprintf(buf, size, "%s/%s", dir, name) < (int)size;
}

/* the plugged camera's product id, or -1 when none is plugged */
static long plugged_product(void)
{
    char path[4096];
    unsigned int product;
    FILE *f;
    if (!state_path(path, sizeof path, "product") || (f = fopen(path, "r")) == NULL)
        return -1;
    int n = fscanf(f, "%x", &product);
    fclose(f);
    return n == 1 ? (long)product : -1;
}

static size_t device_path(WCHAR *out, long product)
{
    char path[64];
    size_t i, n = (size_t)snprintf(path, sizeof path, "\\\\?\\dscam#pid_%04lx", product);
    for (i = 0; out != NULL && i <= n; i++)
        out[i] = (WCHAR)path[i];
    return n;
}

/* ---------------- setupapi ---------------- */

HANDLE SetupDiGetClassDevsW(const void *class_guid, const WCHAR *enumerator, void *hwnd, DWORD flags)
{
    return new_handle();
}

BOOL SetupDiEnumDeviceInterfaces(HANDLE set, void *devinfo, const uint8_t *guid, DWORD index,
                                 SP_DEVICE_INTERFACE_DATA *data)
{
    if (!valid(set))
        return fail(ERROR_INVALID_HANDLE);
    if (data == NULL || data->cbSize != sizeof *data)
        return fail(ERROR_INVALID_PARAMETER);
    if (index > 0 || plugged_product() < 0)
        return fail(ERROR_NO_MORE_ITEMS);
    memcpy(data->InterfaceClassGuid, guid, 16);
    data->Flags = 1; /* SPINT_ACTIVE */
    return 1;
}

BOOL SetupDiGetDeviceInterfaceDetailW(HANDLE set, SP_DEVICE_INTERFACE_DATA *data, SP_DEVICE_INTERFACE_DETAIL_DATA_W *detail,
                                      DWORD detail_size, DWORD *required_size, void *devinfo)
{
    long product = plugged_product();
    if (!valid(set))
        return fail(ERROR_INVALID_HANDLE);
    if (product < 0)
        return fail(ERROR_NO_MORE_ITEMS);
    DWORD need = (DWORD)(offsetof(SP_DEVICE_INTERFACE_DETAIL_DATA_W, DevicePath) + (device_path(NULL, product) + 1) * sizeof(WCHAR));
    if (required_size != NULL)
        *required_size = need;
    if (detail == NULL || detail_size < need)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    if (detail->cbSize != sizeof *detail)
        return fail(ERROR_INVALID_USER_BUFFER);
    device_path(detail->DevicePath, product);
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(HANDLE set)
{
    return valid(set) ? 1 : fail(ERROR_INVALID_HANDLE);
}

/* ---------------- kernel32 ---------------- */

DWORD GetLastError(void)
{
    return last_error;
}

HANDLE CreateFileW(const WCHAR *file_name, DWORD access, DWORD share, void *security, DWORD creation, DWORD flags, HANDLE template_file)
{
    WCHAR path[64];
    long product = plugged_product();
    if (product >= 0 && file_name != NULL)
    {
        size_t n = device_path(path, product);
        if (memcmp(file_name, path, (n + 1) * sizeof(WCHAR)) == 0)
            return new_handle();
    }
    last_error = ERROR_FILE_NOT_FOUND;
    return INVALID_HANDLE_VALUE;
}

BOOL CloseHandle(HANDLE h)
{
    uintptr_t n = (uintptr_t)h;
    if (!valid(h))
        return fail(ERROR_INVALID_HANDLE);
    if (n < sizeof closed_handles)
        closed_handles[n] = 1;
    return 1;
}

HANDLE CreateEventW(void *attributes, BOOL manual_reset, BOOL initial_state, const WCHAR *name)
{
    return new_handle();
}

static BOOL driver_fail(DWORD error)
{
    driver_status = error;
    return fail(error);
}

static BOOL set_system_data(const st_SetSystemDataParam *param)
{
    char name[32], path[4096];
    FILE *f;
    snprintf(name, sizeof name, "sysdata-%u.bin", param->eSelector);
    if (param->pGetData == NULL || !state_path(path, sizeof path, name) || (f = fopen(path, "wb")) == NULL)
        return driver_fail(ERROR_WRITE_FAULT);
    size_t written = fwrite(param->pGetData, 1, param->dwSize, f);
    fclose(f);
    return written == param->dwSize ? 1 : driver_fail(ERROR_WRITE_FAULT);
}

static BOOL get_request(const st_getRequestParam *param, uint8_t *out, DWORD out_size)
{
    char name[32], path[4096];
    FILE *f;
    size_t length = param->wLength < out_size ? param->wLength : out_size;
    snprintf(name, sizeof name, "cur-%u.bin", param->wIndex);
    if (out == NULL || !state_path(path, sizeof path, name) || (f = fopen(path, "rb")) == NULL)
        return driver_fail(ERROR_GEN_FAILURE); /* the camera stalls a request it does not know */
    memset(out, 0, length);
    fread(out, 1, length, f);
    fclose(f);
    return 1;
}

BOOL GetOverlappedResult(HANDLE h, OVERLAPPED *overlapped, DWORD *transferred, BOOL wait)
{
    if (!valid(h))
        return fail(ERROR_INVALID_HANDLE);
    if (overlapped->Internal == STATUS_PENDING)
    {
        if (!wait || overlapped != pending.overlapped)
            return fail(ERROR_IO_INCOMPLETE);
        pending.overlapped = NULL;
        overlapped->Internal = get_request(&pending.param, pending.out, pending.out_size) ? 0 : driver_status;
    }
    return overlapped->Internal == 0 ? 1 : fail((DWORD)overlapped->Internal);
}

BOOL DeviceIoControl(HANDLE device, DWORD code, void *in, DWORD in_size, void *out, DWORD out_size,
                     DWORD *bytes_returned, void *overlapped)
{
    char path[4096];
    int reset;
    long product = plugged_product();
    if (!valid(device))
        return fail(ERROR_INVALID_HANDLE);
    if (product < 0 || (intptr_t)device < first_live_handle)
        return fail(ERROR_DEVICE_NOT_CONNECTED);

    switch (code)
    {
    case IOCTL_SET_TIMEOUT_INFO:
        if (in == NULL || in_size < sizeof(DWORD))
            return driver_fail(ERROR_INVALID_PARAMETER);
        return 1;
    case IOCTL_SET_SYSTEMDATA:
        if (in == NULL || in_size < sizeof(st_SetSystemDataParam))
            return driver_fail(ERROR_INVALID_PARAMETER);
        return set_system_data(in);
    case IOCTL_GET_REQUEST:
        if (in == NULL || in_size < sizeof(st_getRequestParam))
            return driver_fail(ERROR_INVALID_PARAMETER);
        if (overlapped != NULL && state_path(path, sizeof path, "pending") && access(path, F_OK) == 0)
        {
            pending.overlapped = overlapped;
            pending.param = *(const st_getRequestParam *)in;
            pending.out = out;
            pending.out_size = out_size;
            pending.overlapped->Internal = STATUS_PENDING;
            return fail(ERROR_IO_PENDING);
        }
        return get_request(in, out, out_size);
    case IOCTL_GET_LAST_ERROR:
        if (out == NULL || out_size < sizeof(st_LastErrorInfo))
            return driver_fail(ERROR_INSUFFICIENT_BUFFER);
        *(st_LastErrorInfo *)out = (st_LastErrorInfo){0, 0, driver_status};
        return 1;
    case IOCTL_GET_VERSION:
        if (out == NULL || out_size < sizeof(st_Version))
            return driver_fail(ERROR_INSUFFICIENT_BUFFER);
        *(st_Version *)out = (st_Version){USB_VERSION, (int16_t)product, DRIVER_VERSION};
        return 1;
    case IOCTL_GET_BUS_RESET_EVENT:
        if (out == NULL || out_size < sizeof(ResetCompleteEventInfo))
            return driver_fail(ERROR_INSUFFICIENT_BUFFER);
        reset = state_path(path, sizeof path, "busreset") && unlink(path) == 0;
        if (reset)
            first_live_handle = next_handle;
        ((ResetCompleteEventInfo *)out)->bEventCode = (uint8_t)reset;
        return 1;
    default:
        return driver_fail(ERROR_INVALID_FUNCTION);
    }
}
