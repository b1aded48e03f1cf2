/* Stand-in for Windows' setupapi.dll, built as libsetupapi.so into the program's folder, where
   Mono finds DriverStatus's DllImport: no device install is ever pending on this machine. */
unsigned int CMP_WaitNoPendingInstallEvents(unsigned int timeout)
{
    (void)timeout;
    return 0;
}
