/* Stand-in for Windows' user32.dll: not Windows. GetAsyncKeyState answers the keys that the runner
   (or a test) holds down through StandInHoldKey; the status overlay's window calls answer failure, so
   its thread ends with its log line. */
static volatile unsigned char held[256];

void StandInHoldKey(int key, int down) { if (key >= 0 && key < 256) held[key] = down ? 1 : 0; }

short GetAsyncKeyState(int key) { return key >= 0 && key < 256 && held[key] ? (short)0x8000 : 0; }

/* No window class can be registered here. */
unsigned short RegisterClassW(const void *cls) { (void)cls; return 0; }

void *SetThreadDpiAwarenessContext(void *context) { (void)context; return 0; }
