/*
 * One set of sort settings: up to three fields in order of priority, the direction, and whether
 * stacks merge before sorting.
 */
namespace SonicChestFilters;

internal struct SortProfile
{
    internal SortField Primary;
    internal SortField Secondary;
    internal SortField Tertiary;
    internal bool Descending;
    internal bool MergeStacks;
}
