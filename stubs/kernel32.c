/* Stand-in for Windows' kernel32 OutputDebugString, which Interpreter.debug() imports: the message
 * and a newline go to stderr. */
#include <stdio.h>

void OutputDebugString(const char *message)
{
	fprintf(stderr, "%s\n", message);
}
