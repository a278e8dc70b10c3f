/*
 * Startup choices, one of which is written into the sign-in launch command.
 */
namespace MTFnKeyMapper2026;

public enum StartupMode { Normal, Minimized, HiddenToTray }
