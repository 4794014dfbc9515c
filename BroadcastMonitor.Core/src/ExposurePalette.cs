/*
 * Names four exposure palette choices: A, B, C and Target.
 */
namespace BroadcastMonitor.Core;

public enum ExposurePalette { A, B, C, Target }
