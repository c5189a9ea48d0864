namespace RALDEVEL.D365IconsAndTooltips.CustomAction
{
    /// <summary>The webresource table's logical name, as its early-bound class gives it.</summary>
    public static class Webresource
    {
        public const string EntityLogicalName = "webresource";
    }
}
