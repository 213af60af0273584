/*
 * Names the two scheduling editor modes, SingleMeal and MultiMeal.
 */
namespace TalriVel.Module.MenuAssistant.Services;

public enum MenuSchedulingEditorMode
{
    SingleMeal,
    MultiMeal
}
