/*
 * Reads post-processing SQL rows from tb_file_processed_sql and gives each the exec_group and
 * file_keyword of the tb_file row with the same exec_file_seq. The View override replaces the base
 * projection, so queries built on View see this joined shape.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class FileProcessedSQLRepository : Repository<tb_file_processed_sql, file_processed_sqlViewModel>
    {
        public FileProcessedSQLRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 處理後執行之 SQL，附檔案之轉檔群組與搜尋關鍵字
        /// </summary>
        protected override IQueryable<file_processed_sqlViewModel> View()
        {
            // This is a left join via into and DefaultIfEmpty. An SQL row whose exec_file_seq has
            // no tb_file match is still returned, and the database yields null for its exec_group
            // and file_keyword.
            return from s in db.Set<tb_file_processed_sql>().AsNoTracking()
                   join f in db.Set<tb_file>() on s.exec_file_seq equals f.exec_file_seq into files
                   from f in files.DefaultIfEmpty()
                   select new file_processed_sqlViewModel
                   {
                       exec_file_seq = s.exec_file_seq,
                       sql_statement = s.sql_statement,
                       creator = s.creator,
                       create_time = s.create_time,
                       exec_group = f.exec_group,
                       file_keyword = f.file_keyword
                   };
        }
    }
}
