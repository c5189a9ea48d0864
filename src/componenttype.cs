namespace RALDEVEL.D365IconsAndTooltips.CustomAction
{
    /// <summary>Solution component types, as the early-bound option set names them.</summary>
    public enum componenttype
    {
        WebResource = 61
    }
}
