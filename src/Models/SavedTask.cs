namespace Cynero.Models
{
    public class SavedTask
    {
        /// <summary>The chosen task's own ID.</summary>
        public int Id { get; set; }
    }
}
