/* Stand-in for Windows' kernel32.dll: not Windows. Only the call the status overlay makes first. */
static char self;

void *GetModuleHandleW(const void *name) { (void)name; return &self; }
