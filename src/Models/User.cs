namespace Cynero.Models
{
    public class User
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>1 while time tracking is on, else 0.</summary>
        public int IsServiceRunning { get; set; }
    }
}
