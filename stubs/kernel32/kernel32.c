/*
 * Stand-in for the two kernel32.dll functions that BatchClass calls, for running under Mono
 * where there is no kernel32.dll. The program's App.config maps kernel32.dll to this library.
 * A process started from a shell already writes to that shell's terminal, so there is no
 * console to attach to or free: AttachConsole reports success and FreeConsole does nothing.
 */
int AttachConsole(unsigned int process_id)
{
    (void)process_id;
    return 1;
}

int FreeConsole(void)
{
    return 1;
}
