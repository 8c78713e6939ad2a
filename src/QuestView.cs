namespace StonewardsDailyQuestTracker
{
    /// <summary>
    /// One quest or pinned mission as the HUD shows it. Progress and Target are null when the game
    /// gives no usable values.
    /// </summary>
    internal sealed class QuestView
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int? Progress { get; set; }
        public int? Target { get; set; }
        public bool Completed { get; set; }
    }
}
