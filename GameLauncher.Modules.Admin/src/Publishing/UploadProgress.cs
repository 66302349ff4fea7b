namespace GameLauncher.Modules.Admin.Publishing;

/// <summary>Where the upload is.</summary>
public sealed record UploadProgress(string Step, long Done, long Total, double BytesPerSecond);
