namespace WelveLio.Win;

/// <summary>Which page the window shows for the document in hand (<see cref="AppModel.Phase"/>).</summary>
public enum AppPhase { Home = 0, Placing, Signed, Batch }

/// <summary>Where one <see cref="BatchItem"/> stands in a batch run.</summary>
public enum BatchState { Queued = 0, Waiting, Signing, Signed, Failed, Skipped }
