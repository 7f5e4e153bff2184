/*
 * Immutable price bar holding open, high, low, close and volume at a time.
 */
namespace Zalnolin.Terminal.Charts;

public readonly record struct Bar(long Time, double Open, double High, double Low, double Close, double Volume);
