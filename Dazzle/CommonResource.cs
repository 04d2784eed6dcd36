namespace Dazzle
{
    /// <summary>Text shown to the user by several parts.</summary>
    public static class CommonResource
    {
        public static string ToolTipWorksOffline
        {
            get { return "Works offline"; }
        }
    }
}
