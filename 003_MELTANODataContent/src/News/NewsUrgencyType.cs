namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// News urgency type.
    /// </summary>
    public enum NewsUrgencyType
    {
        /// <summary>
        /// Regular.
        /// </summary>
        Regular = 0,

        /// <summary>
        /// Hot.
        /// </summary>
        Hot = 1,

        /// <summary>
        /// Update.
        /// </summary>
        Update = 2,
    }
}
