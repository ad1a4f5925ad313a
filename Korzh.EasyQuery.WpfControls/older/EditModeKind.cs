namespace Korzh.EasyQuery.WpfControls
{
    /// <summary>
    /// ConditionButton checks this at click time. All is the only mode there that allows adding or
    /// deleting conditions.
    /// </summary>
    public enum EditModeKind
    {
        All,             // user can make any changes
        FixedConditions, // user can edit condition values and parameterize them but can't change list 
        FixedExpressions,      // user can edit expression values and parameterize them but can't change list.
        ValuesOnly,      // user can edit only predicate and condition values and parameterize them
        None             // no changes allowed                                  
    }
}
