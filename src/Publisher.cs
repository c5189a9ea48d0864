namespace RALDEVEL.D365IconsAndTooltips.CustomAction
{
    /// <summary>The publisher table's logical name, as its early-bound class gives it.</summary>
    public static class Publisher
    {
        public const string EntityLogicalName = "publisher";
    }
}
