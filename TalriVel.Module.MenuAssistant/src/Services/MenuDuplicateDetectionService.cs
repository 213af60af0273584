/*
 * Finds non-template menus that share a use date, a normalized meal period and a menu number, and
 * flags them as possible duplicates. Evaluate first clears each candidate's flag and signature. It
 * then groups the menus by business key and skips any group whose signature is in the reviewed
 * set. Finally it marks the members of the remaining groups. A signature covers the key plus the
 * sorted member Ids, so the group reappears for review whenever its membership changes.
 */
using System.Security.Cryptography;
using System.Text;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public static class MenuDuplicateDetectionService
{
    public const string ReviewCategory = "menu-duplicate-reviews";
    public const string SaveMetadataCategory = "menu-save-metadata";

    public static IReadOnlyList<MenuDuplicateGroup> Evaluate(
        IEnumerable<MenuRecord> menus,
        IEnumerable<string>? reviewedSignatures = null)
    {
        // Templates are left out and keep their existing flags untouched.
        var source = menus.Where(menu => !menu.IsTemplate).ToList();

        foreach (var menu in source)
        {
            menu.IsPossibleDuplicate = false;
            menu.DuplicateSignature = string.Empty;
        }

        // Signature matching is ordinal and case-sensitive. A null reviewed set means no groups
        // are suppressed.
        var reviewed = (reviewedSignatures ?? Array.Empty<string>())
            .ToHashSet(StringComparer.Ordinal);

        // Menus without a date or with a blank number never group. A group needs at least two
        // distinct Ids, so repeated records with the same Id alone do not count.
        var exactGroups = source
            .Where(menu => menu.UseDate.HasValue && !string.IsNullOrWhiteSpace(menu.MenuNumber))
            .GroupBy(menu => CreateBusinessKey(menu), StringComparer.Ordinal)
            .Where(group => group.Select(menu => menu.Id).Distinct().Count() > 1)
            .Select(group =>
            {
                // Sorting by UpdatedAt puts the least recently updated menu first. That menu
                // supplies the group's date, period and number.
                var ordered = group
                    .OrderBy(menu => menu.UpdatedAt)
                    .ThenBy(menu => menu.Id)
                    .ToList();
                var signature = CreateSignature(group.Key, ordered.Select(menu => menu.Id));
                return new MenuDuplicateGroup(
                    group.Key,
                    signature,
                    ordered[0].UseDate!.Value.Date,
                    MenuMealPeriod.Normalize(ordered[0].MealPeriod),
                    ordered[0].MenuNumber.Trim(),
                    ordered);
            })
            .Where(group => !reviewed.Contains(group.Signature))
            .ToList();

        foreach (var group in exactGroups)
        {
            foreach (var menu in group.Menus)
            {
                menu.IsPossibleDuplicate = true;
                menu.DuplicateSignature = group.Signature;
            }
        }

        return exactGroups;
    }

    /// <summary>
    /// MD5 gives exactly 16 bytes, which fill the Guid. The same signature therefore always yields
    /// the same review Id.
    /// </summary>
    public static Guid CreateReviewId(string signature)
    {
        return new Guid(MD5.HashData(Encoding.UTF8.GetBytes("menu-duplicate-review:" + signature)));
    }

    private static string CreateBusinessKey(MenuRecord menu)
    {
        // Period and number are trimmed and upper-cased, so differing case or surrounding spaces
        // still collide.
        return $"{menu.UseDate!.Value:yyyy-MM-dd}|{MenuMealPeriod.Normalize(menu.MealPeriod).Trim().ToUpperInvariant()}|{menu.MenuNumber.Trim().ToUpperInvariant()}";
    }

    private static string CreateSignature(string key, IEnumerable<Guid> menuIds)
    {
        // Ids are written in 32-digit "N" form and joined in ascending Guid order, so the
        // signature does not depend on input order or UpdatedAt.
        return key + "|" + string.Join(',', menuIds.OrderBy(id => id).Select(id => id.ToString("N")));
    }
}
