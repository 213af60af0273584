/*
 * Computes a content fingerprint for a menu draft as it stands in the editor, so two states can be
 * compared by a single string. Create copies the menu's fields, the editor's dishes minus
 * untouched placeholder rows, and the meal plans into one anonymous object. It serializes that
 * object to JSON and hashes the result with SHA-256. IsMeaningfulDish is the filter that decides
 * which dish rows take part.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public static class MenuDraftContentFingerprint
{
    public static string Create(MenuRecord menu, IEnumerable<MenuDish> editorDishes)
    {
        // The JSON property order follows the declaration order here, so adding, removing or
        // reordering a member changes the fingerprint of every menu.
        var payload = new
        {
            menu.Id,
            menu.Name,
            menu.MenuType,
            menu.CustomerName,
            menu.CustomerId,
            menu.Location,
            menu.GuestCount,
            menu.PriceMode,
            menu.TotalPrice,
            menu.PricePerPerson,
            menu.ActualMealStandard,
            menu.MealCount,
            menu.UseDate,
            menu.UseTime,
            menu.Notes,
            menu.IsTemplate,
            menu.IsArchived,
            menu.IsCompleted,
            menu.IsFavorite,
            menu.MenuNumber,
            menu.TableCount,
            menu.MealPeriod,
            menu.RawHeader,
            menu.RawMenuText,
            menu.CustomerPreference,
            menu.InternalNotes,
            menu.ContinuityId,
            menu.ContinuityName,
            menu.TeamName,
            menu.BookingPerson,
            menu.UnifiedNotes,
            menu.HasEscortMeal,
            menu.EscortLocation,
            menu.EscortGuestCount,
            menu.ShowMealStandardOnOutput,
            menu.IsUndatedPreplan,
            Dishes = editorDishes.Where(IsMeaningfulDish).Select(dish => new
            {
                dish.Id,
                dish.Category,
                dish.DishName,
                dish.SortOrder,
                dish.Quantity,
                dish.Unit,
                dish.Notes,
                dish.Annotation
            }),
            MealPlans = menu.MealPlans.OrderBy(plan => plan.MealIndex).Select(plan => new
            {
                plan.Id,
                plan.MealIndex,
                plan.MealPeriod,
                plan.RawMenuText,
                plan.UseDate,
                plan.GuestCount,
                plan.TotalPrice,
                plan.EscortLocation,
                plan.EscortGuestCount
            })
        };
        var json = JsonSerializer.Serialize(payload);
        // The UTF-8 JSON is hashed to 32 bytes and returned as 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>
    /// Treats a row as a blank placeholder only if it has the default quantity, unit and category
    /// literals and a blank name and notes.
    /// </summary>
    private static bool IsMeaningfulDish(MenuDish dish)
    {
        // For example, a row with an empty name, quantity 1 and the default unit and category is
        // dropped. The same row with quantity 2 is kept.
        return !string.IsNullOrWhiteSpace(dish.DishName)
            || !string.IsNullOrWhiteSpace(dish.Notes)
            || dish.Quantity != 1m
            || !string.Equals(dish.Unit, "份", StringComparison.Ordinal)
            || !string.Equals(dish.Category, "热菜", StringComparison.Ordinal);
    }
}
