/*
 * Turns pasted menu text into an ordered dish list, one dish per non-blank line after editor
 * numbering is removed and the line is trimmed. Lines whose name matches an existing dish reuse a
 * copy of it, and other lines become new dishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public static class MenuDishTextInput
{
    public static IReadOnlyList<MenuDish> Parse(
        string? text,
        IEnumerable<MenuDish>? existingDishes = null)
    {
        // Copies are queued per trimmed name and matched ordinally, so two "Rice" lines take the
        // two existing "Rice" dishes in order, and a third gets a new dish.
        var existingByName = (existingDishes ?? Array.Empty<MenuDish>())
            .Where(dish => !string.IsNullOrWhiteSpace(dish.DishName))
            .GroupBy(dish => dish.DishName.Trim(), StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => new Queue<MenuDish>(group.Select(Clone)),
                StringComparer.Ordinal);

        // Removing CR makes CRLF and LF text split the same way. The index counts only kept lines,
        // so blank lines leave no gaps in SortOrder.
        return MenuTextPresentation.GetMenuText(text)
            .Replace("\r", string.Empty)
            .Split('\n')
            .Select(MenuTextPresentation.RemoveEditorNumber)
            .Select(line => line.Trim())
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select((dishName, index) => CreateDish(dishName, index + 1, existingByName))
            .ToList();
    }

    private static MenuDish CreateDish(
        string dishName,
        int sortOrder,
        IReadOnlyDictionary<string, Queue<MenuDish>> existingByName)
    {
        // A reused dish keeps its Id, category, quantity and notes; only its name and position
        // change.
        if (existingByName.TryGetValue(dishName, out var matches) && matches.Count > 0)
        {
            var dish = matches.Dequeue();
            dish.DishName = dishName;
            dish.SortOrder = sortOrder;
            return dish;
        }

        return new MenuDish
        {
            DishName = dishName,
            SortOrder = sortOrder,
            Category = "热菜"
        };
    }

    /// <summary>
    /// Callers' dish objects are never modified, because matching works on these copies.
    /// </summary>
    private static MenuDish Clone(MenuDish dish)
    {
        return new MenuDish
        {
            Id = dish.Id,
            MenuId = dish.MenuId,
            Category = dish.Category,
            DishName = dish.DishName,
            SortOrder = dish.SortOrder,
            Quantity = dish.Quantity,
            Unit = dish.Unit,
            Notes = dish.Notes,
            Annotation = dish.Annotation
        };
    }
}
