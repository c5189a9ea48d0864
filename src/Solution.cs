namespace RALDEVEL.D365IconsAndTooltips.CustomAction
{
    /// <summary>The solution table's logical name, as its early-bound class gives it.</summary>
    public static class Solution
    {
        public const string EntityLogicalName = "solution";
    }
}
