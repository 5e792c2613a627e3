/* Part of the stand-in for Apple's frameworks (stubs/AppleFrameworks): the native calls that part 003
 * makes through DllImport into Carbon and ApplicationServices. Built twice, as libCarbon.so and
 * libApplicationServices.so; NativeLibraries.cs maps the framework paths to them. */
#include <stdint.h>
#include <stdio.h>

static intptr_t depth;

/* Carbon: disables the system's symbolic hot keys; returns a token for the pop. */
intptr_t PushSymbolicHotKeyMode(int mode)
{
	depth++;
	fprintf(stderr, "[Carbon] PushSymbolicHotKeyMode(%d) -> token %ld\n", mode, (long)depth);
	return depth;
}

intptr_t PopSymbolicHotKeyMode(intptr_t token)
{
	if (depth > 0) depth--;
	fprintf(stderr, "[Carbon] PopSymbolicHotKeyMode(token %ld)\n", (long)token);
	return 0;
}

/* ApplicationServices: whether the process may control the computer (accessibility); yes here. */
int AXIsProcessTrusted(void)
{
	return 1;
}
