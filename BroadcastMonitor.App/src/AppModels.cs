/*
 * Enumerations shared by the app: playback commands, update states, LUT pane modes, crash-report
 * choices, and the AI and speech providers.
 */
namespace BroadcastMonitor.App;

internal enum PlaybackCommand { None, Toggle, Play, Pause, Stop, Back, Forward }

internal enum AppUpdateState { Idle, Unsupported, Checking, Downloading, Ready, Failed }

internal enum LutPaneMode { None, Viewer, Scope }

internal enum CrashReportChoice { Keep, Review, Delete }

internal enum AiProvider { OpenAI, Claude, Gemini, Grok, OpenRouter, Ollama }

internal enum SpeechProvider { ElevenLabs, AzureSpeech }
