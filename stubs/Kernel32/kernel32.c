/* Stand-in for Windows' Kernel32.dll: QueryPerformanceCounter and QueryPerformanceFrequency
   over the machine's monotonic clock, the clock that the OpenLibSys stand-in's Rdtsc counts with.
   The build compiles it into libKernel32.dll.so, the name .NET loads for "Kernel32.dll" off Windows. */
#include <stdint.h>
#include <time.h>

int QueryPerformanceCounter(int64_t *count)
{
    struct timespec ts;

    clock_gettime(CLOCK_MONOTONIC, &ts);
    *count = (int64_t)ts.tv_sec * 1000000000 + ts.tv_nsec; /* in ns */

    return 1;
}

int QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000;

    return 1;
}
