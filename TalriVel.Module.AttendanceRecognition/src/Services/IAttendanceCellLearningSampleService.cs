/*
 * Contract for keeping attendance cell images as learning samples and reusing them later. A sample
 * is identified by template, source path, source row and day, and is stored with the status the AI
 * gave. A correction call later attaches a final status to the sample with the same identity. New
 * cell images are matched only against samples of the same template. Listing recent samples,
 * deleting samples and per-template reports complete the contract.
 */
using OpenCvSharp;
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

public interface IAttendanceCellLearningSampleService
{
    Task<AttendanceCellLearningSample> SaveAsync(
        Guid templateId,
        string sourcePath,
        int sourceRow,
        int day,
        Mat cell,
        string aiStatus,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AttendanceCellLearningSample>> GetRecentAsync(CancellationToken cancellationToken = default);

    Task ApplyCorrectionAsync(
        Guid templateId,
        string sourcePath,
        int sourceRow,
        int day,
        string aiStatus,
        string finalStatus,
        CancellationToken cancellationToken = default);

    Task<AttendanceLearningMatch?> FindMatchAsync(
        Guid templateId,
        Mat cell,
        CancellationToken cancellationToken = default);

    Task DeleteAsync(
        AttendanceCellLearningSample sample,
        CancellationToken cancellationToken = default);

    Task DeleteLowQualityAsync(
        Guid? templateId = null,
        CancellationToken cancellationToken = default);

    Task<AttendanceLearningReport> GetReportAsync(
        Guid templateId,
        CancellationToken cancellationToken = default);
}
