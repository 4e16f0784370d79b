using System.Configuration;
using Microsoft.EntityFrameworkCore;

namespace SBPBatchSettingData.Models
{
    public class CommSBPEntities : DbContext
    {
        public DbSet<tb_user> tb_user { get; set; }
        public DbSet<tb_user_role> tb_user_role { get; set; }
        public DbSet<tb_rolename_permission> tb_rolename_permission { get; set; }
        public DbSet<tb_webapi_audit> tb_webapi_audit { get; set; }
        public DbSet<tb_audit_table_settings> tb_audit_table_settings { get; set; }
        public DbSet<tb_sch> tb_sch { get; set; }
        public DbSet<tb_job_sch> tb_job_sch { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseNpgsql(ConfigurationManager.ConnectionStrings["CommSBPEntities"].ConnectionString);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<tb_user_role>().HasKey(e => new { e.userName, e.roleName });
            modelBuilder.Entity<tb_rolename_permission>().HasKey(e => new { e.RoleName, e.permission_no });
            modelBuilder.Entity<tb_audit_table_settings>().HasKey(e => new { e.schemaname, e.tablename });
            modelBuilder.Entity<tb_job_sch>().HasKey(e => new { e.ssis_job_no, e.sch_no });
        }
    }
}
