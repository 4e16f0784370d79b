/*
 * Binds tb_file_import_table rows to their view model and supplies the next exec_seq for one
 * import, so a new target table is ordered after the existing ones.
 */
using System.Linq;
using System.Threading.Tasks;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 匯入之目的資料表
    /// </summary>
    public class FileImportTableRepository : Repository<tb_file_import_table, file_import_tableViewModel>
    {
        public FileImportTableRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 同一匯入之下一個資料表執行順序(目前最大值加一，無資料為 1)
        /// </summary>
        public Task<long> Get_max_exec_seq(long exec_file_seq)
        {
            // The int? cast lets Max return null when the import has no tables, and ?? 0 turns
            // that into 0. Existing values 1 and 2 give 3. The result is widened to long before
            // adding one.
            int max = db.Set<tb_file_import_table>().Where(p => p.exec_file_seq == exec_file_seq).Max(p => (int?)p.exec_seq) ?? 0;
            return Task.FromResult((long)max + 1);
        }
    }
}
