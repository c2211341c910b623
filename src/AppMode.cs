/*
 * Defines the app's screens, job run states, and transcription engine status values.
 */
namespace LorlaRa;

internal enum AppMode { Home, Transcribe, Edit }
internal enum RunState { Idle, Running, Paused, Finishing, Finished, Stopped }
internal enum EngineDisplay { Off, Warming, Ready, Transcribing, Paused, Reconnecting, Offline }
