/*
 * Holds one row of a rename preview: the source path, the original name and an editable new name
 * that is forced to keep the original extension. Status, reason and conflict target change only
 * through UpdateValidation. Every change raises PropertyChanged so a bound view refreshes. Editing
 * NewName re-announces the highlighted name parts from RenameNameDifference, but RemovedText is
 * recomputed only when UpdateValidation runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.IO;

namespace TalriVel.Module.RenameCleaner.Models;

public sealed class RenamePreviewItem : INotifyPropertyChanged
{
    private string _newName;
    private string _status;
    private string _reason;
    private string? _conflictTarget;

    public RenamePreviewItem(
        string source,
        string oldName,
        string newName,
        string status,
        string reason,
        string removedText,
        string? conflictTarget = null)
    {
        Source = source;
        OldName = oldName;
        // OldName must already be assigned here because KeepOriginalExtension reads its extension
        // from it.
        _newName = KeepOriginalExtension(newName);
        _status = status;
        _reason = reason;
        RemovedText = removedText;
        _conflictTarget = conflictTarget;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Source { get; }

    public string OldName { get; }

    public string NewName
    {
        get => _newName;
        set
        {
            // The value is normalized before the comparison, so an edit that only changes or drops
            // the extension raises no event.
            var fileName = KeepOriginalExtension(value);
            if (_newName == fileName) return;
            _newName = fileName;
            OnPropertyChanged();
            // The RemovedText notification does not recompute it; it keeps the value from the last
            // UpdateValidation call.
            OnPropertyChanged(nameof(RemovedText));
            OnPropertyChanged(nameof(OldNameParts));
            OnPropertyChanged(nameof(NewNameParts));
        }
    }

    public string Status
    {
        get => _status;
        private set
        {
            if (_status == value) return;
            _status = value;
            OnPropertyChanged();
        }
    }

    public string Reason
    {
        get => _reason;
        private set
        {
            if (_reason == value) return;
            _reason = value;
            OnPropertyChanged();
        }
    }

    public string RemovedText { get; private set; }

    public string? ConflictTarget
    {
        get => _conflictTarget;
        private set
        {
            if (_conflictTarget == value) return;
            _conflictTarget = value;
            OnPropertyChanged();
        }
    }

    /// <summary>目标所在目录。</summary>
    public string Directory => global::System.IO.Path.GetDirectoryName(Source) ?? string.Empty;

    /// <summary>Ready 行可参与重命名。</summary>
    public bool CanRename => Status == "可重命名";

    /// <summary>旧文件名中相对新文件名新增/修改/删除的连续片段。</summary>
    public IReadOnlyList<RenameNamePart> OldNameParts => RenameNameDifference.GetFileNameParts(OldName, NewName, forNewName: false);

    /// <summary>新文件名中相对原文件名新增/修改的连续片段。</summary>
    public IReadOnlyList<RenameNamePart> NewNameParts => RenameNameDifference.GetFileNameParts(OldName, NewName, forNewName: true);

    public void UpdateValidation(string status, string reason, string? conflictTarget = null)
    {
        Status = status;
        Reason = reason;
        ConflictTarget = conflictTarget;
        // The removed text is derived from the current names. CanRename is announced here because
        // the Status setter does not notify it.
        RemovedText = RenameNameDifference.GetRemovedText(OldName, NewName);
        OnPropertyChanged(nameof(RemovedText));
        OnPropertyChanged(nameof(CanRename));
    }

    /// <summary>
    /// With OldName "a.txt", " b.TXT " gives "b.txt", "b.md" gives "b.txt", and "b.v1" drops ".v1"
    /// to give "b.txt". If OldName has no extension, the trimmed file name is kept as given.
    /// </summary>
    private string KeepOriginalExtension(string value)
    {
        var extension = global::System.IO.Path.GetExtension(OldName);
        // A null value becomes empty, and any directory part is dropped, so only the bare file
        // name is kept.
        var fileName = global::System.IO.Path.GetFileName(value?.Trim() ?? string.Empty);
        var baseName = string.IsNullOrEmpty(extension)
            ? fileName
            : !fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
                ? global::System.IO.Path.GetFileNameWithoutExtension(fileName)
                : fileName[..^extension.Length];
        return baseName + extension;
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name when no name is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
