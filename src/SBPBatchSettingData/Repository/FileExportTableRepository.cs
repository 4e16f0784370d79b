/*
 * Binds tb_file_export_table rows to their view model. It adds a helper that proposes the next
 * exec_seq for one export setting, so a new source table can be appended after the existing ones.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 檔案匯出指定來源資料表
    /// </summary>
    public class FileExportTableRepository : Repository<tb_file_export_table, file_export_tableViewModel>
    {
        public FileExportTableRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 此匯出設定下一個執行順序(目前最大值加一，無資料時為 1)
        /// </summary>
        public Task<long> Get_max_exec_seq(long exec_file_seq)
        {
            // Casting to long? makes Max return null over no rows instead of throwing, and ?? 0
            // then gives 0. For example, existing values 1, 2 and 5 give 6, and none gives 1. The
            // query runs synchronously before the completed task is returned.
            long max = db.Set<tb_file_export_table>().AsNoTracking().Where(t => t.exec_file_seq == exec_file_seq)
                .Select(t => (long?)t.exec_seq).Max() ?? 0;
            return Task.FromResult(max + 1);
        }
    }
}
