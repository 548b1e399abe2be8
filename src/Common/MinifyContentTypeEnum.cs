namespace ajaxLib.Common
{
    /// <summary>
    /// What data are we getting minified...
    /// </summary>
    public enum MinifyContentTypeEnum
    {
        /// <summary>
        /// UKNOWN is the first member, so an unset or default value means this.
        /// </summary>
        UKNOWN,
        CSS,
        HTML,
        JS
    }
}
