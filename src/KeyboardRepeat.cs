/*
 * Holds a keyboard repeat delay and speed as two unsigned values.
 */
namespace GameloopFix;

public record KeyboardRepeat(uint Delay, uint Speed);
