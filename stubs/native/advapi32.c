/* STAND-IN for Windows' advapi32.dll registry calls, built as libadvapi32.so beside the program.
   Linux has no native registry to open: RegOpenKeyEx answers ERROR_FILE_NOT_FOUND, and the reads
   answer ERROR_INVALID_HANDLE, as Windows does for a key that is not there. */
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6

int RegOpenKeyEx(void *hKey, const char *subKey, int options, int samDesired, void **result)
{
    *result = 0;
    return ERROR_FILE_NOT_FOUND;
}

int RegQueryValueEx(void *hKey, const char *valueName, void *reserved, int *type, void *data, int *size)
{
    return ERROR_INVALID_HANDLE;
}

int RegEnumValue(void *hKey, int index, char *valueName, int *valueNameSize, void *reserved, void *type, void *data, void *dataSize)
{
    return ERROR_INVALID_HANDLE;
}

