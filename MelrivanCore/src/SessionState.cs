namespace Melrivan.Core;

/// <summary>
/// Which panel the user sees.
/// </summary>
public enum SessionState { Off, Starting, Listening, Failed, Paused }
