/*
 * Lists four named display options, Team through ActualMealStandard, with values 0 to 3.
 */
namespace TalriVel.UI.Controls
{
    public enum MenuLibraryDisplayOption
    {
        Team,
        MealSequence,
        MealStandard,
        ActualMealStandard
    }
}
