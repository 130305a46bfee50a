namespace SecureSync.Windows;

/// <summary>The app's settings, kept with Protection as Wire JSON in preferences.bin.</summary>
internal sealed class Preferences
{
    public string CurrentHost { get; set; } = "local";
    public List<HostChoice> Hosts { get; set; } = [new("local", "このWindows")];
    public bool AutomaticJevEnabled { get; set; }
    /// <summary>Automatic Jev calls made, one count per local date (yyyy-MM-dd).</summary>
    public Dictionary<string, int> JevAutomaticCalls { get; set; } = [];
    public bool CaptureEnabled { get; set; } = true;
    public bool ShowInScreenCapture { get; set; }
    /// <summary>Process names whose copies are not recorded, one a line.</summary>
    public string ExcludedProcesses { get; set; } = "";
    public bool LaunchAtStartup { get; set; } = true;
    public bool LaunchAtStartupApplied { get; set; }
    public bool CheckForUpdates { get; set; } = true;
    public bool StartHostAutomatically { get; set; }
}

/// <summary>A host profile: "local" or the pinned certificate digest of a paired host.</summary>
internal sealed record HostChoice(string Id, string Name)
{
    public override string ToString() => Name;
}
