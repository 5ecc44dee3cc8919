/*
 * Entity Framework Core context exposing the Products table, stored in a SQLite file resolved
 * against the working directory.
 */
using Microsoft.EntityFrameworkCore;
using Cyrera.Models;

namespace Cyrera.Data
{
    public class AppDbContext : DbContext
    {
        public DbSet<Product> Products { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite("Data Source=cyrera_products.db");
        }
    }
}
