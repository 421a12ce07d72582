/*
 * Entity Framework Core context exposing tables of users, the saved project and the saved task.
 * Each new instance configures itself in OnConfiguring, so callers construct it without passing
 * any options.
 */
using System;
using System.IO;
using Cynero.Models;
using Microsoft.EntityFrameworkCore;

namespace Cynero.Data
{
    /// <summary>
    /// The local SQLite database, in the user's local application-data folder.
    /// </summary>
    public class DbCntxt : DbContext
    {
        /// <summary>
        /// SpecialFolderOption.Create only ensures the base folder exists; the Cynero subfolder
        /// under it is created in OnConfiguring before SQLite opens the file.
        /// </summary>
        private readonly string dbPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Cynero", "cynero.db");

        public DbSet<User> Users { get; set; } = null!;
        public DbSet<SavedProject> SavedProject { get; set; } = null!;
        public DbSet<SavedTask> SavedTask { get; set; } = null!;

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
            optionsBuilder.UseSqlite($"Data Source={dbPath}");
        }
    }
}
