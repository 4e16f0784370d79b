/*
 * EF Core context over PostgreSQL, using the CommSBPEntities connection string from the
 * application configuration. OnModelCreating scans this assembly for classes in this namespace
 * whose names start with tb_ or vw_. Each one with [Key] properties gets those properties as its
 * key, ordered by [Column(Order)], and four types then get explicit composite keys.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Configuration;
using System.Linq;
using System.Reflection;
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
        public DbSet<tb_code> tb_code { get; set; }
        public DbSet<tb_file_depend_set> tb_file_depend_set { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseNpgsql(ConfigurationManager.ConnectionStrings["CommSBPEntities"].ConnectionString);
        }

        /// <summary>
        /// 本命名空間之 tb_、vw_ 類別皆為資料表(檢視)；主鍵為標示 [Key] 之屬性，複合主鍵依 [Column(Order)] 排序
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            foreach (var type in GetType().Assembly.GetTypes().Where(t => t.Namespace == GetType().Namespace && (t.Name.StartsWith("tb_") || t.Name.StartsWith("vw_"))))
            {
                string[] keys = type.GetProperties().Where(p => p.IsDefined(typeof(KeyAttribute)))
                    .OrderBy(p => p.GetCustomAttribute<ColumnAttribute>()?.Order ?? 0).Select(p => p.Name).ToArray();
                // A class with no [Key] property is skipped here, so it gets no key from the scan.
                if (keys.Length > 0)
                {
                    modelBuilder.Entity(type).HasKey(keys);
                }
            }
            // These explicit keys run after the scan, and HasKey replaces any key the scan set.
            // tb_audit_table_settings has no [Key], so this is its only key definition.
            modelBuilder.Entity<tb_user_role>().HasKey(e => new { e.userName, e.roleName });
            modelBuilder.Entity<tb_rolename_permission>().HasKey(e => new { e.RoleName, e.permission_no });
            modelBuilder.Entity<tb_audit_table_settings>().HasKey(e => new { e.schemaname, e.tablename });
            modelBuilder.Entity<tb_job_sch>().HasKey(e => new { e.ssis_job_no, e.sch_no });
        }
    }
}
