/* Stand-in for Windows' kernel32.dll, which Mono on Linux lacks and Program.AttachedConsole calls.
   Built to stubs/kernel32.so and loaded with LD_PRELOAD, it answers as a process already attached to
   its parent's console, so console output stays on the process's own standard output. */
#define INVALID ((void *)-1)

int AttachConsole(unsigned pid) { return 1; }
int AllocConsole(void) { return 1; }
int FreeConsole(void) { return 1; }
void *GetStdHandle(unsigned std) { return INVALID; }
int SetStdHandle(unsigned std, void *handle) { return 1; }
int GetFileInformationByHandle(void *handle, void *info) { return 0; }

int DuplicateHandle(void *sourceProcess, void *source, void *targetProcess, void **target,
	unsigned access, int inherit, unsigned options)
{
	*target = INVALID;
	return 1;
}
