namespace Cynero.Models
{
    public class SavedProject
    {
        /// <summary>The chosen project's own ID.</summary>
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
