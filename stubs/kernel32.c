/*
 * Stand-in for kernel32.dll, for the tests under Mono only: ClipPort.exe.config in the test output
 * maps kernel32.dll here. Linux has no job objects, so CreateJobObject returns no handle and
 * Engine.Run takes its own fallback, killing the tool itself on cancel.
 */
void *CreateJobObject(void *attributes, const char *name) { return 0; }
