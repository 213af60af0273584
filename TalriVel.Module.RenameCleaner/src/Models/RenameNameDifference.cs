/*
 * Splits old and new file names into plain and highlighted segments, and finds the text that was
 * removed. Only the stems (names without extension) are compared. Their longest common subsequence
 * marks what stayed. GetFileNameParts walks the chosen stem and groups runs of kept and changed
 * characters, then appends the extension as a plain part. GetRemovedText uses the same subsequence
 * to collect the old stem's characters that are not kept.
 */
using System.IO;

namespace TalriVel.Module.RenameCleaner.Models;

/// <summary>相同子序列保留普通样式，被增删改的片段突出显示。</summary>
public static class RenameNameDifference
{
    /// <summary>
    /// A character counts as kept when it equals the next unmatched subsequence character, matched
    /// greedily left to right. For example, old "ab_c" and new "abc" give the subsequence "abc".
    /// With forNewName false this yields plain "ab", highlighted "_", plain "c". An empty stem
    /// yields no stem parts.
    /// </summary>
    public static IReadOnlyList<RenameNamePart> GetFileNameParts(string oldName, string newName, bool forNewName)
    {
        var oldExtension = Path.GetExtension(oldName);
        var newExtension = Path.GetExtension(newName);
        var oldStem = Path.GetFileNameWithoutExtension(oldName);
        var newStem = Path.GetFileNameWithoutExtension(newName);
        var target = forNewName ? newStem : oldStem;
        var common = LongestCommonSubsequence(oldStem, newStem);
        var parts = new List<RenameNamePart>();
        var targetIndex = 0;
        var commonIndex = 0;
        while (targetIndex < target.Length)
        {
            var isCommon = commonIndex < common.Length && target[targetIndex] == common[commonIndex];
            var start = targetIndex;
            while (targetIndex < target.Length)
            {
                var currentIsCommon = commonIndex < common.Length &&
                                      target[targetIndex] == common[commonIndex];
                if (currentIsCommon != isCommon)
                {
                    break;
                }

                targetIndex++;
                if (currentIsCommon)
                {
                    commonIndex++;
                }
            }
            // Highlighted means changed, so a run is flagged when it is not part of the
            // subsequence.
            parts.Add(new RenameNamePart(target[start..targetIndex], !isCommon));
        }

        var extension = forNewName ? newExtension : oldExtension;
        if (!string.IsNullOrEmpty(extension))
        {
            // The extension is always plain, even when it differs between the two names.
            parts.Add(new RenameNamePart(extension, false));
        }
        return parts;
    }

    /// <summary>
    /// table[i, j] holds the subsequence length for the suffixes left[i..] and right[j..], filled
    /// from the ends backwards. The walk then rebuilds one subsequence from the front, and on ties
    /// it skips a left character first. For "abc" and "ac", table[0, 0] is 2 and the result is
    /// "ac". Memory grows with the product of both lengths.
    /// </summary>
    private static string LongestCommonSubsequence(string left, string right)
    {
        var table = new int[left.Length + 1, right.Length + 1];
        for (var i = left.Length - 1; i >= 0; i--)
        {
            for (var j = right.Length - 1; j >= 0; j--)
            {
                table[i, j] = left[i] == right[j]
                    ? table[i + 1, j + 1] + 1
                    : Math.Max(table[i + 1, j], table[i, j + 1]);
            }
        }

        var builder = new System.Text.StringBuilder();
        var leftIndex = 0;
        var rightIndex = 0;
        while (leftIndex < left.Length && rightIndex < right.Length)
        {
            if (left[leftIndex] == right[rightIndex])
            {
                builder.Append(left[leftIndex]);
                leftIndex++;
                rightIndex++;
            }
            else if (table[leftIndex + 1, rightIndex] >= table[leftIndex, rightIndex + 1])
            {
                leftIndex++;
            }
            else
            {
                rightIndex++;
            }
        }
        return builder.ToString();
    }

    /// <summary>计算旧文件名中被删除或替换掉的部分。</summary>
    public static string GetRemovedText(string oldName, string newName)
    {
        // Extensions are ignored, and characters that appear only in the new stem are not
        // returned. For example, old "a-b" and new "ab" give "-".
        var oldStem = Path.GetFileNameWithoutExtension(oldName);
        var newStem = Path.GetFileNameWithoutExtension(newName);
        var common = LongestCommonSubsequence(oldStem, newStem);

        var builder = new System.Text.StringBuilder();
        var commonIndex = 0;
        var oldIndex = 0;
        while (oldIndex < oldStem.Length)
        {
            if (commonIndex < common.Length && oldStem[oldIndex] == common[commonIndex])
            {
                oldIndex++;
                commonIndex++;
                continue;
            }
            builder.Append(oldStem[oldIndex++]);
        }

        return builder.ToString();
    }
}
