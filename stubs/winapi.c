/* Stand-in for the Windows API that NIStart calls to hide its console window
   (kernel32.dll: GetConsoleWindow; User32.dll: GetWindowLong, SetWindowLong, ShowWindow).
   Linux has no window to hide: each call is written to stderr and answers plainly;
   the style that SetWindowLong sets is kept for GetWindowLong.
   Built as kernel32.dll.so, User32.dll.so and user32.dll.so, found on LD_LIBRARY_PATH. */
#include <stdio.h>
#include <stdint.h>

void *GetConsoleWindow(void)
{
	fprintf(stderr, "stub: GetConsoleWindow\n");
	return (void *)1;
}

static int32_t style;

int32_t GetWindowLong(void *hWnd, int32_t nIndex)
{
	fprintf(stderr, "stub: GetWindowLong(%d)\n", nIndex);
	return style;
}

int32_t SetWindowLong(void *hWnd, int32_t nIndex, int32_t dwNewLong)
{
	int32_t old = style;
	fprintf(stderr, "stub: SetWindowLong(%d, %d)\n", nIndex, dwNewLong);
	style = dwNewLong;
	return old;
}

int ShowWindow(void *hWnd, int nCmdShow)
{
	fprintf(stderr, "stub: ShowWindow(%d)\n", nCmdShow);
	return 1;
}
