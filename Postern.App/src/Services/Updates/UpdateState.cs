namespace Postern.App.Services.Updates;

/// <summary>What the updater is doing (Updater.State).</summary>
public enum UpdateState { Off, Idle, Checking, Available, Downloading, Ready, UpToDate, Failed }
