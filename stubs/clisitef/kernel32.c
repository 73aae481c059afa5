/*
 * STAND-IN for kernel32.dll's SetDllDirectory, which Linux lacks. Built by build.sh as an ELF
 * shared library named kernel32.dll; it accepts the folder and returns TRUE, since the loader
 * finds CliSiTef32I.dll through LD_LIBRARY_PATH.
 */
int SetDllDirectory(const void *caminho)
{
    (void)caminho;
    return 1;
}

int SetDllDirectoryW(const void *caminho)
{
    (void)caminho;
    return 1;
}
