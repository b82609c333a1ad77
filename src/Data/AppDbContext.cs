/*
 * Entity Framework Core context with two tables, scanned folders and scan status, whose provider
 * and connection come in through the constructor options.
 */
using fileinfo.web.core.Models;
using Microsoft.EntityFrameworkCore;

namespace fileinfo.web.core.Data
{
    public class AppDbContext : DbContext
    {
        public AppDbContext(DbContextOptions<AppDbContext> options) : base( options )
        {
        }

        public DbSet<FileItem>    FileItems     { get; set; }
        public DbSet<CheckStatus> CheckStatuses { get; set; }
    }
}
