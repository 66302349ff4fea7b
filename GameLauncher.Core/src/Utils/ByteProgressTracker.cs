using System.Diagnostics;
using GameLauncher.Core.Models;

namespace GameLauncher.Core.Utils;

/// <summary>
/// Progression en octets d'une étape, alimentée depuis plusieurs threads. Les rapports sont limités
/// à une dizaine par seconde ; <see cref="Complete"/> rapporte toujours 100 %.
/// </summary>
public sealed class ByteProgressTracker
{
    private static readonly long ReportInterval = Stopwatch.Frequency / 10;

    private readonly string _title;
    private readonly long _totalBytes;
    private readonly IProgress<OperationProgress>? _progress;
    private readonly int _step;
    private readonly int _stepCount;
    private long _doneBytes;
    private int _itemsDone;
    private long _lastReport;

    public ByteProgressTracker(string title, long totalBytes, IProgress<OperationProgress>? progress,
        int step = 0, int stepCount = 0)
    {
        _title = title;
        _totalBytes = Math.Max(0, totalBytes);
        _progress = progress;
        _step = step;
        _stepCount = stepCount;
        _lastReport = Stopwatch.GetTimestamp() - ReportInterval;
    }

    /// <summary>Nombre de fichiers de l'étape (0 : pas de décompte de fichiers affiché).</summary>
    public int ItemsTotal { get; set; }

    /// <summary>Ajoute des octets traités ; négatif pour retirer un téléchargement rejeté.</summary>
    public void Add(long bytes)
    {
        Interlocked.Add(ref _doneBytes, bytes);
        Report(force: false);
    }

    /// <summary>Un fichier de plus est terminé.</summary>
    public void ItemDone()
    {
        Interlocked.Increment(ref _itemsDone);
        Report(force: false);
    }

    /// <summary>Fin de l'étape : rapport final à 100 %.</summary>
    public void Complete()
    {
        Interlocked.Exchange(ref _doneBytes, _totalBytes);
        if (ItemsTotal > 0) Interlocked.Exchange(ref _itemsDone, ItemsTotal);
        Report(force: true);
    }

    private void Report(bool force)
    {
        if (_progress is null) return;
        var now = Stopwatch.GetTimestamp();
        var last = Interlocked.Read(ref _lastReport);
        if (!force && (now - last < ReportInterval || Interlocked.CompareExchange(ref _lastReport, now, last) != last))
            return;
        if (force) Interlocked.Exchange(ref _lastReport, now);

        var done = Math.Clamp(Interlocked.Read(ref _doneBytes), 0, _totalBytes);
        var percent = _totalBytes > 0 ? done * 100.0 / _totalBytes : (force ? 100 : 0);
        var detail = $"{Format.Bytes(done)} / {Format.Bytes(_totalBytes)}";
        if (ItemsTotal > 0)
            detail += $" · {Math.Min(Volatile.Read(ref _itemsDone), ItemsTotal)}/{ItemsTotal} fichiers";
        _progress.Report(new OperationProgress(_title, detail, percent, false, _step, _stepCount));
    }
}
