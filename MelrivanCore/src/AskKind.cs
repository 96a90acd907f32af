/*
 * Names the kinds of ask the program tells apart.
 */
namespace Melrivan.Core;

public enum AskKind { Answer, Help, Prep, Recap }
