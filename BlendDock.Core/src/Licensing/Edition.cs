/*
 * Names three product editions; a default Edition value is Basic, value zero.
 */
namespace BlendDock.Core.Licensing;

public enum Edition { Basic, Pro, Studio }
