/* Stand-in for kernel32.dll's SetErrorMode, used by SIVCNCrypt when it runs under Mono on a
   system that is not Windows (mapped by SIVCNCrypt.exe.config). There is no error-mode dialog to
   suppress there: it only remembers the mode and returns the previous one, as the real call does. */
static unsigned int error_mode;

unsigned int SetErrorMode(unsigned int mode)
{
    unsigned int previous = error_mode;
    error_mode = mode;
    return previous;
}
