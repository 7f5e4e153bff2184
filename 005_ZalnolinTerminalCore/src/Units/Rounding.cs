/*
 * Names six ways to round a value, including two tie-breaking rules.
 */
namespace Zalnolin.Terminal.Core.Units;

public enum Rounding { HalfEven, HalfUp, Down, Up, Floor, Ceil }
