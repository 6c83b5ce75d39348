namespace Postern.App.Services;

/// <summary>Where a mail session stands (AppSession.Status).</summary>
public enum SessionStatus { Starting, Restarting, Ready, Failed, SignedOut }
