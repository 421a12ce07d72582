/*
 * Plain task entry, tied to its project by ProjectId, with an empty default name.
 */
namespace Cynero.Models
{
    public class Tasks
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public int ProjectId { get; set; }
    }
}
