/*
 * The item properties a sort profile can order by. Stored settings hold these values as ints, so
 * the order of the members is fixed.
 */
namespace SonicChestFilters;

internal enum SortField
{
    Category,
    Name,
    Subtype,
    Quality,
    Weight,
    Value,
    StackSize,
    MaxStackSize,
    FoodHealth,
    FoodStamina,
    FoodEitr,
    FoodDuration,
    FoodRegeneration,
    Armor,
    FoodFirst,
    FoodFocus,
    None
}
