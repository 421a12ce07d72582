/*
 * Plain project entry: a numeric id and a name that defaults to empty.
 */
namespace Cynero.Models
{
    public class Project
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
