namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// News story definition parameters.
    /// </summary>
    public interface IStoryDefinitionParams
    {
        /// <summary>
        /// News story.
        /// </summary>
        string StoryId { get; }

        /// <summary>
        /// Closure.
        /// </summary>
        object Closure { get; }
    }
}
