/*
 * The two speakers that listener updates are tagged with.
 */
namespace Melrivan.Core;

public enum Speaker { Them, Me }
