/*
 * Stand-in for Windows' winmm.dll, for running the tests on Linux: VideoPlayer asks winmm for a
 * 1 ms timer resolution around playback. Linux's timers are already that fine, so both calls do
 * nothing and report success (TIMERR_NOERROR, 0). The test project builds this with gcc as a
 * shared object named winmm.dll beside the test assembly, where VideoPlayer's DllImport finds it.
 */
unsigned int timeBeginPeriod(unsigned int ms) { (void)ms; return 0; }
unsigned int timeEndPeriod(unsigned int ms) { (void)ms; return 0; }
