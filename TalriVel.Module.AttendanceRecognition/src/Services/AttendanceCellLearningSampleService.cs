/*
 * Keeps cropped attendance-cell images as PNG files, each with a JSON metadata file, in a module
 * data folder, and reuses confirmed ones to suggest a status for new cells. SaveAsync writes an
 * unconfirmed sample. ApplyCorrectionAsync later records the final status and updates the counts
 * and error score. FindMatchAsync votes among similar confirmed samples of the same template.
 * Every other method reads through GetRecentAsync, so only the 200 newest readable samples whose
 * image still exists are matched, corrected, cleaned up or reported. Both files are named by the
 * sample id, which is how updates and deletes find the metadata.
 */
using System.Text.Json;
using OpenCvSharp;
using TalriVel.Core;
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

public sealed class AttendanceCellLearningSampleService : IAttendanceCellLearningSampleService
{
    /// <summary>
    /// One options instance is used for both writing and reading metadata.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly IModulePathService paths;

    public AttendanceCellLearningSampleService(IModulePathService paths) => this.paths = paths;

    public async Task<AttendanceCellLearningSample> SaveAsync(Guid templateId, string sourcePath, int sourceRow, int day, Mat cell, string aiStatus, CancellationToken cancellationToken = default)
    {
        // Rejecting an empty image here means no files are created for it.
        if (cell.Empty()) throw new ArgumentException("单元格图像为空。", nameof(cell));
        var directory = Path.Combine(paths.GetDataDirectory("AttendanceRecognition"), "LearningSamples");
        Directory.CreateDirectory(directory);
        var id = Guid.NewGuid();
        var imagePath = Path.Combine(directory, $"{id:N}.png");
        var metadataPath = Path.Combine(directory, $"{id:N}.json");
        var encoded = cell.ImEncode(".png");
        // The image is written before its metadata, and GetRecentAsync skips metadata whose image
        // file is missing.
        await File.WriteAllBytesAsync(imagePath, encoded, cancellationToken);
        // A new sample has no final status and zero counts. FindMatchAsync ignores it until it is
        // confirmed, and DeleteLowQualityAsync removes it.
        var record = new AttendanceCellLearningSample(id, DateTimeOffset.Now, templateId, sourcePath, sourceRow, day, imagePath, aiStatus, null, null, 0, 0, 0);
        await File.WriteAllTextAsync(metadataPath, JsonSerializer.Serialize(record, JsonOptions), cancellationToken);
        return record;
    }
    public async Task<IReadOnlyList<AttendanceCellLearningSample>> GetRecentAsync(CancellationToken cancellationToken = default)
    {
        var directory = GetDirectory();
        if (!Directory.Exists(directory)) return Array.Empty<AttendanceCellLearningSample>();
        var samples = new List<AttendanceCellLearningSample>();
        foreach (var metadataPath in Directory.EnumerateFiles(directory, "*.json"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var item = JsonSerializer.Deserialize<AttendanceCellLearningSample>(await File.ReadAllTextAsync(metadataPath, cancellationToken), JsonOptions);
                if (item is not null && File.Exists(item.ImagePath)) samples.Add(item);
            }
            catch (JsonException) { }
            catch (IOException) { }
        }
        // Sorts by last activity, using the correction time if there is one. Samples beyond the
        // first 200 stay on disk but are unseen by every other method.
        return samples.OrderByDescending(sample => sample.CorrectedAt ?? sample.CreatedAt).Take(200).ToArray();
    }
    public async Task ApplyCorrectionAsync(Guid templateId, string sourcePath, int sourceRow, int day, string aiStatus, string finalStatus, CancellationToken cancellationToken = default)
    {
        // The sample must match template, path (ignoring case), row, day and the stored AI status.
        // Among several matches the most recently active one wins. With no match the correction is
        // silently dropped.
        var sample = (await GetRecentAsync(cancellationToken)).FirstOrDefault(item => item.TemplateId == templateId && item.SourcePath.Equals(sourcePath, StringComparison.OrdinalIgnoreCase) && item.SourceRow == sourceRow && item.Day == day && item.AiStatus == aiStatus);
        if (sample is null) return;
        var confirmations = sample.ConfirmationCount + 1;
        var corrections = sample.CorrectionCount + (sample.AiStatus == finalStatus ? 0 : 1);
        // For example, a sample with 2 confirmations and 1 correction, confirmed again with a
        // different status, gets 3 confirmations, 2 corrections and an ErrorScore of about 0.667.
        var updated = sample with { FinalStatus = finalStatus, CorrectedAt = DateTimeOffset.Now, ConfirmationCount = confirmations, CorrectionCount = corrections, ErrorScore = corrections / (double)confirmations };
        // Only the metadata is rewritten, and the image stays as saved.
        await File.WriteAllTextAsync(GetMetadataPath(sample.Id), JsonSerializer.Serialize(updated, JsonOptions), cancellationToken);
    }
    public async Task<AttendanceLearningMatch?> FindMatchAsync(Guid templateId, Mat cell, CancellationToken cancellationToken = default)
    {
        var candidates = new List<(AttendanceCellLearningSample Sample, double Similarity, double Weight)>();        foreach (var sample in (await GetRecentAsync(cancellationToken)).Where(item => item.TemplateId == templateId && item.FinalStatus is not null))
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var reference = Cv2.ImRead(sample.ImagePath, ImreadModes.Grayscale);
            if (reference.Empty()) continue;
            var similarity = CalculateSimilarity(cell, reference);
            // Both cells are reduced to 1024 pixels, so 0.7 allows at most 307 differing pixels.
            if (similarity < 0.7) continue;
            candidates.Add((sample, similarity, CalculateWeight(sample, similarity)));
        }
        if (candidates.Count == 0) return null;
        // Candidate weights are summed per final status, and the status with the largest sum wins.
        var groups = candidates.GroupBy(item => item.Sample.FinalStatus!).Select(group => new { Status = group.Key!, Weight = group.Sum(item => item.Weight), Count = group.Count() }).OrderByDescending(group => group.Weight).ToArray();
        var winner = groups[0];
        var total = groups.Sum(group => group.Weight);
        // Confidence is the winner's share of all weight: 2.4 against 0.6 gives 0.8.
        var confidence = total == 0 ? 0 : winner.Weight / total;
        // The reported sample is the winning status's highest-weight candidate, which is not
        // always the most similar one.
        var best = candidates.Where(item => item.Sample.FinalStatus == winner.Status).OrderByDescending(item => item.Weight).First();
        return new AttendanceLearningMatch(best.Sample, best.Similarity, winner.Status, confidence, winner.Count);
    }
    public Task DeleteAsync(AttendanceCellLearningSample sample, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Files already gone are skipped, so a repeated delete does not fail.
        if (File.Exists(sample.ImagePath)) File.Delete(sample.ImagePath);
        var metadataPath = GetMetadataPath(sample.Id);
        if (File.Exists(metadataPath)) File.Delete(metadataPath);
        return Task.CompletedTask;
    }
    public async Task DeleteLowQualityAsync(Guid? templateId = null, CancellationToken cancellationToken = default)
    {
        var samples = await GetRecentAsync(cancellationToken);
        // Removes unconfirmed samples and those with ErrorScore at or above 0.8, optionally for
        // one template only.
        foreach (var sample in samples.Where(sample => (templateId is null || sample.TemplateId == templateId) && (sample.FinalStatus is null || sample.ErrorScore >= 0.8)))
            await DeleteAsync(sample, cancellationToken);
    }
    public async Task<AttendanceLearningReport> GetReportAsync(Guid templateId, CancellationToken cancellationToken = default)
    {
        var all = (await GetRecentAsync(cancellationToken)).Where(sample => sample.TemplateId == templateId).ToArray();
        var confirmed = all.Where(sample => sample.FinalStatus is not null).ToArray();
        var corrections = confirmed.Sum(sample => sample.CorrectionCount);
        // Each sample counts at least one confirmation. Counts 3 and 1 with one correction in
        // total give 1 - 1/4 = 0.75.
        var successRate = confirmed.Length == 0 ? 0 : 1 - (corrections / (double)confirmed.Sum(sample => Math.Max(1, sample.ConfirmationCount)));
        var confirmedRate = all.Length == 0 ? 0 : confirmed.Length / (double)all.Length;
        var reliable = confirmed.Count(sample => sample.ConfirmationCount >= 3 && sample.ErrorScore < 0.15);
        return new AttendanceLearningReport(templateId, all.Length, confirmed.Length, reliable, corrections, successRate, confirmedRate);
    }
    /// <summary>
    /// This must build the same folder path that SaveAsync writes to.
    /// </summary>
    private string GetDirectory() => Path.Combine(paths.GetDataDirectory("AttendanceRecognition"), "LearningSamples");
    private string GetMetadataPath(Guid id) => Path.Combine(GetDirectory(), $"{id:N}.json");
    private static double CalculateSimilarity(Mat left, Mat right)
    {
        using var normalizedLeft = ToNormalizedBinary(left); using var normalizedRight = ToNormalizedBinary(right); using var difference = new Mat(); Cv2.Absdiff(normalizedLeft, normalizedRight, difference);
        // The result is the fraction of equal pixels: 100 differing pixels give 1 - 100/1024 ≈
        // 0.902.
        return 1 - Cv2.CountNonZero(difference) / (double)(difference.Rows * difference.Cols);
    }
    private static double CalculateWeight(AttendanceCellLearningSample sample, double similarity)
    {
        // log2(n+1)/4, capped at 1: three confirmations give 0.5, and fifteen reach the cap.
        var confirmation = Math.Min(1, Math.Log2(sample.ConfirmationCount + 1) / 4);
        var errorPenalty = 1 - Math.Clamp(sample.ErrorScore, 0, 1);
        var ageDays = (DateTimeOffset.Now - (sample.CorrectedAt ?? sample.CreatedAt)).TotalDays;
        // Decays by a factor of e every 180 days. A timestamp in the future counts as age zero.
        var freshness = Math.Exp(-Math.Max(0, ageDays) / 180);
        // The factor lies between 0.55 and 1. With similarity 0.9, three confirmations, no errors
        // and a fresh sample: 0.9 × (0.55 + 0.1 + 0.15 + 0.1) = 0.81.
        return similarity * (0.55 + confirmation * 0.2 + errorPenalty * 0.15 + freshness * 0.1);
    }
    private static Mat ToNormalizedBinary(Mat source)
    {
        // Any image that is not single-channel is treated as BGR.
        using var gray = new Mat(); if (source.Channels() == 1) source.CopyTo(gray); else Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);
        // Otsu picks the threshold, and a maximum value of 1 leaves only 0 and 1 pixels. The
        // caller disposes the returned Mat.
        var normalized = new Mat(); Cv2.Resize(gray, normalized, new Size(32, 32), 0, 0, InterpolationFlags.Linear); Cv2.Threshold(normalized, normalized, 0, 1, ThresholdTypes.Otsu); return normalized;
    }
}
