/*
 * Binds tb_file_import_after rows to their view model. It computes the next exec_seq within a
 * group of after-import statements that share one file, target table, connection and parameter
 * column group.
 */
using System.Linq;
using System.Threading.Tasks;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 匯入後執行之 SQL
    /// </summary>
    public class FileImportAfterRepository : Repository<tb_file_import_after, file_import_afterViewModel>
    {
        public FileImportAfterRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 同一匯入資料表之下一個執行順序(目前最大值加一，無資料為 1)
        /// </summary>
        public Task<long> Get_max_exec_seq(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group)
        {
            // All five columns form the group key. exec_seq is read as int?, so an empty group
            // yields null, then 0, then 1. Rows with 3 and 4 in the same group give 5.
            int max = db.Set<tb_file_import_after>().Where(p => p.exec_file_seq == exec_file_seq && p.schemaname == schemaname && p.tablename == tablename
                && p.db_conn_id == db_conn_id && p.parameter_column_group == parameter_column_group).Max(p => (int?)p.exec_seq) ?? 0;
            return Task.FromResult((long)max + 1);
        }
    }
}
