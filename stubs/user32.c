/* Stand-in for the Windows user32 functions that the launcher imports (src/Program.cs), built as
 * libuser32.so so that Mono finds "user32.dll" on Linux. There are no Windows windows here: each
 * function does nothing and answers as Windows does when there is nothing to act on, with no
 * foreground window and success. */
#include <stdint.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;

void *GetForegroundWindow(void) { return 0; }
int GetClientRect(void *window, RECT *rect) { rect->left = rect->top = rect->right = rect->bottom = 0; return 1; }
int ClientToScreen(void *window, POINT *point) { return 1; }
int ClipCursor(const RECT *rect) { return 1; }
int SetWindowPos(void *window, void *insertAfter, int x, int y, int cx, int cy, uint32_t flags) { return 1; }
int ShowWindow(void *window, int command) { return 1; }
intptr_t GetWindowLongPtrW(void *window, int index) { return 0; }
int32_t GetWindowLongW(void *window, int index) { return 0; }
intptr_t SetWindowLongPtrW(void *window, int index, intptr_t value) { return 0; }
int32_t SetWindowLongW(void *window, int index, int32_t value) { return 0; }
