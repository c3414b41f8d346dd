/* Stand-in for Windows' user32.dll: only MessageBox, which the tray calls.
   It has no dialog: it writes the caption and text to standard error and answers IDOK. */
#include <stdio.h>

int MessageBox(void *window, const char *text, const char *caption, unsigned type)
{
    fprintf(stderr, "%s: %s\n", caption, text);
    return 1;
}
