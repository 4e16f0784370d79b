/*
 * Binds tb_file_loop rows to file_loopViewModel and adds a helper that proposes the next loop
 * exec_seq for one exec_file_seq.
 */
using System.Linq;
using System.Threading.Tasks;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class FileLoopRepository : Repository<tb_file_loop, file_loopViewModel>
    {
        public FileLoopRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 下一個迴圈執行順序：該轉檔序號之最大者加一，無資料時為1
        /// </summary>
        public Task<long> Get_max_exec_seq(long exec_file_seq)
        {
            // Max over int? is null when there are no loop rows, so 0 is used. Values 2 and 7 give
            // 8, and none gives 1.
            int? max = db.Set<tb_file_loop>().Where(l => l.exec_file_seq == exec_file_seq).Max(l => (int?)l.exec_seq);
            return Task.FromResult((long)(max ?? 0) + 1);
        }
    }
}
